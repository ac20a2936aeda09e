/*
 * Declares four internal enums whose members are numbered 0, 1 and 2 in declaration order, so in
 * each one the first member is also the default value.
 */
using Brivato.EKKR.Internal;

namespace Brivato.EKKR.Data {
    internal enum ТипНалога {
        Вложеный = 0,
        Наложеный_с_добавлением = 1,
        Наложеный_с_вычитанием = 2
    }

    internal enum СпособОкругления {
        ПоПравиламОкругления = 0,
        ДоБлижайшегоБольшего = 1,
        ДоБлижайшегоМеньшего = 2
    }

    internal enum РежимАртикульнойТаблицы {
        РегистрацияНовых4 = 0,
        ИспользованиеЗапрограммированых = 1,
        РегистрацияНовых9 = 2
    }

    internal enum ТипСкидки {
        Нет = 0,
        Скидка = 1,
        Надбавка = 2
    }
}
