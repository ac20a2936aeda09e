/*
 * Declares the read-only shape of an ARTD record whose command attribute carries the format text
 * "ARTD{0}". Field attributes number its seven values 1 to 7, and three of them name custom
 * converter types.
 */
using System;
using Brivato.EKKR.Internal;

namespace Brivato.EKKR.Data {
    [EkkrCommand("ARTD{0}")]
    internal interface ARTD {
        [Field(1, 4, CustomConverter = typeof(CrazyIntConverter))]
        int Index { get; }

        [Field(2, 24)]
        string Name { get; }

        [Field(3, 1, CustomConverter = typeof(ARTD_Делимость_Converter))]
        bool Делимость { get; }

        [Field(4, 8, CustomConverter = typeof(TaxConverter))]
        Tax[] Taxes { get; }

        [Field(5, 10, 4)]
        decimal Amount { get; }

        [Field(6, 10, 2)]
        decimal Sum { get; }

        [Field(7, 9)]
        int ArticleCode { get; }
    }
}
