/*
 * Reads the tax slots programmed in the register and maps them to letter properties. taxes_config
 * parses the CNAL and CNAM answers into tax objects and finds one by number. taxmap takes two tax
 * numbers, looks each one up in taxes_config and puts it under the letter that matches its number,
 * leaving the other letters null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Brivato.Internal
{
    internal class tax
    {
        public const int cnt = 8;

        // Должны быть публичными из-за xserializer
        public int number;
        public EKKR.Data.ТипНалога type;
        public decimal rate;
        public string name;
        /// <summary>
        /// Number 1 gives А and 8 gives З, number 0 gives '0', and any number outside 0 to 8 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public char shortName { get { return "0АБВГДЕЖЗ"[number]; } }
        public override string ToString()
        {
            // The 0.## format drops trailing zeros, so a rate of 20.00 prints as 20.
            return "Налог {0}: {1:0.##}%".FormatWith(shortName, rate);
        }
    }

    /// <summary>
    /// The taxes programmed in the register. CNAL holds 14 characters a slot: date (8), number (1),
    /// type (1) and rate (4, two decimals); CNAM holds the names of the slots in fields of equal width.
    /// </summary>
    internal class taxes_config : IEnumerable<tax>
    {
        readonly tax[] taxes;

        public taxes_config(string cnal, string cnam)
        {
            var n = cnal.Length / 14;
            // Names are split only when CNAM divides evenly among the slots, and otherwise every
            // name is null. Example: a 28-character CNAL gives 2 slots, and with a 20-character
            // CNAM each name is 10 characters wide.
            var width = n > 0 && cnam != null && cnam.Length % n == 0 ? cnam.Length / n : 0;
            // Number and type are single digits read as the char minus '0'. The rate is read in
            // hundredths, so 2000 becomes 20.00.
            taxes = Enumerable.Range(0, n).Select(i => cnal.Substring(14 * i, 14)).Select((s, i) => new tax
            {
                number = s[8] - '0',
                type = (EKKR.Data.ТипНалога)(s[9] - '0'),
                rate = int.Parse(s.Substring(10, 4)) * 0.01m,
                name = width > 0 ? cnam.Substring(i * width, width).Trim() : null,
            }).ToArray();
        }

        /// <summary>
        /// Enumerable.First throws InvalidOperationException when no slot has that number, while
        /// IsDefined answers the same question without throwing.
        /// </summary>
        public tax this[int number] { get { return taxes.First(t => t.number == number); } }

        public bool IsDefined(int number) { return taxes.Any(t => t.number == number); }

        public IEnumerator<tax> GetEnumerator() { return ((IEnumerable<tax>)taxes).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return taxes.GetEnumerator(); }
    }

    // Класс для разбора свойства TaxRates и получения конфигурации по буквенному идентификатору налога
    internal class taxmap
    {
        taxes_config taxes_config;
        int Tax1Index, Tax2Index;
        tax[] taxes = new tax[tax.cnt];

        public taxmap(taxes_config taxes_config, int Tax1Index, int Tax2Index)
        {
            // 0 means no tax for that argument, and a nonzero number fills letter slot number − 1,
            // so 2 fills Б. The lookup throws if that number is not programmed.
            if (!Tax1Index.Between(0, tax.cnt) || !Tax2Index.Between(0, tax.cnt))
                throw new System.ArgumentException();

            this.taxes_config = taxes_config;
            this.Tax1Index = Tax1Index;
            this.Tax2Index = Tax2Index;

            if (Tax1Index != 0)
                taxes[Tax1Index - 1] = taxes_config[Tax1Index];
            if (Tax2Index != 0)
                taxes[Tax2Index - 1] = taxes_config[Tax2Index];
        }
        public tax А { get { return taxes[0]; } }
        public tax Б { get { return taxes[1]; } }
        public tax В { get { return taxes[2]; } }
        public tax Г { get { return taxes[3]; } }
        public tax Д { get { return taxes[4]; } }
        public tax Е { get { return taxes[5]; } }
        public tax Ж { get { return taxes[6]; } }
        public tax З { get { return taxes[7]; } }
    }
}
