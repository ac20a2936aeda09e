/*
 * Defines the COM-facing enumerations that the library and its callers exchange, covering
 * settlement and business-day states, service and exchange operation kinds, printed document
 * types, text and barcode layout flags, currency codes, tax combining, fiscal line options,
 * transfer direction, device model and call result. Thirteen of the fifteen enums carry
 * ComVisible(true), so late-bound callers see their names and values, while BarcodeFormat and
 * BarcodePlacement carry no such attribute. FreeTextLineOptions, BarcodeOptions and
 * FiscalLineOptions are [Flags] enums whose members combine by bitwise OR. The types hold only
 * values; nothing in this file reads or checks them.
 */
using System;

using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brivato {
    /// <summary>
    /// States of a settlement run as seen by COM callers. Idle = 0 is the default value.
    /// </summary>
    [ComVisible(true)]
    public enum SettlementState {
        Idle = 0,
        /// <summary>
        /// The members after Idle take implicit values, so Running is 1, CompletedSuccessfully 2,
        /// Failed 3 and Cancelled 4. Inserting or reordering a member renumbers the later ones and
        /// changes the numbers COM callers receive.
        /// </summary>
        Running,
        CompletedSuccessfully,
        Failed,
        Cancelled,
    }

    /// <summary>
    /// Error = 0, so a day state that was never set reads as Error, not as Closed.
    /// </summary>
    [ComVisible(true)]
    public enum BusinessDayState {
        Error = 0,
        /// <summary>
        /// Closed and Opened are implicitly 1 and 2, following Error = 0.
        /// </summary>
        Closed,
        Opened,
    }

    [ComVisible(true)]
    public enum ServiceOperationType {
        /// <summary>
        /// Numbering starts at 1, so default(ServiceOperationType), which is 0, names no member.
        /// </summary>
        Advance = 1,
        Reinforcement = 2,
        Incass = 3,
        /// <summary>
        /// The Cyrillic members are aliases that share the values 1, 2 and 3 with the English ones,
        /// so they compare equal. When a value has two names, the framework does not say which one
        /// Enum.ToString returns.
        /// </summary>
        Аванс = Advance,
        Подкрепление = Reinforcement,
        Инкассация = Incass,
    }

    [ComVisible(true)]
    public enum OperationType {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a member. A reversal is not always its operation plus
        /// one: Buy 1 pairs with BuyReversal 2, but ExchangeUnusedNationalCurrency 5 pairs with 7
        /// and Conversion 6 pairs with 8.
        /// </summary>
        Buy = 1,
        BuyReversal = 2,
        Sale = 3,
        SaleReversal = 4,
        ExchangeUnusedNationalCurrency = 5,
        Conversion = 6,
        ExchangeUnusedNationalCurrencyReversal = 7,
        ConversionReversal = 8,
    }

    /// <summary>
    /// Тип документа, отпечатанного последним
    /// </summary>
    [ComVisible(true)]
    public enum DocumentType {
        /// <summary>
        /// Unknown is 0 and the default. The other members are implicitly 1 through 5, from
        /// FiscalCheck to CashOutDocument.
        /// </summary>
        Unknown = 0,
        FiscalCheck,
        FiscalCheck_Return,
        ZReportDocument,
        CashInDocument,
        CashOutDocument,
    }

    [ComVisible(true)]
    [Flags]
    public enum FreeTextLineOptions {
        /// <summary>
        /// Because None is 0, HasFlag(None) is true for every value, so test for None with equality
        /// instead.
        /// </summary>
        None = 0,
        DoubleWidth = 1,
        DoubleHeight = 2,
        /// <summary>
        /// DoubleWidthHeight is 3, the OR of bits 1 and 2, so HasFlag(DoubleWidth) is also true for
        /// it.
        /// </summary>
        DoubleWidthHeight = DoubleWidth | DoubleHeight,
        /// <summary>
        /// PlaceBeforeFiscalLines (4) and PlaceAfterFiscalLines (8) are separate bits, and nothing
        /// in the type stops both from being set at once.
        /// </summary>
        PlaceBeforeFiscalLines = 4,
        PlaceAfterFiscalLines = 8,
    }

    /// <summary>
    /// The values match the symbology names (13, 128), and Raw is 0.
    /// </summary>
    public enum BarcodeFormat {
        Raw = 0,
        /// <summary>
        /// The values are not contiguous, so casting an int such as 14 gives an unnamed value.
        /// Enum.IsDefined tells named values apart from the rest.
        /// </summary>
        EAN13 = 13,
        Code128 = 128,
    }

    [ComVisible(true)]
    [Flags]
    public enum BarcodeOptions {
        /// <summary>
        /// DEFAULT is 0, meaning no bit is set, and HasFlag(DEFAULT) is true for any value. The
        /// other members are single bits: 1, 2, 4, 8 and 16.
        /// </summary>
        DEFAULT = 0,
        ForceEAN13 = 1,
        /// <summary>
        /// ForceEAN13 and ForceCode128 are independent bits, so a value can carry both, for example
        /// 1 | 2 = 3.
        /// </summary>
        ForceCode128 = 1 << 1,
        PlaceBeforeFiscalPart = 1 << 2,
        PlaceAfterFiscalPart = 1 << 3,
        WithText = 1 << 4,
    }

    public enum BarcodePlacement {
        /// <summary>
        /// BeforeContent is 0, so an unset placement means before the content.
        /// </summary>
        BeforeContent = 0,
        AfterContent = 1,
    }

    /// <summary>
    /// Цифровой код валюты в соответствии с ISO 4217 (КСВ)
    /// </summary>
    [ComVisible(true)]
    public enum CurrencyCode {
        [Description("Лек")]
        ALL = 8,
        [Description("Алжирський динар")]
        DZD = 12,
        [Description("Аргентинське песо")]
        ARS = 32,
        [Description("Австралійський долар")]
        AUD = 36,
        [Description("Багамський долар")]
        BSD = 44,
        [Description("Бахрейнський динар")]
        BHD = 48,
        [Description("Така")]
        BDT = 50,
        [Description("Вірменський драм")]
        AMD = 51,
        [Description("Барбадоський долар")]
        BBD = 52,
        [Description("Бермудський долар")]
        BMD = 60,
        [Description("Нгултрум")]
        BTN = 64,
        [Description("Болівіано")]
        BOB = 68,
        [Description("Пула")]
        BWP = 72,
        [Description("Белізький долар")]
        BZD = 84,
        [Description("Долар Соломонових Островів")]
        SBD = 90,
        [Description("Брунейський долар")]
        BND = 96,
        [Description("К’ят")]
        MMK = 104,
        [Description("Бурундійський франк")]
        BIF = 108,
        [Description("Ріел")]
        KHR = 116,
        [Description("Канадський долар")]
        CAD = 124,
        [Description("Долар Кайманових Островів")]
        KYD = 136,
        [Description("Рупія Шрі-Ланки")]
        LKR = 144,
        [Description("Чилійське песо")]
        CLP = 152,
        [Description("Юань Женьміньбі")]
        CNY = 156,
        [Description("Колумбійське песо")]
        COP = 170,
        [Description("Коморський франк")]
        KMF = 174,
        [Description("Костариканський колон")]
        CRC = 188,
        [Description("Куна")]
        HRK = 191,
        [Description("Кубинське песо")]
        CUP = 192,
        [Description("Чеська крона")]
        CZK = 203,
        [Description("Данська крона")]
        DKK = 208,
        [Description("Домініканське песо")]
        DOP = 214,
        [Description("Сальвадорський колон")]
        SVC = 222,
        [Description("Ефіопський бир")]
        ETB = 230,
        [Description("Накфа")]
        ERN = 232,
        [Description("Фунт Фолклендських Островів")]
        FKP = 238,
        [Description("Фіджійський долар")]
        FJD = 242,
        [Description("Джибутійський франк")]
        DJF = 262,
        [Description("Даласі")]
        GMD = 270,
        [Description("Гібралтарський фунт")]
        GIP = 292,
        [Description("Кетсаль")]
        GTQ = 320,
        [Description("Гвінейський франк")]
        GNF = 324,
        [Description("Гайанський долар")]
        GYD = 328,
        [Description("Гурд")]
        HTG = 332,
        [Description("Лемпіра")]
        HNL = 340,
        [Description("Гонконгівський долар")]
        HKD = 344,
        [Description("Форинт")]
        HUF = 348,
        [Description("Ісландська крона")]
        ISK = 352,
        [Description("Індійська рупія")]
        INR = 356,
        [Description("Рупія")]
        IDR = 360,
        [Description("Іранський ріал")]
        IRR = 364,
        [Description("Іракський динар")]
        IQD = 368,
        [Description("Новий ізраїльський шекель")]
        ILS = 376,
        [Description("Ямайський долар")]
        JMD = 388,
        [Description("Єна")]
        JPY = 392,
        [Description("Теньге")]
        KZT = 398,
        [Description("Йорданський динар")]
        JOD = 400,
        [Description("Кенійський шилінг")]
        KES = 404,
        [Description("Північнокорейська вона")]
        KPW = 408,
        [Description("Вона")]
        KRW = 410,
        [Description("Кувейтський динар")]
        KWD = 414,
        [Description("Сом")]
        KGS = 417,
        [Description("Кіп")]
        LAK = 418,
        [Description("Ліванський фунт")]
        LBP = 422,
        [Description("Лоті")]
        LSL = 426,
        [Description("Ліберійський долар")]
        LRD = 430,
        [Description("Лівійський динар")]
        LYD = 434,
        [Description("Патака")]
        MOP = 446,
        [Description("Малавійська квача")]
        MWK = 454,
        [Description("Малайзійський ринггіт")]
        MYR = 458,
        [Description("Руфія")]
        MVR = 462,
        [Description("Угія")]
        MRO = 478,
        [Description("Маврикійська рупія")]
        MUR = 480,
        [Description("Мексиканське песо")]
        MXN = 484,
        [Description("Тугрик")]
        MNT = 496,
        [Description("Молдовська лея")]
        MDL = 498,
        [Description("Марокканський дирхам")]
        MAD = 504,
        [Description("Ріал Оману")]
        OMR = 512,
        [Description("Намібійський долар")]
        NAD = 516,
        [Description("Непальська рупія")]
        NPR = 524,
        [Description("Нідерландський антильський гульден")]
        ANG = 532,
        [Description("Арубський флорин")]
        AWG = 533,
        [Description("Вату")]
        VUV = 548,
        [Description("Новозеландський долар")]
        NZD = 554,
        [Description("Золота кордоба")]
        NIO = 558,
        [Description("Найра")]
        NGN = 566,
        [Description("Норвезька крона")]
        NOK = 578,
        [Description("Пакистанська рупія")]
        PKR = 586,
        [Description("Бальбоа")]
        PAB = 590,
        [Description("Кіна")]
        PGK = 598,
        [Description("Гуарані")]
        PYG = 600,
        [Description("Соль")]
        PEN = 604,
        [Description("Філіппінське песо")]
        PHP = 608,
        [Description("Катарський ріал")]
        QAR = 634,
        [Description("Російський рубль")]
        RUB = 643,
        [Description("Руандійський франк")]
        RWF = 646,
        [Description("Фунт Острова Святої Єлени")]
        SHP = 654,
        [Description("Добра")]
        STD = 678,
        [Description("Саудівський ріял")]
        SAR = 682,
        [Description("Сейшельська рупія")]
        SCR = 690,
        [Description("Леоне")]
        SLL = 694,
        [Description("Сінгапурський долар")]
        SGD = 702,
        [Description("Донг")]
        VND = 704,
        [Description("Сомалійський шилінг")]
        SOS = 706,
        [Description("Ренд")]
        ZAR = 710,
        [Description("Південносуданський фунт")]
        SSP = 728,
        [Description("Лілангені")]
        SZL = 748,
        [Description("Шведська крона")]
        SEK = 752,
        [Description("Швейцарський франк")]
        CHF = 756,
        [Description("Сирійський фунт")]
        SYP = 760,
        [Description("Бат")]
        THB = 764,
        [Description("Паанга")]
        TOP = 776,
        [Description("Долар Тринідаду і Тобаго")]
        TTD = 780,
        [Description("Дирхам ОАЕ")]
        AED = 784,
        [Description("Туніський динар")]
        TND = 788,
        [Description("Угандійський шилінг")]
        UGX = 800,
        [Description("Денар")]
        MKD = 807,
        [Description("Єгипетський фунт")]
        EGP = 818,
        [Description("Фунт стерлінгів")]
        GBP = 826,
        [Description("Танзанійський шилінг")]
        TZS = 834,
        [Description("Долар США")]
        USD = 840,
        [Description("Уругвайське песо")]
        UYU = 858,
        [Description("Узбецький сум")]
        UZS = 860,
        [Description("Тала")]
        WST = 882,
        [Description("Єменський ріал")]
        YER = 886,
        [Description("Новий тайванський долар")]
        TWD = 901,
        [Description("Конвертоване песо")]
        CUC = 931,
        [Description("Зімбабвійський долар")]
        ZWL = 932,
        /// <summary>
        /// BYN and BYR keep separate codes, 933 and 974. The suffixes 2 and 1 in the descriptions
        /// tell them apart.
        /// </summary>
        [Description("Білоруський рубль2")]
        BYN = 933,
        [Description("Туркменський новий манат")]
        TMT = 934,
        [Description("Ганське седі")]
        GHS = 936,
        [Description("Болівар")]
        VEF = 937,
        [Description("Суданський фунт")]
        SDG = 938,
        [Description("Сербський динар")]
        RSD = 941,
        [Description("Мозамбікський метикал")]
        MZN = 943,
        [Description("Азербайджанський манат")]
        AZN = 944,
        [Description("Румунський лей")]
        RON = 946,
        [Description("Турецька ліра")]
        TRY = 949,
        [Description("франк CFA-ВЕАС")]
        XAF = 950,
        [Description("Східнокарибський долар")]
        XCD = 951,
        [Description("Франк CFA-ВСЕАО")]
        XOF = 952,
        [Description("Франк CFP")]
        XPF = 953,
        [Description("Золото")]
        XAU = 959,
        [Description("СПЗ (спеціальні права запозичення)")]
        XDR = 960,
        [Description("Срібло")]
        XAG = 961,
        [Description("Платина")]
        XPT = 962,
        [Description("Паладій")]
        XPD = 964,
        [Description("Замбійська квача")]
        ZMW = 967,
        [Description("Сурінамський долар")]
        SRD = 968,
        [Description("Малагасійський аріарі")]
        MGA = 969,
        [Description("Афгані")]
        AFN = 971,
        [Description("Сомоні")]
        TJS = 972,
        [Description("Кванза")]
        AOA = 973,
        [Description("Білоруський рубль1")]
        BYR = 974,
        [Description("Болгарський лев")]
        BGN = 975,
        [Description("Конголезький франк")]
        CDF = 976,
        [Description("Конвертовна марка")]
        BAM = 977,
        [Description("Євро")]
        EUR = 978,
        [Description("Українська гривня")]
        UAH = 980,
        [Description("Ларі")]
        GEL = 981,
        [Description("Злотий")]
        PLN = 985,
        [Description("Бразильський реал")]
        BRL = 986,
    }

    /// <summary>
    /// How the two taxes of an amount combine; the digit goes out in PSUM.
    /// </summary>
    [ComVisible(true)]
    public enum TaxCombiningMode {
        /// <summary>
        /// Default (0) is the only named mode. Casting any other digit produces an unnamed value
        /// that ToString prints as a number.
        /// </summary>
        Default = 0,
    }

    [ComVisible(true)]
    [Flags]
    public enum FiscalLineOptions {
        /// <summary>
        /// Auto is 0, so HasFlag(Auto) is always true. Check for it with equality.
        /// </summary>
        Auto = 0,
        /// <summary>
        /// Divisible (1) and Indivisible (2) are separate bits, so both can be set together.
        /// HideQuantity (4) combines with either of them.
        /// </summary>
        Divisible = 1,
        Indivisible = 2,
        HideQuantity = 4,
    }

    /// <summary>
    /// Send opens the transfer receipt with PPRE, Receive with PPRE1.
    /// </summary>
    [ComVisible(true)]
    public enum TransferReceiptDirection {
        /// <summary>
        /// Send is 0, the default, so a direction left unset opens with PPRE.
        /// </summary>
        Send = 0,
        Receive = 1,
    }

    [ComVisible(true)]
    public enum Hardware {
        /// <summary>
        /// M301 and M304 are implicitly 1 and 2, so their numeric values are not the model numbers.
        /// </summary>
        Unknown = 0,
        M301,
        M304,
    }

    /// <summary>
    /// Error = 0, so an uninitialized result counts as failure.
    /// </summary>
    [ComVisible(true)]
    public enum OperationResult {
        Error = 0,
        /// <summary>
        /// Success is explicitly 1. Casting any other nonzero int, for example 2, gives a value
        /// that is neither Error nor Success.
        /// </summary>
        Success = 1,
    }
}
