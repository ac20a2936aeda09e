/*
 * GetFormat hands out this object for any requested type, so string.Format with Instance routes
 * every placeholder through Format. A format made of one letter followed by a number fixes the
 * output length, with 'D' checking it and 'G' adjusting it.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Brivato.EKKR
{
    class EkkrFormatProvider : IFormatProvider, ICustomFormatter
    {
        public readonly static IFormatProvider Instance = new EkkrFormatProvider();

        public object GetFormat(Type formatType) { return this; }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (format == null || format == "") // default formatting
                return arg == null ? "" : arg.ToString();

            // IFormattable values use the invariant culture, so numbers never pick up local
            // separators.
            string result =
                arg is IFormattable
                    ? ((IFormattable)arg).ToString(format, CultureInfo.InvariantCulture)
                    : arg != null ? arg.ToString() : "";

            if (!char.IsLetter(format[0]) && System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();

            int number;
            if (format.Length > 1 && char.IsLetter(format[0]) && int.TryParse(format.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                switch (format[0])
                {
                    // For an integer, "D4" pads 12 to "0012" and passes, while 12345 is too long
                    // and throws. A string shorter than four characters throws the length error.
                    case 'D':
                        if (result.Length > number)
                            throw new FormatException("Значение параметра превышает максимально допустимое");
                        if (result.Length != number)
                            throw new FormatException("Недопустимая длина параметра");
                        break;
                    case 'G':
                        if (result.Length != number)
                            result = result.ForceLength(number);
                        break;
                }
            }
            return result;
        }
    }
}
