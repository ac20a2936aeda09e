namespace Brivato.Internal
{
    internal class tax
    {
        public const int cnt = 8;

        // Должны быть публичными из-за xserializer
        public int number;
        public тип_налогообложения type;
        public decimal rate;
        public string name;
        /// <summary>
        /// Number 0 gives '0' and 1..8 give the letters А..З. Any other number throws
        /// IndexOutOfRangeException.
        /// </summary>
        public char shortName { get { return "0АБВГДЕЖЗ"[number]; } }
        public override string ToString()
        {
            return "Налог {0}: {1:0.##}%".FormatWith(shortName, rate);
        }
    }

    // Класс для разбора свойства TaxRates и получения конфигурации по буквенному идентификатору налога
    internal class taxmap
    {
        taxes_config taxes_config;
        int Tax1Index, Tax2Index;
        tax[] taxes = new tax[tax.cnt];

        /// <summary>
        /// Only the two selected slots are filled, and 0 selects none. Slot n is stored at taxes[n
        /// - 1], so with Tax1Index 2 and Tax2Index 0 only Б is set and every other letter returns
        /// null.
        /// </summary>
        public taxmap(taxes_config taxes_config, int Tax1Index, int Tax2Index)
        {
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
