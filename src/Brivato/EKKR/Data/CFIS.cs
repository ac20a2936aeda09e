/*
 * Declares the CFIS answer as 22 numbered positions whose Field attributes share the arguments 12
 * and 2; as an IEkkrAnswer it also exposes the raw answer string. Positions 1 to 11 and 12 to 22
 * follow the same layout. Each half has a total first, then one value for each of the eight scheme
 * letters А to З, then an unused slot, then a Не_облагаемый value last.
 */
using Brivato.EKKR.Internal;

namespace Brivato.EKKR.Data {
    internal interface CFIS : IEkkrAnswer {
        [Field(1, 12, 2)]
        decimal Общий_оборот_реализации { get; }

        [Field(2, 12, 2)]
        decimal Оборот_реализации_по_схеме_А { get; }

        [Field(3, 12, 2)]
        decimal Оборот_реализации_по_схеме_Б { get; }

        [Field(4, 12, 2)]
        decimal Оборот_реализации_по_схеме_В { get; }

        [Field(5, 12, 2)]
        decimal Оборот_реализации_по_схеме_Г { get; }

        [Field(6, 12, 2)]
        decimal Оборот_реализации_по_схеме_Д { get; }

        [Field(7, 12, 2)]
        decimal Оборот_реализации_по_схеме_Е { get; }

        [Field(8, 12, 2)]
        decimal Оборот_реализации_по_схеме_Ж { get; }

        [Field(9, 12, 2)]
        decimal Оборот_реализации_по_схеме_З { get; }

        /// <summary>
        /// C# attaches this UnusedField attribute, together with the Field attribute after it, to
        /// the property below.
        /// </summary>
        [UnusedField(10, 12)]

        [Field(11, 12, 2)]
        decimal Не_облагаемый_налогом_оборот_реализации { get; }

        [Field(12, 12, 2)]
        decimal Общий_оборот_возврата { get; }

        [Field(13, 12, 2)]
        decimal Оборот_возврата_по_схеме_А { get; }

        [Field(14, 12, 2)]
        decimal Оборот_возврата_по_схеме_Б { get; }

        [Field(15, 12, 2)]
        decimal Оборот_возврата_по_схеме_В { get; }

        [Field(16, 12, 2)]
        decimal Оборот_возврата_по_схеме_Г { get; }

        [Field(17, 12, 2)]
        decimal Оборот_возврата_по_схеме_Д { get; }

        [Field(18, 12, 2)]
        decimal Оборот_возврата_по_схеме_Е { get; }

        [Field(19, 12, 2)]
        decimal Оборот_возврата_по_схеме_Ж { get; }

        [Field(20, 12, 2)]
        decimal Оборот_возврата_по_схеме_З { get; }

        /// <summary>
        /// Position 21 is marked the same way, in front of the property at 22.
        /// </summary>
        [UnusedField(21, 12)]

        [Field(22, 12, 2)]
        decimal Не_облагаемый_налогом_оборот_возврата { get; }
    }
}
