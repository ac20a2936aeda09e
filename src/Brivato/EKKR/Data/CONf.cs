using Brivato.EKKR.Internal;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Data {
    /// <summary>
    /// ЭКР возвращает информацию о статусе
    /// </summary>
    [EkkrCommand("CONf")]
    public interface CONf : IEkkrAnswer {
        /// <summary>
        /// Fields are fixed-width columns in the order of their indexes. Widths must add up to the
        /// answer layout before the tail.
        /// </summary>
        [Field(1, 10)]
        string Factory_Number { get; }

        [Field(2, 10)]
        string Reg_Number { get; }

        [Field(3, 36)]
        string Organization_Name { get; }

        /// <summary>
        /// Дата/время
        /// </summary>
        [Field(4, 14)]
        EkkrDateTime Now { get; }

        [Field(5, 1)]
        SysKey SysKey { get; }

        /// <summary>
        /// A one-character code that a custom converter turns into ExpectedCommand flags.
        /// </summary>
        [Field(6, 1, CustomConverter = typeof(ExpectedCommandConverter))]
        ExpectedCommand ExpectedCommands { get; }

        /// <summary>
        /// Признак регистрации кассира (T) / Оператор зарегистрирован - True (Y) / Оператор не зарегистрирован - False (N)
        /// </summary>
        [Field(7, 1)]
        bool IsOperatorRegistered { get; }

        [Field(8, 4)]
        string OperatorShortName { get; }

        /// <summary>
        /// Признак открытого режима реализации (F) / Открыта - False (N) / Закрыта - True (Y)
        /// </summary>
        [Field(9, 1)]
        bool IsSmenaClosed{ get; }

        /// <summary>
        /// Номер последнего Z-отчёта
        /// </summary>
        [Field(10, 12)]
        long Znumber { get; }

        /// <summary>
        /// Номер последнего чека
        /// </summary>
        [Field(11, 12)]
        long LastCheckNumber { get; }

        /// <summary>
        /// Код последней N-команды
        /// </summary>
        [Field(12, 4)]
        string LastCommand { get; }

        /// <summary>
        /// Код модификации ПО в соответствии с документом ИУАК.623321.017-02 ТО
        /// </summary>
        [Field(13, 4)]
        string UMTM { get; }

        /// <summary>
        /// Дата создания исполняемого модуля
        /// </summary>
        [Field(14, 8)]
        EkkrDate FirmwareDate { get; }

        /// <summary>
        /// Скорочена назва підприємства
        /// </summary>
        [Field(15, 18)]
        string ShortHEAD { get; }

        /// <summary>
        /// Дата последнего использования монитора
        /// </summary>
        [Field(16, 8)]
        EkkrDate MMON_Date { get; }

        /// <summary>
        /// Показник ступеню одиниці валюти при виведенні сум: 0 = гривня, 2 = копійки
        /// </summary>
        [Field(17, 1)]
        int CurrencyExponent { get; }

        /// <summary>
        /// Назва валюти
        /// </summary>
        [Field(18, 3)]
        string CurrencyName { get; }

        /// <summary>
        /// The rest of the answer after the fixed fields is taken as the firmware version string.
        /// </summary>
        [Tail]
        string Firmware_Version_String { get; }
    }
}
