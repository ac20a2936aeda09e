/*
 * Converts values the library exchanges: decimals to fixed-point integers with a digit limit,
 * bitmaps to two-tone images, integers to a currency enum, and loosely typed objects to DateTime.
 * The integer converters share the power-of-ten table _1eN. It both scales a decimal by
 * 10^decimals and gives the upper bound 10^(max_digits+1). ToDateTime hands parsing to
 * datetime_internal and then rejects years outside 1900 to 2099.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using Brivato.Internal.Gma.QrCodeNet.Encoding;
using NLog;

namespace Brivato.Internal {
	internal static partial class convert
	{
		/// <summary>
		/// Holds the exact values 10^0 through 10^19, so any decimals or max_digits+1 index must
		/// fall in 0..19 or an IndexOutOfRangeException is thrown.
		/// </summary>
		private static readonly decimal[] _1eN = generate10X(20).ToArray();
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private static IEnumerable<decimal> generate10X(int count) {
			for (decimal value = 1, i = 0; i < count; i++, value *= 10)
				yield return value;
		}
		/// <summary>
		/// Преобразовать decimal в int - отбрасывание десятичной части,
		/// не производя округления
		/// </summary>
		public static int toInt32(decimal value, int? max_digits = null)
		{
			// The cast truncates toward zero (7.9 gives 7, -7.9 gives -7) and throws
			// OverflowException outside the int range. The bound is 10^(max_digits+1): with
			// max_digits 3 it is 10000, so 9999 passes and 10000 throws. Negative results are
			// never checked against it.
			int result = (int)value;
			if (max_digits != null && result >= _1eN[max_digits.Value + 1])
				throw new ArgumentOutOfRangeException(
					"Значение {0} превышает максимально допустимое".FormatWith(value));
			return result;
		}
		public static long toInt64(decimal value, int? max_digits = null)
		{
			// Same truncation and digit bound as toInt32, over the long range.
			long result = (long)value;
			if (max_digits != null && result >= _1eN[max_digits.Value + 1])
				throw new ArgumentOutOfRangeException(
					"Значение {0} превышает максимально допустимое".FormatWith(value));
			return result;
		}
		public static ulong toUInt64(decimal value, int maxdigits, int decimals)
		{
			// Scales to fixed point before truncating: 12.345 with decimals 2 becomes 1234.5, then
			// 1234, and maxdigits is checked against that scaled value.
			return toUInt64(value * _1eN[decimals], maxdigits);
		}
		private static UInt64 toUInt64(decimal value, int? max_digits = null)
		{
			// A negative or too large decimal makes this cast throw OverflowException, so only the
			// upper digit bound needs an explicit check.
			UInt64 result = (UInt64)value;
			if (max_digits != null && result >= (UInt64)_1eN[max_digits.Value + 1])
				throw new ArgumentOutOfRangeException(
					"Значение {0} превышает максимально допустимое".FormatWith(value));
			return result;
		}
		public static long toInt64(decimal value, int maxdigits, int decimals)
		{
			return toInt64(value * _1eN[decimals], maxdigits);
		}
		public static int toInt32(this decimal value, int maxdigits, int decimals)
		{
			return toInt32(value * _1eN[decimals], maxdigits);
		}
		/// <summary>
		/// Функция преобразует изображение src в монохромное и создает новый объект на основе
		/// src и изображения bits.
		/// </summary>
		/// <param name="src">Объект Image для преобразования.</param>
		/// <param name="invert">Инвертировать цвета.</param>
		/// <returns>Монохромное изображение.</returns>
		internal static Bitmap to_monochrome(Bitmap src, bool invert)
		{
			// Create new image 
			Bitmap bits = new Bitmap(src);

			// Lock image 
			BitmapData data = bits.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			// LockBits with Format32bppArgb gives four bytes per pixel. Stride can be negative for
			// bottom-up bitmaps, so its absolute value times the height gives the buffer size.
			int bytes = Math.Abs(data.Stride) * src.Height;
			byte[] rgba = new byte[bytes];
			Marshal.Copy(data.Scan0, rgba, 0, bytes);

			// With invert, dark pixels become 255 and light ones 0.
			byte black = (byte)(invert ? 255 : 0);
			byte white = (byte)(invert ? 0 : 255);
			// Convertation: not Red OR not Green OR not Blue=black else white 
			for (int i = 0; i < bytes; )
			{
				// Format32bppArgb is laid out in memory as blue, green, red, alpha, so each pixel
				// is read in that order, four bytes at a time.
				int p_b = i++;
				int p_g = i++;
				int p_r = i++;
				int p_a = i++;
				// A pixel becomes the black value only if it is more than half opaque and at least
				// one channel is below 128. For example, r200 g100 b200 a255 counts as dark, while
				// any pixel with alpha 128 or less becomes the white value.
				if (rgba[p_a] > 128 && (rgba[p_r] < 128
					|| rgba[p_g] < 128
					|| rgba[p_b] < 128)
					)
				{
					// Alpha is forced to 255 in both branches, so the result has no transparency.
					rgba[p_a] = 255;
					rgba[p_r] = black;
					rgba[p_g] = black;
					rgba[p_b] = black;
				}
				else
				{
					rgba[p_a] = 255;
					rgba[p_r] = white;
					rgba[p_g] = white;
					rgba[p_b] = white;
				}
			}
			// Copy image bits 
			Marshal.Copy(rgba, 0, data.Scan0, bytes);
			// Unlocking commits the edited buffer into bits. src is never modified, and the caller
			// owns the returned bitmap.
			bits.UnlockBits(data);
			// return bitmap 
			return bits;
		}
		public static CurrencyCode ToCurrencyCode(this object value)
		{
			// Enum.ToObject accepts integral values and does not check that the number is a
			// defined CurrencyCode member.
			return (CurrencyCode)Enum.ToObject(typeof(CurrencyCode), value);
		}
		public static DateTime ToDateTime(this object value)
		{
			var source = datetime_internal(value);
			// The year window applies to every input kind, including DateTime values passed
			// through unchanged.
			if (source.Year < 1900 || source.Year > 2099)
				throw new ArgumentOutOfRangeException("Недопустимая дата: " + value);
			return source;
		}
		private static System.DateTime datetime_internal(object value)
		{
			if (value is DateTime)
				return (DateTime)value;
			if (value == null)
				throw new InvalidOperationException("Не задана дата");
			logger.Debug("Преобразование {0}:{1} в DateTime", value, value.GetType().Name);
			string string_value;
			DateTime result;
			if (value is String)
			{
				string_value = (string)value;
				// Compact digit strings are tried longest first, so a 14-character string is read
				// with seconds. The culture parses then run in the order current, uk-UA, ru-RU,
				// invariant. The first success wins, which decides how an ambiguous day and month
				// are read. AllowInnerWhite permits spaces between fields, and AssumeLocal marks
				// zone-less results as local time.
				if (DateTime.TryParseExact(string_value, @"yyyyMMddHHmmss", CultureInfo.InvariantCulture,
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParseExact(string_value, @"yyyyMMddHHmm", CultureInfo.InvariantCulture,
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParseExact(string_value, @"yyyyMMdd", CultureInfo.InvariantCulture,
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParse(string_value, CultureInfo.CurrentCulture,
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParse(string_value, CultureInfo.GetCultureInfo("uk-UA"),
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParse(string_value, CultureInfo.GetCultureInfo("ru-RU"),
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				if (DateTime.TryParse(string_value, CultureInfo.InvariantCulture,
					DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
						out result))
					return result;
				throw new InvalidOperationException("Не удалось определить дату из строки '" + string_value + "'");
			}
			if (value is double)
			{
				// A double is taken as an OLE Automation date: the whole part counts days and the
				// fraction gives the time of day.
				return DateTime.FromOADate((double)value);
			}
			else
			{
				// Other values go through Convert.ToInt64 and are split by magnitude into decimal
				// digit groups. The bands are tested from the largest down.
				var lvalue = Convert.ToInt64(value);
				if (lvalue > 20000000000000L)
				{
					// Above 2*10^13 the number is read as yyyyMMddHHmmss: dividing by 10^6 leaves
					// yyyyMMdd, and the remainder is HHmmss.
					var left = lvalue / 1000000L;
					var right = lvalue % 1000000L;
					var leftYYYY = (int)(left / 10000L);
					if (leftYYYY > 2099)
						throw new ArgumentException("Недопустимая дата: " + value);
					var leftMM = (int)(left / 100L % 100L);
					var leftDD = (int)(left % 100L);
					var rightHH = (int)(right / 10000L);
					var rightMM = (int)(right / 100L % 100L);
					var rightSS = (int)(right % 100L);
					// Out-of-range month, day or time fields make the DateTime constructor throw
					// ArgumentOutOfRangeException.
					return new DateTime(leftYYYY, leftMM, leftDD, rightHH, rightMM, rightSS);
				}
				else if (lvalue > 200000000000L)
				{
					// Above 2*10^11 the number is read as yyyyMMddHHmm, split at 10^4 into date
					// and hour-minute parts, with seconds set to zero.
					var left = (int)(lvalue / 10000L);
					var right = (int)(lvalue % 10000L);
					var leftYYYY = left / 10000;
					if (leftYYYY > 2099)
						throw new ArgumentException("Недопустимая дата: " + value);
					var leftMM = (left / 100 % 100);
					var leftDD = (left % 100);
					var rightHH = right / 100;
					var rightMM = right % 100;
					return new DateTime(leftYYYY, leftMM, leftDD, rightHH, rightMM, 0);
				}
				else if (lvalue > 20000000L)
				{
					// Above 2*10^7 the number is read as yyyyMMdd with no time part. Anything at
					// or below 20000000 falls through to the exception.
					var left = (int)(lvalue / 10000L);
					if (left > 2099)
						throw new ArgumentException("Недопустимая дата: " + value);
					var mid = (int)(lvalue / 100L % 100L);
					var right = (int)(lvalue % 100L);
					return new DateTime(left, mid, right);
				}
				else
					throw new ArgumentException("Недопустимая дата: " + value);
			}
		}
	}
}
