using Brivato.EKKR;
using System;
using System.Linq;
using System.Text;

namespace Brivato.Internal
{
    static class CommandBuilder
    {
        public static string FreeTextLine(
            int PlaceBeforeFiscalPart,
            int PrintOnJornal,
            int UseBoldStyle,
            string TextMessage
            ) 
        {
            // The first flag is inverted: 0 means before the fiscal part and sends 1.
            return build("TEXT{0}{1}{2}{3}",
                PlaceBeforeFiscalPart == 0 ? 1 : 0, // НК1
                PrintOnJornal == 0 ? 0 : 1,   // ОЖ1
                UseBoldStyle, // Ж1
                (TextMessage != null && TextMessage.Length > 43) ? TextMessage.Substring(0, 43) : TextMessage);
        }

        static private string build(string fmt, params object[] parameters)
        {
            return string.Format(EkkrFormatProvider.Instance, fmt, parameters);
        }

        public static string PrintBarcode(
            int BarcodeType, 
            int PlaceBelowFiscalPart,
            int PrintOnJornal,
            string Barcode
            )
        {
            int place = PlaceBelowFiscalPart == 0 ? 0 : 1;

            switch (BarcodeType)
            {
                case (int)BarcodeOptions.PDF417:
                    // Index 0 is null and unused, so the placeholders start at {1}.
                    return build("PCOD{1:D1}{2:D1}{3:G1}{4}", null, place, PrintOnJornal, 0, Barcode);
                case (int)BarcodeOptions.EAN_13:
                case (int)BarcodeOptions.EAN13:
                    // Only exactly 13 digits are accepted; other input throws before anything is
                    // sent.
                    if (Barcode.Length == 13 && Barcode.All(char.IsDigit))
                        return build("PCOD{1:D1}{2:D1}{3:G1}{4}", null, place, PrintOnJornal, 'E', Barcode);
                    else
                        throw new ArgumentException("Недопустиный штрихкод EAN13: " + Barcode);
                case (int)BarcodeOptions.CODE_128B:
                case (int)BarcodeOptions.CODE12_8:
                    // The field before the data is a fixed 0 here, and the data is pre-encoded as
                    // Code 128 B values.
                    return build("PCOD{1:D1}{2:D1}0{3}", null, place, PrintOnJornal, encode128b(Barcode));
                default:
                    throw new NotSupportedException();
            }
        }

        private static string encode128b(string barcode) 
        {
            // Each printable ASCII character maps to its value minus 32, e.g. 'A' becomes 33;
            // anything else throws.
            var codes = barcode.Select(c => 
                (c >= ' ' && c <= '~') ? (byte)(c - ' ')         // базовый алфавит 
                : throw new NotSupportedException());
            // 104 is the Code 128 Start B value and must come before the data values.
            var start = Enumerable.Repeat((byte)104, 1); // Code 128 Set B
            return Encoding.ASCII.GetString(start.Concat(codes).ToArray());
        }
    }
}
