/*
 * Builds a PCOD barcode command: the digits are packed two per byte, the bytes become characters
 * through ASCII, and the two flags, a fixed 0 and 'g' go in front of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brivato.EKKR.Internal
{
    internal static class barcodeFormatter
    {
        public static string PCOD(string value, bool printBeforeText, bool PrintOnStripe2)
        {
            var pcodbytes = get_bytes(value);
            var str = Encoding.ASCII.GetString(pcodbytes.ToArray());
            return "PCOD{0}{1}0{2}{3}".FormatWith(printBeforeText ? 0 : 1, PrintOnStripe2 ? 1 : 0, 'g', str);
        }

        static IEnumerable<byte> get_bytes(string s)
        {
            if (s.Length < 6) s = new string('0', 6 - s.Length) + s; //паддинг спереди UPC-A должен содержать как минимум 6 символов 
            else if (s.Length % 2 == 1) s = "0" + s;
            for (int i = 0; i < s.Length / 2; ++i)
            {
                // Example: "12345" is padded to "012345" and yields 1, 23, 45. Each byte is 0 to
                // 99, so ASCII keeps it as one character. A pair that is not a number makes
                // byte.Parse throw.
                var b = byte.Parse(s.Substring(2 * i, 2));
                yield return b;
            }
        }
    }
}
