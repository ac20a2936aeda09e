/*
 * Turns an arbitrary picture into a register logo no larger than 432×192 and then into a command
 * script. Convert scales the picture down and makes it monochrome, and From passes that result to
 * the constructor. Script then yields one LUPC command per pixel row, carrying the row number and
 * the row as hex, and ends with an AUPC command holding the row count. A null image yields only
 * AUPC000. Each row is centred in a 432-bit array, and every four bits become one hex digit.
 */
using Brivato.Internal.Helpers.Translate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brivato.Internal
{
    /// <summary>
    /// Базовый класс-представление изображения для печати на фискальном регистраторе
    /// </summary>
    class Logo
    {
        /// <summary>
        /// The constructor rejects any image wider than this or taller than MaxHeight with
        /// ArgumentException.
        /// </summary>
        public const int MaxWidth = 432;
        public const int MaxHeight = 192;
        private System.Drawing.Bitmap image;

        public Logo(Bitmap image)
        {
            if (image != null)
                if (image.Height > MaxHeight || image.Width > MaxWidth)
                    throw new ArgumentException();
            this.image = image;
        }

        /// <summary>
        /// Each read runs the iterator again and re-reads every row of the bitmap.
        /// </summary>
        public string[] Script { get { return _script.ToArray(); } }

        IEnumerable<string> _script
        {
            get
            {
                if (image == null)
                {
                    yield return "AUPC000";
                }
                else
                {
                    for (int y = 0; y < image.Height; y++)
                    {
                        string hexrow = line_as_hex(line(y));
                        // Rows are numbered from 1 in three digits, which is enough for the
                        // 192-row limit.
                        yield return "LUPC{0:D3}{1}".FormatWith(y + 1, hexrow);
                    }
                    yield return "AUPC{0:D3}".FormatWith(image.Height);
                }
            }
        }



        internal static string line_as_hex(BitArray bits)
        {
            // A 432-bit row gives 432 >> 2 = 108 hex characters. Trailing bits short of a full
            // group of four would be dropped.
            char[] hex = new char[bits.Length >> 2];
            for (int i = 0; i < hex.Length; i++)
            {
                int h = get_4_bits(bits, i * 4);
                hex[i] = "0123456789ABCDEF"[h];
            }
            return new string(hex);
        }

        /// <summary>
        /// Значение четырёх последовательных бит (старший бит первым)
        /// </summary>
        /// <param name="bits"></param>
        /// <param name="ofs"></param>
        /// <returns></returns>
        private static int get_4_bits(BitArray bits, int ofs)
        {
            // For example, bits true, false, true, true give 8+2+1 = 11, which line_as_hex writes
            // as 'B'.
            int value = 0;
            if (bits[ofs]) value += 8;
            ++ofs;

            if (bits[ofs]) value += 4;
            ++ofs;

            if (bits[ofs]) value += 2;
            ++ofs;

            if (bits[ofs]) value += 1;
            return value;
        }
        private BitArray line(int lineNumber)
        {
            var rv = new BitArray(MaxWidth);
            Rectangle lockrect = new Rectangle(0, lineNumber, image.Width, 1);
            // Locking as Format32bppArgb gives four bytes per pixel in blue, green, red, alpha
            // order whatever the source format. Only the first three bytes are tested, so alpha is
            // ignored.
            BitmapData bmdata = image.LockBits(lockrect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[bmdata.Stride];
            Marshal.Copy(bmdata.Scan0, pixels, 0, pixels.Length);
            image.UnlockBits(bmdata);
            // Centring offset: a 400-pixel-wide image starts at bit (432-400)/2 = 16, and the bits
            // on both sides stay false.
            int x0 = (MaxWidth - image.Width) / 2;
            for (int i = 0; i < image.Width; i++)
                rv[x0 + i] = pixels[4 * i] < 128 || pixels[4 * i + 1] < 128 || pixels[4 * i + 2] < 128;
            return rv;
        }

        /// <summary>
        /// Масштабирование изображения и перевод в монохромное
        /// </summary>
        /// <param name="image1"></param>
        /// <param name="invert"></param>
        /// <returns></returns>
        internal static Bitmap Convert(Image image1, bool invert)
        {
            try
            {
                if (image1 == null) return null;
                Bitmap src = image1 as Bitmap ?? new Bitmap(image1);
                // Scaling only shrinks and keeps the aspect ratio. For example, 864×192 gives
                // min(0.5, 1) = 0.5 and becomes 432×96.
                float scale = Math.Min(
                    src.Width > MaxWidth ? ((float)MaxWidth / src.Width) : 1,
                    src.Height > MaxHeight ? ((float)MaxHeight / src.Height) : 1);
                Bitmap src1;
                if (scale != 1)
                {
                    // The cast truncates toward zero, so the scaled size cannot round above the
                    // limits.
                    int scaledWidth = (int)(src.Width * scale);
                    int scaledHeight = (int)(src.Height * scale);
                    src1 = new Bitmap(src, scaledWidth, scaledHeight);
                }
                else
                    src1 = src;
                var rv = Brivato.Internal.convert.to_monochrome(src1, invert);
                // Only bitmaps created here are disposed; the caller's image is left alone.
                if (src1 != src) src1.Dispose();
                if (src != image1) src.Dispose();
                return rv;
            }
            catch (Exception ex)
            {
                // Any failure, including one from to_monochrome, is wrapped with a file-opening
                // message and the original exception kept as the inner one.
                throw new ApplicationException("Ошибка открытия файла: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Создание изображения для печати из произвольной картинки
        /// </summary>
        internal static Logo From(Image image, bool invert)
        {
            return new Logo(Convert(image, invert));
        }
    }
}
