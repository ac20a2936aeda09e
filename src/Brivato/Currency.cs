/*
 * Describes a currency by numeric code, letter code and display name. Instances come from the
 * CurrencyCode enum (with the name read from each member's Description attribute), from a built-in
 * list, or from a device connection that is polled slot by slot with VCPG commands. Ordering
 * compares numeric codes only. FormatExchangeRate picks the number of decimals from the size of
 * the rate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Brivato.EKKR;
using NLog;

namespace Brivato {
    [Guid("4B6E0E22-D26F-41AD-BAFE-E2BB95125B6F"), ComVisible(true), DebuggerDisplay("{Name}")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class Currency : IComparable<Currency> {
        /// <summary>
        /// Leaves Code at 0 and LiteralCode and Name null.
        /// </summary>
        internal Currency() {
        }

        public Currency(CurrencyCode cc)
            : this((int)cc) {
        }

        /// <summary>
        /// The enum member's name becomes LiteralCode and its Description becomes Name. A code with
        /// no member, or a member without Description, throws; the message pads the code to three
        /// digits, so 36 shows as "036".
        /// </summary>
        public Currency(int code) {
            var cc_name = Enum.GetName(typeof(CurrencyCode), code);
            if (cc_name != null) {
                var cc_field = typeof(CurrencyCode).GetField(cc_name,
                                                          BindingFlags.Public | BindingFlags.Static);
                if (cc_field != null) {
                    var cc_attribute = cc_field.GetAttribute<DescriptionAttribute>();
                    if (cc_attribute != null) {
                        Code = code;
                        LiteralCode = cc_name;
                        Name = cc_attribute.Description;
                        return;
                    }
                }
            }
            throw new ArgumentException("Неизвестный код валюты: " + code.ToString("D3"));
        }

        /// <summary>
        /// Stores the values as given, without checking them against CurrencyCode.
        /// </summary>
        public Currency(int code, string lc, string name) {
            Code = code;
            LiteralCode = lc;
            Name = name;
        }

        public int Code { get; private set; }
        public string LiteralCode { get; private set; }
        public string Name { get; private set; }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each enumeration builds new instances, so nothing is cached or shared between callers.
        /// </summary>
        private static IEnumerable<Currency> list {
            get {
                yield return new Currency(036, "AUD", "Австралійський долар");
                yield return new Currency(944, "AZN", "Азербайджанський манат");
                yield return new Currency(826, "GBP", "Англійський фунт стерлінгів");
                yield return new Currency(974, "BYR", "Бiлоруський рубль");
                yield return new Currency(208, "DKK", "Данська крона");
                yield return new Currency(840, "USD", "Долар США");
                yield return new Currency(978, "EUR", "Євро");
                yield return new Currency(352, "ISK", "Ісландська крона");
                yield return new Currency(398, "KZT", "Казахстанський теньге");
                yield return new Currency(124, "CAD", "Канадський долар");
                yield return new Currency(498, "MDL", "Молдовський лей");
                yield return new Currency(578, "NOK", "Норвезька крона");
                yield return new Currency(985, "PLN", "Польський злотий");
                yield return new Currency(643, "RUB", "Російський рубль");
                yield return new Currency(702, "SGD", "Сінгапурський долар");
                yield return new Currency(960, "XDR", "Спецiальнi права запозичення");
                yield return new Currency(949, "TRY", "Турецька ліра");
                yield return new Currency(934, "TMT", "Туркменський манат");
                yield return new Currency(348, "HUF", "Угорський форинт");
                yield return new Currency(860, "UZS", "Узбецький сум");
                yield return new Currency(203, "CZK", "Чеська крона");
                yield return new Currency(752, "SEK", "Шведська крона");
                yield return new Currency(756, "CHF", "Швейцарський франк");
                yield return new Currency(156, "CNY", "Юань Женьмiньбi");
            }
        }

        /// <summary>
        /// Returns a fresh array sorted by Name on every read, so callers may modify it freely.
        /// </summary>
        public static Currency[] НБУ {
            get { return list.OrderBy(a => a.Name).ToArray(); }
        }

        /// <summary>
        /// Expects fixed-width text: characters 6–8 hold the numeric code, 9–11 the letter code,
        /// and the rest the name, with trailing spaces trimmed. Non-digits in the code make
        /// int.Parse throw.
        /// </summary>
        internal static Currency FromVCPG(ResponseMessageList response) {
            var text = response.GetMessageStartsWith("VCPG").Text;
            int cc = int.Parse(text.Substring(6, 3));
            string lc = text.Substring(9, 3);
            string name = text.Substring(12).TrimEnd();
            return new Currency(cc, lc, name);
        }

        /// <summary>
        /// Runs lazily: no command is sent until enumeration starts, and device errors surface
        /// during iteration. Slots 01 to 32 are queried in order, for example "VCPG07". A SOFTNOTAV
        /// reply skips that slot, a SOFTPARAM reply ends the sequence, and any other error is
        /// rethrown.
        /// </summary>
        public static IEnumerable<Currency> LoadAsEnumerable(Connection conn) {
            for (int i = 1; i < 33; i++) {
                Currency v;
                try {
                    var r = conn.Command("VCPG{0:D2}", i);
                    v = FromVCPG(r);
                } catch (EkkrOperationErrorException ex) {
                    var r = ex.Response;
                    if (r != null && r.ContainsMessage("SOFTNOTAV")) {
                        continue;
                    }
                    if (r != null && r.ContainsMessage("SOFTPARAM")) {
                        yield break;
                    }
                    throw;
                }
                yield return v;
            }
        }

        /// <summary>
        /// Sends all slot commands at once and collects the results.
        /// </summary>
        public static Currency[] LoadFrom(Connection conn) {
            return LoadAsEnumerable(conn).ToArray();
        }

        public override string ToString() {
            return Name;
        }


        /// <summary>
        /// Compares only the numeric codes, ignoring names. A null other throws
        /// NullReferenceException.
        /// </summary>
        int IComparable<Currency>.CompareTo(Currency other) {
            return Code.CompareTo(other.Code);
        }

        /// <summary>
        /// Rates of 5000 or more get up to six optional decimals. Rates from 80 up to 5000 get at
        /// least two decimals. Rates below 1, including negatives, get exactly six. All others get
        /// four to six. Examples: 27.5 gives "27.5000" and 0.5 gives "0.500000". The current
        /// culture supplies the decimal separator.
        /// </summary>
        internal static string FormatExchangeRate(decimal value) {
            if (value >= 5000M)
                return value.ToString("0.######");
            if (value >= 80M)
                return value.ToString("0.00####");
            if (value < 1M)
                return value.ToString("0.000000");
            return value.ToString("0.0000##");
        }
    }
}
