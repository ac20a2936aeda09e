/*
 * Collects tax sums tagged with a check direction and totals them separately for sales and for
 * returns. A direction with no entries totals 0.
 */
using System.Linq;

namespace Brivato.Internal
{
    // Для отделения положительных налогов от отрицательных
    // Наложеный налог не обязательно отрицательный!
    class Наложеный_налог
    {
        public НаправлениеЧека Направление;
        public long Sum;
    }

    class Наложеные_налоги : System.Collections.Generic.List<Наложеный_налог>
    {
        /// <summary>
        /// Hides List.Add with a version that takes a sum and a direction. Code that holds this
        /// object typed as the base list still reaches the original Add.
        /// </summary>
        public new void Add(long sum, НаправлениеЧека Н)
        {
            base.Add(new Наложеный_налог { Направление = Н, Sum = sum });
        }
        private long сумма_по_направлению(НаправлениеЧека н)
        {
            return this.Where(a => a.Направление == н).Sum(a => a.Sum);
        }

        public long  СуммаПоРеализации { get { return сумма_по_направлению(НаправлениеЧека.Реализация); } }
        public long  СуммаПоВозвратам  { get { return сумма_по_направлению(НаправлениеЧека.Возврат); } }
    }
}
