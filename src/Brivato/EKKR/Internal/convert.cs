using System;
using System.Collections.Generic;
using System.Linq;
using Brivato.EKKR.Data;

namespace Brivato.EKKR.Internal
{
    /// <summary>
    /// Helpers for the device's fixed-width argument formats.
    /// </summary>
    internal static class convert
    {
        /// <summary>
        /// The order here fixes each tax group's position in the eight-character string.
        /// </summary>
        private static readonly Tax[] alltaxes = { Tax.А, Tax.Б, Tax.В, Tax.Г, Tax.Д, Tax.Е, Tax.Ж, Tax.З };
        /// <summary>
        /// Null entries are dropped, so an absent tax behaves the same as not passing it.
        /// </summary>
        public static string ToEkkrString8(params Tax?[] taxes)
        {
            return ToEkkrString8(from t in taxes where t.HasValue select t.Value);
        }
        public static string ToEkkrString8(params Tax[] taxes)
        {
            return ToEkkrString8(taxes.AsEnumerable());
        }
        public static string ToEkkrString8(IEnumerable<Tax> taxes)
        {
            return new string(ToChars(taxes).ToArray());
        }

        /// <summary>
        /// Always yields exactly eight characters. Each one is the first letter of the group's name
        /// or '-'. Duplicates collapse. For example, {Б, Г} gives "-Б-Г----", and an empty input
        /// gives "--------".
        /// </summary>
        private static IEnumerable<char> ToChars(IEnumerable<Tax> taxes)
        {
            var set = new HashSet<Tax>(taxes);
            foreach (var tax in alltaxes)
            {
                yield return set.Contains(tax) ? tax.ToString().First() : '-';
            }
        }

        /// <summary>
        /// Powers of ten, 10^0 through 10^19, kept as decimals because 10^19 does not fit in a long.
        /// An index of 20 or more throws IndexOutOfRangeException.
        /// </summary>
        static readonly decimal[] _1eN = generate10X(20).ToArray();
        static IEnumerable<decimal> generate10X(int count)
        {
            for (decimal x = 1, i = 0; i < count; ++i, x *= 10)
                yield return x;
        }

        /// <summary>
        /// The cast truncates toward zero, e.g. 12.99 becomes 12. Only the upper bound is checked,
        /// so negative values pass. With max_digits = 3 the limit is _1eN[3] = 1000. max_digits
        /// must be 19 or less to stay inside the table.
        /// </summary>
        public static int toInt32(decimal value, int? max_digits = null)
        {
            var x = (int)value;
            if (max_digits.HasValue && x >= _1eN[max_digits.Value])
                throw new ArgumentOutOfRangeException("Значение {0} превышает максимально допустимое".FormatWith(value));
            return x;
        }

        public static long toInt64(decimal value, int? max_digits = null)
        {
            var x = (long)value;
            if (max_digits.HasValue && x >= _1eN[max_digits.Value])
                throw new ArgumentOutOfRangeException("Значение {0} превышает максимально допустимое".FormatWith(value));
            return x;
        }

        /// <summary>
        /// Scales to the device's integer units before the digit check. For example, 12.345 with
        /// decimals = 2 becomes 1234.5 and then 1234.
        /// </summary>
        public static long toInt64(decimal value, int maxdigits, int decimals)
        {
            return toInt64(value * _1eN[decimals], maxdigits);
        }

        public static int toInt32(decimal value, int maxdigits, int decimals)
        {
            return toInt32(value * _1eN[decimals], maxdigits);
        }
    }
}
