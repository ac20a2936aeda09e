/*
 * Wraps DateTime in two types that travel as fixed-width digit strings: a timestamp in
 * yyyyMMddHHmmss form and a date in yyyyMMdd form, both parsed and printed with the invariant
 * culture. Each type carries a CustomConverter attribute that names its private nested Converter.
 * When property_getter finds that attribute on a property's type, it turns the field's text into
 * an instance through the string constructor. The parameterless ToString writes the same pattern
 * back, so a value round-trips, while the IFormattable overload hands any other format to the
 * inner DateTime.
 */
using System;
using Brivato.EKKR;
using System.Globalization;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Data
{
    [CustomConverter(typeof(EkkrDateTime.Converter))]
    public class EkkrDateTime : IFormattable
    {
        public EkkrDateTime(DateTime DT)
        {
            DateTime = DT;
        }

        public EkkrDateTime(string s)
        {
            // ParseExact throws FormatException unless s matches the 14-character pattern exactly,
            // so a padded, shorter or separator-bearing field fails.
            DateTime = System.DateTime.ParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }


        protected readonly DateTime DateTime;

        public override string ToString()
        {
            return DateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static explicit operator DateTime(EkkrDateTime src)
        {
            return src.DateTime;
        }

        public static explicit operator EkkrDateTime(DateTime src)
        {
            return new EkkrDateTime(src);
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return DateTime.ToString(format, formatProvider);
        }

        private class Converter : CustomConverter<EkkrDateTime>
        {
            protected override EkkrDateTime Convert(string s)
            {
                return new EkkrDateTime(s);
            }
        }
    }

    [CustomConverter(typeof(EkkrDate.Converter))]
    public class EkkrDate : IFormattable
    {
        protected readonly DateTime DateTime;

        public EkkrDate(DateTime DT)
        {
            DateTime = DT;
        }

        public EkkrDate(string s)
        {
            // Only the 8-character date pattern is accepted here, so the time of day is always
            // midnight.
            DateTime = System.DateTime.ParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return DateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through an
        /// IFormattable reference, unlike the public overload on EkkrDateTime.
        /// </summary>
        string IFormattable.ToString(string format, IFormatProvider formatProvider)
        {
            return DateTime.ToString(format, formatProvider);
        }

        private class Converter : CustomConverter<EkkrDate>
        {
            protected override EkkrDate Convert(string s)
            {
                return new EkkrDate(s);
            }
        }
    }
}
