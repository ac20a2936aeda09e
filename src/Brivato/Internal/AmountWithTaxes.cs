using System;

namespace Brivato.Internal
{
    /// <summary>
    /// Значение относящееся к категории с ценой и налогом на добавленную стоимость.
    /// </summary>
    struct AmountWithTaxes
    {
        public int Amount { get; }
        public int Tax1 { get; }
        public int Tax2 { get; }
        public TaxCombiningMode Mode { get; }

        /// <param name="amount">число в копейках</param>
        ///<param name="tax1">налоговая ставка</param>
        ///<param name="tax2">налоговая ставка</param>
        /// <param name="mode">режим совмещения налогов</param>
        public AmountWithTaxes(int amount, int tax1, int tax2, TaxCombiningMode mode)
        {
            Amount = amount; Tax1 = tax1; Tax2 = tax2; Mode = mode;
        }

        /// <summary>
        /// Конвертирует значение в строку
        /// </summary>
        public string Serialize()
        {
            // Index 0 maps to '0' and 1..8 to letters, so tax rates must lie in 0..8. Amount is
            // padded to nine digits: 1234 with mode 1, taxes 1 and 0 gives 000001234 1 А 0 run
            // together.
            var letters = "0АБВГДЕЖЗ";
            var t1 = letters[Tax1];
            var t2 = letters[Tax2];
            return String.Format("{0:D9}{1}{2}{3}", Amount, (int)Mode, t1, t2);
        }
    }
}
