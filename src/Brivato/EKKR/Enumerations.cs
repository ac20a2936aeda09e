using System;

namespace Brivato.EKKR {
    /// <summary>
    /// Flags, with a single option so far.
    /// </summary>
    [Flags]
    internal enum EkkrCommandOptions {
        Закрытая_смена = 1,
    }

    [Flags]
    internal enum EkkrConnectionOptions {
        SkipHandshakePhase = 1,
    }

    /// <summary>
    /// Auto = 3 = RetryOnLinkError | InfiniteRetryOnLinkError in its bits, although the enum is not
    /// marked Flags.
    /// </summary>
    public enum GetValueOptions {
        None = 0,
        RetryOnLinkError = 1,
        InfiniteRetryOnLinkError = 2,
        Auto = 3,
    }

    internal enum command_execution_status {
        success = 0,
        timeout,
        connection_exception,
    }
}

namespace Brivato.EKKR.Data {

    /// <summary>
    /// Flags-style key positions. Не_задано = 1|2|4|8 = 15, and the single-letter members are
    /// aliases.
    /// </summary>
    [CustomConverterAttribute(typeof(SysKeyConverter))]
    public enum SysKey {
        Отключён = 0,
        Работа = 1,
        X = 2,
        Z = 4,
        Программирование = 8,
        Не_задано = Работа | X | Z | Программирование,

        О = Отключён,
        Р = Работа,
        П = Программирование,

        /// <summary>
        /// Тут, на самом деле, может быть гораздо более одного положения ключа. Например, место "9" может быть занято
        /// любым другим положением любого другого ключа (см. РУКОВОДСТВО ОПЕРАТОРА ФИСКАЛЬНОГО РЕГИСТРАТОРА (Р4-03АА) - Р4-03АБ,
        /// стр. 14). В общем, это значение для ЭККР, у которых местны можеть быть больше, чем есть в этом Enum
        /// </summary>
        Неизвестно = 9999,
    }

    /// <summary>
    /// Доступные операции с ЭККР
    /// </summary>
    [Flags]
    public enum ExpectedCommand {
        PREP = 1,
        DBEG = 2,
        FISC = 4,
        COMP = 8,
        BFIS = 16,
        MSEt = 32,
        SETr = MSEt,
        DEND = 64,
        PRTX = DEND,
    }
}
