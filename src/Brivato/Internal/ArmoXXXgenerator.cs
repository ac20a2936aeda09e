/*
 * Two generators turn one receipt position into a single fixed-width command line for the
 * register. They differ in command prefix, field widths and how taxes and the article are written.
 * armo0 writes a 12-character name, eight tax fields taken from a taxmap and an article passed
 * through M4CACConverter. armo2 writes a 24-character name, two tax codes from convert.vat and the
 * article as a plain number. Both reject quantities too wide for their quantity field and append
 * the rest of a long name at the end of the line.
 */
using Brivato.Internal.Helpers.Translate;
using NLog;
using System;

namespace Brivato.Internal
{
    class armo0_generator : fiscalline_generator
    {
        public armo0_generator(IEkkrConfig ekkr_config)
            : base(ekkr_config)
        {
        }
        protected override string generate(
            НаправлениеЧека dir, string GoodsName, decimal sum, decimal price, int Qty, bool делимость,
            int Tax1Index, int Tax2Index, int Article,
            int DiscountDirection, string DiscountName, int DiscountValue)
        {
            // The quantity field is D5, so 99999 is the largest count that fits in five digits.
            if (Qty > 99999)
                throw new CustomErrorCodeException("TOOBIGQTY", "Слишком большое количество товара '" + GoodsName + "' в строке чека");
            // The eight letter properties of this map, А to З, fill format fields 7 to 14 through
            // ToFISCparam.
            taxmap map = new taxmap(taxes_config, Tax1Index, Tax2Index);
            // Divisible goods write 0 and whole goods write 1. A negative DiscountValue is written
            // as 0. The last field holds up to 31 name characters past the first 12, so a
            // 50-character name sends characters 12 to 42 and drops the rest.
            return fmt("{0}{1:G12}{2:D9}{3:D9}{4:D5}{5:D1}{6:D1}{7:G6}{8:G6}{9:G6}{10:G6}{11:G6}{12:G6}{13:G6}{14:G6}{15:G4}{16:G1}{17:G13}{18:D9}{19:G}",
                new object[] {
                    dir == НаправлениеЧека.Реализация ? "FISC" : "BFIS",
                    GoodsName.ForceLength(12),
                    convert.toInt32(sum, 9, 2),
                    convert.toInt32(price, 9, 2),
                    Qty, делимость ? 0 : 1,
                    0,
                    convert.ToFISCparam(map.А),
                    convert.ToFISCparam(map.Б),
                    convert.ToFISCparam(map.В),
                    convert.ToFISCparam(map.Г),
                    convert.ToFISCparam(map.Д),
                    convert.ToFISCparam(map.Е),
                    convert.ToFISCparam(map.Ж),
                    convert.ToFISCparam(map.З),
                    M4CACConverter.Convert(Article),
                    Translator.TranslateFrom(DiscountDirection, new int[] { -1, 0, 1 }).To<char>('0', '0', '-', '+'),
                    DiscountName.ForceLength(13),
                    Math.Max(0, DiscountValue),
                    GoodsName != null && GoodsName.Length > 12 ? GoodsName.Substring(12, Math.Min(GoodsName.Length - 12, 31)) : "" });
        }
    }

    class armo2_generator : fiscalline_generator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public armo2_generator(IEkkrConfig c)
            : base(c)
        {
        }
        protected override string generate(НаправлениеЧека dir, string GoodsName, decimal sum, decimal price, int Qty, bool делимость, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
        {
            // The quantity field here is D6, so this layout allows up to 999999.
            if (Qty > 999999)
                throw new CustomErrorCodeException("TOOBIGQTY", "Слишком большое количество товара '" + GoodsName + "' в строке чека");
            // Each tax index becomes one code that fills a one-character field (G1) in the line.
            var taxA = convert.vat(Tax1Index);
            var taxB = convert.vat(Tax2Index);
            // Only the ARMO2 layout writes Article unchanged as a nine-digit field. The name tail
            // starts after character 24 and takes at most 104 characters, so a 30-character name
            // sends just its last 6.
            return fmt("{0:G4}{1:G24}{2:D9}{3:D9}{4:D6}{5:D1}{6:D1}{7:G1}{8:G1}{9:D9}{10:G1}{11:G13}{12:D9}{13:G}",
                new object[] {
                    dir == НаправлениеЧека.Реализация ? "FICD" : "BFCD",
                    GoodsName.ForceLength(24),
                    convert.toInt32(sum, 9, 2),
                    convert.toInt32(price, 9, 2),
                    Qty,
                    делимость ? 0 : 1,
                    0,
                    taxA,
                    taxB,
                    Article,
                    Translator.TranslateFrom(DiscountDirection, new int[] { -1, 0, 1 }).To<char>('0', '0', '-', '+'),
                    DiscountName.ForceLength(13),
                    Math.Max(0, DiscountValue),
                    GoodsName != null && GoodsName.Length > 24 ? GoodsName.Substring(24, Math.Min(GoodsName.Length - 24, 104)) : ""
                    });
        }
    }
}
