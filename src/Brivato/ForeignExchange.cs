/*
 * Exposes a foreign-exchange device to both .NET and COM clients as a thin facade, where every
 * method forwards to fx, either directly or through another overload of this class. fx is the IFX
 * view of the proxy object that ApplicationBase builds. COM cannot see overloads, so each
 * operation has one COM-visible form that takes object parameters for optional values and is
 * hidden from IntelliSense. Typed overloads marked ComVisible(false) serve .NET callers and pass
 * null for the slots they omit. Cyrillic-named members are further aliases onto the same fx calls.
 * A caller can construct without arguments, or pass a port name so the constructor opens the
 * device at once.
 */
using Brivato.Internal;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brivato
{
    [ProgId("Brivato.ForeignExchange")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("8BB414AB-5A58-4C7B-8DC7-846D176B42CF")]
    public class ForeignExchange : ApplicationBase, IFX
    {
        /// <summary>
        /// Typed view of the base class's proxy_obj, assigned once in the parameterless
        /// constructor; the other constructor chains to that one, so fx is set before any method
        /// can run.
        /// </summary>
        readonly IFX fx;

        /// <summary>
        /// The base class is given the IFX interface type, and proxy_obj is then cast to it; the
        /// cast throws InvalidCastException if that object does not implement IFX.
        /// </summary>
        public ForeignExchange() : base(typeof(IFX))
        {
            fx = (IFX)proxy_obj;
        }

        /// <summary>
        /// Chains to the parameterless constructor first so that fx and target exist, then sets
        /// both error flags before Open, so the open attempt already runs with ShowErrorMessages
        /// off and ThrowExceptionsOnError on; cashierName and ekkaPassword are passed through as
        /// given, including null.
        /// </summary>
        public ForeignExchange(string portName, string cashierName = null, string ekkaPassword = null) : this()
        {
            target.ShowErrorMessages = false;
            target.ThrowExceptionsOnError = true;
            target.Open(portName, cashierName, ekkaPassword);
        }
        /// <summary>
        /// COM form: currency_code is an object so that script callers can omit it, and null then
        /// reaches fx unchanged.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult AddServiceOperationItem(decimal sum, object currency_code = null) { return fx.AddServiceOperationItem(sum, currency_code); }
        /// <summary>
        /// Without a currency this passes default(CurrencyCode), the enum's zero value, not null,
        /// so it is not the same call as the COM form with the argument left out.
        /// </summary>
        [ComVisible(false)]
        public OperationResult AddServiceOperationItem(decimal sum) { return fx.AddServiceOperationItem(sum, default(CurrencyCode)); }
        [ComVisible(false)]
        public OperationResult AddServiceOperationItem(decimal sum, CurrencyCode currency_code) { return fx.AddServiceOperationItem(sum, currency_code); }
        public OperationResult ClearAllCurrencies() { return fx.ClearAllCurrencies(); }
        public OperationResult CloseServiceOperation() { return fx.CloseServiceOperation(); }
        public OperationResult CloseSummary() { return fx.CloseSummary(); }
        public OperationResult CommitCurrencies() { return fx.CommitCurrencies(); }
        /// <summary>
        /// COM sees the cross-rate getter under this name because the single-currency COM form
        /// below takes the name GetExchangeRate.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public decimal GetExchangeRate2(CurrencyCode currency_code1, CurrencyCode currency_code2) { return fx.GetExchangeRate2(currency_code1, currency_code2); }
        /// <summary>
        /// .NET callers get the cross rate under GetExchangeRate; both names end in
        /// fx.GetExchangeRate2.
        /// </summary>
        [ComVisible(false)]
        public decimal GetExchangeRate(CurrencyCode currency_code1, CurrencyCode currency_code2) { return fx.GetExchangeRate2(currency_code1, currency_code2); }
        public ForeignExchangeRates GetExchangeRates(CurrencyCode currency_code) { return fx.GetExchangeRates(currency_code); }
        /// <summary>
        /// Under COM, GetExchangeRate with one currency returns the same ForeignExchangeRates
        /// record as GetExchangeRates.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public ForeignExchangeRates GetExchangeRate(CurrencyCode currency_code) { return fx.GetExchangeRates(currency_code); }
        public OperationResult OpenSummary() { return fx.OpenSummary(); }
        public OperationResult StartConfigureCurrencies() { return fx.StartConfigureCurrencies(); }
        /// <summary>
        /// Returns the array to COM as a SAFEARRAY of IDispatch pointers, so late-bound clients
        /// receive Currency objects they can call into.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH)]
        public Currency[] GetCurrencies() { return fx.GetCurrencies(); }
        public OperationResult OpenServiceOperation(ServiceOperationType operationType) { return fx.OpenServiceOperation(operationType); }
        /// <summary>
        /// Single COM entry point for all exchange registrations; the optional object slots and
        /// client_id reach fx as given, with null wherever the caller left one out.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult RegisterExchange(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2, object currency_code2 = null, object fee = null, object exchange_rate = null, string client_id = null)
        { return fx.RegisterExchange(operationType, sum1, currency_code1, sum2, currency_code2, fee, exchange_rate, client_id); }
        /// <summary>
        /// Two-sum form with no second currency, fee or rate; the (string)null cast binds the call
        /// to the client_id overload below.
        /// </summary>
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal fsum, CurrencyCode currency_code, decimal nsum)
        { return RegisterExchange(operationType, fsum, currency_code, nsum, (string)null); }
        /// <summary>
        /// Passes null for currency_code2, fee and exchange_rate, so the client id is the only
        /// value added to the base arguments.
        /// </summary>
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal fsum, CurrencyCode currency_code, decimal nsum, string client_id)
        { return fx.RegisterExchange(operationType, fsum, currency_code, nsum, null, null, null, client_id); }
        /// <summary>
        /// Supplies an explicit rate; the overload it chains to boxes the decimal into the
        /// exchange_rate object slot.
        /// </summary>
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal fsum, CurrencyCode currency_code, decimal nsum, decimal exchange_rate)
        { return RegisterExchange(operationType, fsum, currency_code, nsum, exchange_rate, (string)null); }
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal fsum, CurrencyCode currency_code, decimal nsum, decimal exchange_rate, string client_id)
        { return fx.RegisterExchange(operationType, fsum, currency_code, nsum, null, null, exchange_rate, client_id); }
        /// <summary>
        /// Two-currency form with a fee and no explicit rate, so exchange_rate stays null.
        /// </summary>
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee)
        { return RegisterExchange(operationType, sum1, cc1, sum2, cc2, fee, (string)null); }
        [ComVisible(false)]
        public OperationResult RegisterExchange(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, string client_id)
        { return fx.RegisterExchange(operationType, sum1, cc1, sum2, cc2, fee, null, client_id); }
        /// <summary>
        /// COM form of a summary line: currency_code2, exchange_rate_date, fee and the three VAT
        /// values are objects, so they can be null or, for the optional ones, omitted.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult AddSummaryItem(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2, object currency_code2, decimal exchange_rate,
            object exchange_rate_date, int num_documents, object fee = null, object vat1 = null, object vat2 = null, object vat3 = null)
        { return fx.AddSummaryItem(operationType, sum1, currency_code1, sum2, currency_code2, exchange_rate, exchange_rate_date, num_documents, fee, vat1, vat2, vat3); }
        /// <summary>
        /// Form with a second currency and a fee; all three VAT slots reach fx as null, and the
        /// DateTime is boxed.
        /// </summary>
        [ComVisible(false)]
        public OperationResult AddSummaryItem(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2,
            CurrencyCode currency_code2, decimal exchange_rate, DateTime exchange_rate_date, int num_documents, decimal fee)
        { return fx.AddSummaryItem(operationType, sum1, currency_code1, sum2, currency_code2, exchange_rate, exchange_rate_date, num_documents, fee, null, null, null); }
        /// <summary>
        /// No second currency, fee or VAT: only the rate, its date and the document count are added
        /// to the base sums.
        /// </summary>
        [ComVisible(false)]
        public OperationResult AddSummaryItem(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2,
            decimal exchange_rate, DateTime exchange_rate_date, int num_documents)
        { return fx.AddSummaryItem(operationType, sum1, currency_code1, sum2, null, exchange_rate, exchange_rate_date, num_documents, null, null, null, null); }
        /// <summary>
        /// VAT variant with no second currency or fee; the three VAT amounts fill the slots that
        /// the fee overload leaves null.
        /// </summary>
        [ComVisible(false)]
        public OperationResult AddSummaryItem(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2,
            decimal exchange_rate, DateTime exchange_rate_date, int num_documents, decimal vat1, decimal vat2, decimal vat3)
        { return fx.AddSummaryItem(operationType, sum1, currency_code1, sum2, null, exchange_rate, exchange_rate_date, num_documents, null, vat1, vat2, vat3); }
        /// <summary>
        /// Not overloaded, so COM and .NET share this one signature; the literal code and name
        /// default to null.
        /// </summary>
        public OperationResult AddCurrency(int index, CurrencyCode currency_code, string literal_currency_code = null, string name = null)
        { return fx.AddCurrency(index, currency_code, literal_currency_code, name); }
        /// <summary>
        /// Of the three params overloads only the object[] one is COM-visible, and each one passes
        /// its array to the fx overload of matching type.
        /// </summary>
        [ComVisible(false)]
        public OperationResult SetCurrencies(params Currency[] currencies) { return fx.SetCurrencies(currencies); }
        [ComVisible(false)]
        public OperationResult SetCurrencies(params CurrencyCode[] CCs) { return fx.SetCurrencies(CCs); }
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult SetCurrencies(params object[] список) { return fx.SetCurrencies(список); }
        /// <summary>
        /// COM name for setting one cross rate, because COM exposes the four-argument per-currency
        /// setter as SetExchangeRate.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult SetExchangeRate2(CurrencyCode currency_code1, CurrencyCode currency_code2, decimal rate)
            { return fx.SetExchangeRate(currency_code1, currency_code2, rate); }
        [ComVisible(false)]
        public OperationResult SetExchangeRate(CurrencyCode cc1, CurrencyCode cc2, decimal rate)
            { return fx.SetExchangeRate(cc1, cc2, rate); }
        /// <summary>
        /// Per-currency setter that takes buy, sell and reg rates in that order; COM sees it under
        /// the plain name.
        /// </summary>
        [ComVisible(true)]
        public OperationResult SetExchangeRate(CurrencyCode currency_code, decimal buyrate, decimal sellrate, decimal regrate)
            { return fx.SetExchangeRate(currency_code, buyrate, sellrate, regrate); }
        public OperationResult FreeTextLine(string text, FreeTextLineOptions options = FreeTextLineOptions.None)
            { return fx.FreeTextLine(text, options); }
        public OperationResult PrintBarcode(string barcode, BarcodeOptions options = BarcodeOptions.DEFAULT)
            { return fx.PrintBarcode(barcode, options); }
        public OperationResult AbortCheck()
            { return fx.AbortCheck(); }
        /// <summary>
        /// COM form that takes the indexes already boxed; the int overload below converts its input
        /// to this same object[] shape before it calls fx.
        /// </summary>
        [ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
        public OperationResult SetExchangeTax(params object[] indexes) { return fx.SetExchangeTax(indexes); }
        [ComVisible(false)]
        public OperationResult SetExchangeTax(params int[] indexes)
        {
            // Array.ConvertAll boxes each int, so {1, 3} becomes object[] {1, 3}; an empty array
            // stays empty, and a null array throws ArgumentNullException.
            object[] arg = Array.ConvertAll(indexes, i => (object)i);
            return fx.SetExchangeTax(arg);
        }
        public OperationResult ConfigureTax(int index, string name, decimal value)
            { return fx.ConfigureTax(index, name, value); }

        /// <summary>
        /// Cyrillic aliases forward to the same fx calls as their English counterparts with no
        /// extra checks, and the class attribute keeps them COM-visible.
        /// </summary>
        public ForeignExchangeRates ПолучитьКурс(CurrencyCode код_валюты) { return fx.GetExchangeRates(код_валюты); }
        public decimal ПолучитьКроссКурс(CurrencyCode cc1, CurrencyCode cc2) { return fx.GetExchangeRate2(cc1, cc2); }
        public OperationResult УстановитьКурс(CurrencyCode cc, decimal buyrate, decimal sellrate, decimal regrate) { return fx.SetExchangeRate(cc, buyrate, sellrate, regrate); }
        public OperationResult УстановитьКроссКурс(CurrencyCode cc1, CurrencyCode cc2, decimal rate) { return fx.SetExchangeRate(cc1, cc2, rate); }
        /// <summary>
        /// Goes through the COM-facing RegisterExchange overload, so it accepts the same optional
        /// object slots.
        /// </summary>
        public OperationResult РегистрацияОбмена(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, object cc2 = null, object fee = null, object exchange_rate = null, string client_id = null) { return RegisterExchange(operationType, sum1, cc1, sum2, cc2, fee, exchange_rate, client_id); }
        /// <summary>
        /// These methods call the fx members of the same name directly; the Сторно… forms take an
        /// extra курс argument.
        /// </summary>
        public OperationResult Покупка(decimal сумма1, CurrencyCode код_валюты, decimal сумма2, string клиент = null) { return fx.Покупка(сумма1, код_валюты, сумма2, клиент); }
        public OperationResult СторноПокупки(decimal сумма1, CurrencyCode код_валюты, decimal сумма2, decimal курс, string клиент = null) { return fx.СторноПокупки(сумма1, код_валюты, сумма2, курс, клиент); }
        public OperationResult Продажа(decimal сумма1, CurrencyCode код_валюты, decimal сумма2, string клиент = null) { return fx.Продажа(сумма1, код_валюты, сумма2, клиент); }
        public OperationResult СторноПродажи(decimal сумма1, CurrencyCode код_валюты, decimal сумма2, decimal курс, string клиент = null) { return fx.СторноПродажи(сумма1, код_валюты, сумма2, курс, клиент); }
        public OperationResult Конвертация(decimal сумма1, CurrencyCode код_валюты1, decimal сумма2, CurrencyCode код_валюты2, decimal комиссия, string клиент = null) { return fx.Конвертация(сумма1, код_валюты1, сумма2, код_валюты2, комиссия, клиент); }
        public OperationResult СторноКонвертации(decimal сумма1, CurrencyCode код_валюты1, decimal сумма2, CurrencyCode код_валюты2, decimal курс, decimal комиссия, string клиент = null) { return fx.СторноКонвертации(сумма1, код_валюты1, сумма2, код_валюты2, курс, комиссия, клиент); }
        /// <summary>
        /// Marshals the params array as a SAFEARRAY so that COM callers can pass a variant array.
        /// </summary>
        public OperationResult ДополнительныеСборы([MarshalAs(UnmanagedType.SafeArray)] params object[] сборы) { return fx.ДополнительныеСборы(сборы); }
    }
}
