/*
 * Declares the internal contract for currency setup, exchange rates, exchange operations,
 * summaries, service operations, tax settings and printed text or barcodes. Every member returns
 * an OperationResult except GetExchangeRate2, GetExchangeRates and GetCurrencies, which return the
 * requested rates or currencies directly. ExceptionHandlingMode offers Throw and Return as two
 * choices.
 */
namespace Brivato.Internal {
    internal interface IFX {
        OperationResult AddServiceOperationItem(decimal sum, object currency_code);
        OperationResult ClearAllCurrencies();
        OperationResult OpenServiceOperation(ServiceOperationType sot);
        OperationResult CloseServiceOperation();
        OperationResult CloseSummary();
        OperationResult CommitCurrencies();
        decimal GetExchangeRate2(CurrencyCode currency_code1, CurrencyCode currency_code2);
        ForeignExchangeRates GetExchangeRates(CurrencyCode currency_code);
        OperationResult OpenSummary();
        OperationResult StartConfigureCurrencies();
        Currency[] GetCurrencies();
        /// <summary>
        /// Several arguments here are typed object rather than a currency code or decimal, so any
        /// value, including null, passes the compiler.
        /// </summary>
        OperationResult RegisterExchange(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, object cc2, object fee, object exchange_rate, string client_id);
        OperationResult AddCurrency(int index, CurrencyCode currency_code, string literal_currency_code, string name);
        /// <summary>
        /// Sets buy, sell and reg rates for one currency; the three-argument overload below instead
        /// sets one rate between two currencies, matching the two-currency form of
        /// GetExchangeRate2.
        /// </summary>
        OperationResult SetExchangeRate(CurrencyCode cc, decimal buyrate, decimal sellrate, decimal regrate);
        OperationResult SetExchangeRate(CurrencyCode cc1, CurrencyCode cc2, decimal rate);
        OperationResult SetCurrencies(Currency[] currencies);
        OperationResult SetCurrencies(CurrencyCode[] CCs);
        OperationResult FreeTextLine(string text, FreeTextLineOptions options);
        OperationResult PrintBarcode(string barcode, BarcodeOptions options);
        OperationResult AbortCheck();
        OperationResult Покупка(decimal sum1, CurrencyCode cc, decimal sum2, string client_id);
        OperationResult Продажа(decimal sum1, CurrencyCode cc, decimal sum2, string client_id);
        OperationResult Конвертация(decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, string client_id);
        OperationResult СторноПокупки(decimal sum1, CurrencyCode cc, decimal sum2, decimal xr, string client_id);
        OperationResult СторноПродажи(decimal sum1, CurrencyCode cc, decimal sum2, decimal xr, string client_id);
        OperationResult AddSummaryItem(OperationType operationType, decimal sum1, CurrencyCode currency_code1, decimal sum2, object currency_code2,
                                       decimal exchange_rate, object exchange_rate_date, int num_documents, object fee, object vat1, object vat2, object vat3);
        /// <summary>
        /// This is the third SetCurrencies overload: it takes object[], while the other two take
        /// Currency[] and CurrencyCode[].
        /// </summary>
        OperationResult SetCurrencies(object[] currencies);
        OperationResult SetExchangeTax(object[] indexes);
        OperationResult ДополнительныеСборы(object[] сборы);
        OperationResult ConfigureTax(int index, string name, decimal value);
        OperationResult СторноКонвертации(decimal сумма1, CurrencyCode код_валюты1, decimal сумма2, CurrencyCode код_валюты2, decimal курс, decimal комиссия, string клиент);
    }

    /// <summary>
    /// Throw is 0, so an unassigned field of this type means Throw.
    /// </summary>
    internal enum ExceptionHandlingMode {
        Throw = 0,
        Return = 1,
    }
}
