/*
 * Sorts the status words the device sends back by severity and gives each a description. One
 * static table maps each known word to a Level and a text. Two filtered copies are built from it
 * when the class is first used: one holds the SoftError and HardError entries and one holds the
 * Info entries. IsError and IsInfo use these copies, while GetDescription reads the full table.
 * Nothing changes the tables after initialization, so no call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivato.EKKR
{
    internal static class WellKnownResponses
    {
        /// <summary>
        /// Values rise with severity, so Levels can be compared with &lt; and &gt;. The error
        /// filter relies on this and keeps everything above Warning, which means SoftError and
        /// HardError.
        /// </summary>
        internal enum Level : int
        {
            None = 0, Info = 1, Warning = 10, SoftError = 100, HardError = 1000,
        }

        /// <summary>
        /// Fields are set only in the constructor and exposed only through getters, so one instance
        /// can be handed to many callers, as Answer_Dictionary does with its fallback entry.
        /// </summary>
        internal class error_details
        {
            string description;
            Level level;
            public string Description { get { return description; } }
            public Level Level { get { return level; } }
            public error_details(string descr, Level lvl)
            {
                description = descr;
                level = lvl;
            }
        }

        /// <summary>
        /// The collection initializer calls Answer_Dictionary's three-argument Add for each row.
        /// Keys are compared exactly and case-sensitively, and each must be unique: a repeated key
        /// makes Dictionary.Add throw while the class is being initialized, and that surfaces as a
        /// TypeInitializationException on the first use of any member. Near-identical keys such as
        /// SOFTSYSLOC/SOFTSYSLOCK and SOFTBADDISC/SOFTBADDIS are separate entries. This field must
        /// stay above Errors and Info, because static initializers run in text order and both of
        /// them read it.
        /// </summary>
        private static readonly Answer_Dictionary known_answers = new Answer_Dictionary()
        {
          {"HARDPAPER"   , Level.HardError, "Отсутствует чековая или/и контрольная лента" },
          {"HARDSENSOR"  , Level.HardError, "Недопустимый температурный режим печатающей головки." },
          {"HARDPOINT"   , Level.HardError, "Отсутствует напряжение питания нагревательных элементов печатающей головки." },
          {"HARDTXD"     , Level.HardError, "Ошибки канала связи: контроль по четности " },
          {"HARDTIMER"   , Level.HardError, "Ошибки обработки данных системных часов реального времени" },
          {"HARDMEMORY"  , Level.HardError, "Ошибки контроля данных в фискальной памяти" },
          {"HARDLCD"     , Level.HardError, "Неисправность встроенного дисплея покупателя" },
          {"HARDUCCLOW"  , Level.HardError, "Низкое напряжение питания" },
          {"HARDCUTTER"  , Level.HardError, "Неисправность обрезчика чековой ленты" },
          {"HARDPCONTR"  , Level.HardError, "Контроллер связи с ТРК неисправен" },
          {"HARDBADHSET" , Level.HardError, "Применяемая команда управления периферийным оборудованием не соответствует настройкам этого оборудования." },
          {"HARDEXTDISP" , Level.HardError, "Неисправность выносного дисплея покупателя – устройство отключено (неисправность коммуникационного кабеля, нет питания)." },
          {"SHUTDOWN"    , Level.HardError, "ЭККР блокирован по техническим причинам (аппаратный сбой)" },

          {"SOFTBLOCK"   , Level.SoftError, "После символа начала блока принято более 253 символа либо неверен контрольный символ <длина> блока" },
          {"SOFTNREP"    , Level.SoftError, "Выполнение команды невозможно без выполнения Z-отчета" },
          {"SOFTSYSLOC"  , Level.SoftError, "Недопустимое положение системного ключа: \"ОТКЛЮЧЕН\" " },
          {"SOFTSYSLOCK" , Level.SoftError, "Недопустимое положение системного ключа: \"ОТКЛЮЧЕН\"" },
          {"SOFTCOMMAN"  , Level.SoftError, "Неизвестная команда" },
          {"SOFTPROTOC"  , Level.SoftError, "Невозможно выполнить команду из-за ограничений ЭККР" },
          {"SOFTZREPOR"  , Level.SoftError, "Z-отчет не сформирован из-за ошибок или аварии" },
          {"SOFTFMFULL"  , Level.SoftError, "Переполнение фискальной памяти" },
          {"SOFTPARAM"   , Level.SoftError, "Неверный параметр команды" },
          {"SOFTUPAS"    , Level.SoftError, "Требуется парольный вход и регистрация кассира" },
          {"SOFTCHECK"   , Level.SoftError, "Недопустимые параметры команды" },
          {"SOFTSLWORK"  , Level.SoftError, "Для выполнения этой команды требуется положение системного ключа \"РАБОТА\"" },
          {"SOFTSLPROG"  , Level.SoftError, "Для выполнения этой команды требуется положение системного ключа \"ПРОГРАММИРОВАНИЕ\"" },
          {"SOFTSLZREP"  , Level.SoftError, "Для выполнения этой команды требуется положение системного ключа \"X-ОТЧЕТ\"" },
          {"SOFTSLNREP"  , Level.SoftError, "Для выполнения этой команды требуется положение системного ключа  \"Z-ОТЧЕТ\"" },
          {"SOFTREPL"    , Level.SoftError, "Программируемое значение уже есть в фискальной памяти" },
          {"SOFTREGIST"  , Level.SoftError, "Отсутствует регистрационная информация в фискальной памяти" },
          {"SOFTOVER"    , Level.SoftError, "Переполнение учетных регистров или превышено максимальное количество загружаемых строк" },
          {"SOFTNEED"    , Level.SoftError, "Недостаточно наличных в кассе" },
          {"SOFTACTIVE"  , Level.SoftError, "Указанные в параметрах команд объекты АЗС НЕ активны (НЕ ЗАПРОГРАММИРОВАННЫ)" },
          {"SOFT24HOUR"  , Level.Info,      "Работа продолжается более 24-х часов" },
          {"SOFTDIFART"  , Level.SoftError, "Обнаружено изменение наименования или схем налогообложения или признака делимости товара по активизированному ранее номеру артикула либо попытка перепрограммировать артикул с зарегистрированной продажей в режиме" },
          {"SOFTBADART"  , Level.SoftError, "Задан неверный номер артикула" },
          {"SOFTCOPY"    , Level.SoftError, "Переполнение буфера копирования" },
          {"SOFTOVART"   , Level.SoftError, "Превышено максимальное количество этих команд в чеке" },
          {"SOFTNOTAV"   , Level.SoftError, "Недопустимые параметры команды" },
          {"SOFTBADDISC" , Level.SoftError, "Сума скидки больше суммы оборота по соответствующей фискальной позиции" },
          {"SOFTBADDIS"  , Level.SoftError, "Сума скидки больше суммы оборота по соответствующей фискальной позиции" },
          {"SOFTINUSE"   , Level.SoftError, "Есть незавершенные заказы" },
          {"SOFTOVPIST"  , Level.SoftError, "Попытка активизировать большее количество ТРкр, чем разрешено данной конфигурацией ЭККР" },
          {"SOFTBADCS"   , Level.SoftError, "В режиме проверки контрольной суммы блока данных обнаружено несовпадение вычисленной и принятой контрольных сумм" },
          {"SOFTARTMODE" , Level.SoftError, "Команда недопустима в данном режиме" },
          {"SOFTTHPAS"   , Level.SoftError, "Неверный пароль доступа к функции технологического пролива" },
          {"SOFTPAPER"   , Level.Info     , "Заканчивается бумага" },
          {"SOFTTXTOUT"  , Level.SoftError, "После начала приема блока данных следующий символ не принят в течении 2-х секунд" },

          {"MEM_ERROR_CODE_01", Level.Info, "Ошибки записи в ФП: данные не могут быть записаны" },
          {"MEM_ERROR_CODE_02", Level.Info, "Ошибки записи в ФП: контроль чтением после записи не прошел" },
          {"MEM_ERROR_CODE_05", Level.Info, "Отсутствует или искажен заводской номер, записанный в ФП" },
          {"MEM_ERROR_CODE_06", Level.Info, "Отсутствует запись о валюте учета" },
          {"MEM_ERROR_CODE_07", Level.Info, "Номер последнего Z-отчета, записанного в ФП, больше номера текущего Z-отчета" },
          {"MEM_ERROR_CODE_08", Level.Info, "Номер текущего Z-отчета более чем на единицу отличается от номера последнего Z-отчета, записанного в ФП" },
          {"MEM_ERROR_CODE_10", Level.Info, "Неверное физическое размещение записи о Z-отчете" },
          {"MEM_ERROR_CODE_11", Level.Info, "Неверное физическое размещение записи о налоге" },
          {"MEM_ERROR_CODE_12", Level.Info, "Неверное физическое размещение записи о регистрации" },
          {"MEM_ERROR_CODE_13", Level.Info, "Неверное физическое размещение записи о валюте учета" },
          {"MEM_ERROR_CODE_14", Level.Info, "Нарушена последовательность номеров Z-отчетов при формировании отчета за период" },
          {"MEM_ERROR_CODE_18", Level.Info, "Неверное физическое размещение записи о наименовании НП" },
          {"MEM_ERROR_CODE_19", Level.Info, "Превышено допустимое количество обнуления  оперативной памяти (после ремонтов ЭККР в сервисном центре)" },
          {"MEM_ERROR_CODE_20", Level.Info, "Неверное физическое размещение записи об обнулении оперативной памяти" },
          {"MEM_ERROR_CODE_21", Level.Info, "Искажение данных фискальной памяти в области записей о регистрации" },
          {"MEM_ERROR_CODE_22", Level.Info, "Искажение данных фискальной памяти в области записей о налогах" },
          {"MEM_ERROR_CODE_23", Level.Info, "Искажение данных фискальной памяти в области записей о валюте учета" },
          {"MEM_ERROR_CODE_24", Level.Info, "Искажение данных фискальной памяти в области записей о наименованиях НП" },
          {"MEM_ERROR_CODE_25", Level.Info, "Искажение данных фискальной памяти в области записей о дневных фискальных отчетах" },
          {"MEM_ERROR_CODE_27", Level.Info, "Искажение дневных фискальных данных в ОП" },
          {"MEM_ERROR_CODE_28", Level.Info, "Отсутствуют идентификационные данные в ФП" },
          {"RTC_ERROR_CODE_01", Level.Info, "Системные часы реального времени остановлены" },
          {"RTC_ERROR_CODE_02", Level.Info, "Дата последнего Z-отчета, записанного в ФП, больше текущей даты в системных часах реального времени" },
          {"RTC_ERROR_CODE_03", Level.Info, "Неверное время в системных часах реального времени" },
          {"RTC_ERROR_CODE_04", Level.Info, "Неверная дата в системных часах реального времени" },
          {"RTC_ERROR_CODE_05", Level.Info, "Неисправность микросхемы часов реального времени или канала связи процессор-часы" },

          {"WRK",Level.None, "Операция выполняется"},
          {"PRN",Level.None, "Выполняется операция печати"},

		  {"SOFTp7816", Level.SoftError, "Ошибки инициализации интерфейса карты безопасности (SAM)"},
		  {"SOFTpDATSIZE", Level.SoftError, "Превышение объема данных для сохранения электронного документа"},
		  {"SOFTpMODEM", Level.SoftError, "Встроенный модем не работоспособен"},
		  {"SOFTpOVER72H", Level.SoftError, "ЭККА заблокирован (связь с сервером ДПА отсутствует более 72 часов)"},
		  {"SOFTpNRKSEF", Level.SoftError, "Нет места на носителе КСЕФ"},
		  {"SOFTpCORRDAT", Level.SoftError, "Нарушение целостности пакета данных КСЕФ"},
		  {"SOFTpERKSEF", Level.SoftError, "Носитель КСЕФ не работоспособен"},
		  {"SOFTpNODATA", Level.SoftError, "Нет запрошенных данных с носителя КСЕФ"},
		  {"SOFTpPDNS", Level.SoftError, "Пакет данных предыдущей операции еще не записан на носитель КСЕФ"},
		  {"SOFTpNPRSN", Level.SoftError, "Не произведена процедура персонализации"},
		  {"SOFTpIDDEV", Level.SoftError, "Ошибка карты безопасности: в SAM содержится другой ID_DEV"},
		  {"SOFTpSAMINT", Level.SoftError, "Ошибка инициализации карты безопасности (SAM)"},
		  {"SOFTpSYSTEM", Level.SoftError, "Ошибки инициализации подсистемы передачи и хранения информации"},
		  {"SOFTpOVER72HSOFTpNRKSEF", Level.SoftError, "ЭККА заблокирован (связь с сервером ДПА отсутствует более 72 часов)" }
        };

        /// <summary>
        /// Dictionary with a shorthand Add for the table rows and a lookup that returns a fallback
        /// instead of throwing on a missing key.
        /// </summary>
        internal class Answer_Dictionary : Dictionary<string, error_details>
        {
            /// <summary>
            /// Shared fallback for any key not in the table. Its Warning level is neither above
            /// Warning nor equal to Info, so by the filters' rules it counts neither as an error
            /// nor as info.
            /// </summary>
            static error_details unknown_error = new error_details("Неизвестная ошибка", Level.Warning);

            /// <summary>
            /// Rows are written as key, level, description, but error_details takes the description
            /// first, so this call swaps the last two.
            /// </summary>
            public void Add(string error_cmd, Level level, string description)
            {
                this.Add(error_cmd, new error_details(description, level));
            }

            /// <summary>
            /// Hides the base indexer rather than overriding it, so the fallback applies only when
            /// the object is used through an Answer_Dictionary reference. Through a
            /// Dictionary&lt;string, error_details&gt; reference, a missing key still throws
            /// KeyNotFoundException. A null key makes ContainsKey throw ArgumentNullException.
            /// </summary>
            new public error_details this[string key]
            {
                get
                {
                    if (ContainsKey(key)) return base[key];
                    return unknown_error;
                }
            }
        }

        /// <summary>
        /// Keeps only the SoftError and HardError entries, e.g. SOFTPARAM and HARDPAPER. SOFT24HOUR
        /// and SOFTPAPER are at Info level and stay out, as do WRK and PRN at None. ToDictionary
        /// copies the entries into a plain Dictionary.
        /// </summary>
        private static readonly Dictionary<string, error_details> Errors =
            (from answer in known_answers
             where answer.Value.Level > Level.Warning
             select answer)
            .ToDictionary(k => k.Key, v => v.Value);

        public static bool IsError(string answer)
        {
            // Returns true for any listed error and for any word starting with SOFT, HARD or
            // SHUTDOWN, listed or not, e.g. an unknown SOFTXYZ. The prefix test also matches the
            // Info-level SOFT24HOUR and SOFTPAPER, so for those both this method and IsInfo return
            // true. The MEM_ERROR_CODE_ and RTC_ERROR_CODE_ words, WRK and PRN return false. A
            // null answer throws from ContainsKey.
            return Errors.ContainsKey(answer) || answer.StartsWith("SOFT") || answer.StartsWith("HARD") || answer.StartsWith("SHUTDOWN");
        }

        /// <summary>
        /// Matches only exact keys whose Level is Info: SOFT24HOUR, SOFTPAPER and the
        /// MEM_ERROR_CODE_ and RTC_ERROR_CODE_ words. There is no prefix test, so an unlisted word
        /// returns false.
        /// </summary>
        internal static bool IsInfo(string answer)
        {
            return Info.ContainsKey(answer);
        }

        /// <summary>
        /// Declared after IsInfo, but static fields are initialized in text order whatever methods
        /// lie between them, so this one runs after known_answers and Errors.
        /// </summary>
        static readonly Dictionary<string, error_details> Info =
            (from kv in known_answers
             where kv.Value.Level == Level.Info
             select kv)
            .ToDictionary(k => k.Key, v => v.Value);

        /// <summary>
        /// Reads the full table, so it returns text for every level, including the None entries WRK
        /// and PRN. The match is exact, so a response with other letter case or trailing spaces
        /// falls through to the generic message.
        /// </summary>
        internal static string GetDescription(string response)
        {
            if (known_answers.ContainsKey(response)) return known_answers[response].Description;
            // For an unknown response, the response text fills {0}, so the caller still sees the
            // raw word. The indexer's fallback description does not contain the response.
            return "Неизвестная ошибка {0}".FormatWith(response);
        }
    }
}
