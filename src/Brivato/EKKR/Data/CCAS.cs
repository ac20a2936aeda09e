/*
 * Declares the CCAS answer as eight decimal values numbered 1 to 8 by Field attributes that share
 * the arguments 11 and 2. As an IEkkrAnswer it also exposes the raw EkkrAnswer string.
 */
using Brivato.EKKR.Internal;

namespace Brivato.EKKR.Data {
    [EkkrCommand("CCAS")]
    internal interface CCAS : IEkkrAnswer {
        [Field(1, 11, 2)]
        decimal Початковий_залишок { get; }

        [Field(2, 11, 2)]
        decimal Службове_внесення { get; }

        [Field(3, 11, 2)]
        decimal Службове_вилучення { get; }

        [Field(4, 11, 2)]
        decimal Одержано { get; }

        [Field(5, 11, 2)]
        decimal Видано { get; }

        [Field(6, 11, 2)]
        decimal Кiнцевий_залишок { get; }

        [Field(7, 11, 2)]
        decimal Безготiвкова_оплата { get; }

        [Field(8, 11, 2)]
        decimal Безготiвкове_повернення { get; }
    }
}
