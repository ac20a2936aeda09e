/*
 * Turns foreign-exchange and service calls into text commands for the cash-register connection
 * `ekkr` and reads rates back from its replies. Money amounts are sent as whole hundredths and
 * rates as whole hundred-millionths, each zero-padded to a fixed width by format specifiers such
 * as D10 or D12. RegisterExchange and AddSummaryItem check which optional arguments an operation
 * type needs or forbids, then hand off to private builders that write one VLOP or RESP command.
 * Some builders append fee parameters from the `сборы` field, so SetExchangeTax must be called
 * before those operations. Currency setup follows a VCPB, VCPC, VCPS…, VCPE sequence, sent either
 * in one call or step by step.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brivato.EKKR;
using Brivato.EKKR.Data;
using Castle.DynamicProxy;
using Brivato.Internal.Gma.QrCodeNet.Encoding;
using NLog;
using Brivato.Internal.Properties;
using Brivato.Internal.Validation;
using Brivato.Internal.XML;

namespace Brivato.Internal {
	internal sealed partial class maria_internal : IDisposable {

		public maria_internal()
		{
			// A single connection with up to ten retries is shared by the POS printer and the КСЕФ
			// target, so every command from this class goes over the same link.
			ekkr = new Connection { RetryLimit = 10 };
			ekkr.ReceiveResponse += ekkr_ReceiveResponse;
			pos_printer = new POSPrinter(ekkr);
			var interceptor = new proxy_interceptor_ксеф(this);
			// Castle DynamicProxy builds a subclass of КСЕФ that forwards to the real instance, so
			// every virtual call on the exposed КСЕФ passes through an interceptor that holds a
			// reference back to this object. The object array is passed to the proxy's base
			// constructor, which takes the connection.
			_ксеф = (КСЕФ)ProxyGenerator.CreateClassProxyWithTarget(typeof(КСЕФ), new КСЕФ(ekkr), interceptor.Options, new object[] { ekkr }, interceptor);
		}
		
		private КСЕФ _ксеф;

		private enum mdmd_protocol_version {
			Unknown,
			V1,
			V2,
			Unsupported
		}

		private сборы сборы;

		/// <summary>
		/// Probes the device with CVLG while connecting. If the rejection contains SOFTCOMMAN, the
		/// device is reported as unsupported. Any other operation error is swallowed so the
		/// connection continues, and exceptions of other types propagate.
		/// </summary>
		private void OnConnecting(string portname)
		{
			try {
				ekkr.Command("CVLG");
			}
			catch (EkkrOperationErrorException ex) {
				if (ex.Response.ContainsMessage("SOFTCOMMAN"))
					throw new EkkrOperationErrorException("ЭККА не поддерживается");
			}
		}

		/// <summary> Целевой объект для команд ККСЕФ/КСЕФ </summary>
		public КСЕФ КСЕФ => _ксеф;

		/// <param name="cc">Валюта для установки курсов</param>
		/// <param name="buyrate">Курс покупки</param>
		/// <param name="sellrate">Курс продажи</param>
		/// <param name="regrate">Регистрационный курс</param>
		/// <remarks>Все курсы рассчитываются относительно национальной валюты</remarks>
		public void SetExchangeRate([CC] CurrencyCode cc, [NonNegative] decimal buyrate, [NonNegative] decimal sellrate, [NonNegative] decimal regrate) {
			// Multiplying by 10^8 and casting to long truncates any digits past the eighth decimal
			// place. For example, 27.5 becomes 2750000000 and is sent as 002750000000 under D12.
			var buy = (long) (buyrate  * 100000000);
			var sell = (long) (sellrate * 100000000);
			var reg = (long) (regrate  * 100000000);
			ekkr.FailSafeCommand("CVLP1{0:D3}{1:D12}{2:D12}{3:D12}", (int)cc, buy, sell, reg);
		}

		/// <summary> Уcтановить курс между валютами типа cc1/cc2 (т.е. сколько cc2 = 1 cc1) </summary>
		public void SetExchangeRate([CC] CurrencyCode cc1, CurrencyCode cc2, [NonNegative] decimal rate)
		{
			// The rate is scaled and truncated the same way as in the three-rate overload, then
			// sent with both three-digit currency codes.
			var scaled_rate = (long) (rate * 100000000);
			ekkr.FailSafeCommand("CVLP2{0:D3}{1:D3}{2:D12}", (int)cc1, (int)cc2, scaled_rate);
		}

		/// <summary> Получить курс обмена для валюты относительно национальной валюты </summary>
		public ForeignExchangeRates GetExchangeRates([CC] CurrencyCode cc)
		{
			// The reply is the first message starting with CVLG. The three rates are fixed
			// 12-digit fields at offsets 8, 20 and 32.
			var m = ekkr.FailSafeCommand("CVLG1{0:D3}", (int)cc).GetMessageStartsWith("CVLG").Text;
			// NumberStyles.None accepts only digits, so a sign or space in a field throws a
			// FormatException. Multiplying by 1e-8 reverses the send scaling: 002750000000 gives
			// 27.5.
			var buy     = 1e-8m * long.Parse(m.Substring( 8, 12), NumberStyles.None);
			var sell    = 1e-8m * long.Parse(m.Substring(20, 12), NumberStyles.None);
			var regular = 1e-8m * long.Parse(m.Substring(32, 12), NumberStyles.None);
			return new ForeignExchangeRates { CurrencyCode = cc, Buy = buy, Sell = sell, Reg = regular };
		}

		/// <summary> Получить курс обмена для валюты относительно другой валюты </summary>
		public decimal GetExchangeRate2([CC] CurrencyCode cc1, [CC] CurrencyCode cc2)
		{
			var response = ekkr.FailSafeCommand("CVLG2{0:D3}{1:D3}", (int)cc1, (int)cc2);
			// The single 12-digit rate field starts at offset 11 of the CVLG message and is
			// unscaled by 10^-8.
			return 1e-8m * long.Parse(response.GetMessageStartsWith("CVLG").Text.Substring(11, 12), NumberStyles.None);
		}

		/// <summary>
		/// Checks which optional arguments an operation type needs or forbids, converts them, then
		/// calls the matching VLOP builder. cc2, fee and exchange_rate are loosely typed objects,
		/// and an empty, missing or zero value counts as not given.
		/// </summary>
		public void RegisterExchange(OperationType operationType, [Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC(AllowNull = true, Allow0 = true)] object cc2, [PositiveOrNull] object fee, [PositiveOrNull] object exchange_rate, string client_id)
		{
			switch (operationType) {
				case OperationType.Buy:
				case OperationType.Sale:
					// Buy and Sale take no second currency, rate or fee. For example, passing
					// exchange_rate 27.5 for a Buy makes undefined return true, and ensure throws.
					ensure(undefined(cc2), undefined(exchange_rate), undefined(fee));
					registerExchange13(operationType, sum1, cc1, sum2, client_id);
					return;

				case OperationType.BuyReversal:
				case OperationType.SaleReversal:
					// Reversals of buy and sale must carry the original rate, because the builder
					// writes it into the command.
					ensure(undefined(cc2), defined(exchange_rate), undefined(fee));
					var xr2 = BLToolkit.Common.Convert.ToDecimal(exchange_rate);
					registerExchange24(operationType, sum1, cc1, sum2, xr2, client_id);
					return;

				case OperationType.ExchangeUnusedNationalCurrency:
				case OperationType.ExchangeUnusedNationalCurrencyReversal:
					ensure(undefined(cc2), defined(exchange_rate), undefined(fee));
					var xr5 = BLToolkit.Common.Convert.ToDecimal(exchange_rate);
					registerExchange57(operationType, sum1, cc1, sum2, client_id, xr5);
					return;

				case OperationType.Conversion:
					// A null check result tells ensure to skip that argument, so conversion
					// accepts a fee or none. A missing fee is then sent as zero.
					ensure(defined(cc2), undefined(exchange_rate), null as bool?);
					var fee6 = BLToolkit.Common.Convert.ToNullableDecimal(fee) ?? 0.0m;
					registerExchange6(sum1, cc1, sum2, convert.ToCurrencyCode(cc2), fee6, client_id);
					return;

				case OperationType.ConversionReversal:
					// A conversion reversal needs both the second currency and the rate. The fee
					// stays optional.
					ensure(defined(cc2), defined(exchange_rate), null as bool?);
					var fee8 = BLToolkit.Common.Convert.ToNullableDecimal(fee) ?? 0.0m;
					var xr8 = BLToolkit.Common.Convert.ToDecimal(exchange_rate);
					registerExchange8(sum1, cc1, sum2, convert.ToCurrencyCode(cc2), fee8, xr8, client_id);
					return;

				default:
					throw new ArgumentException("Неизвестный тип операции");
			}
		}

		/// <summary>
		/// Tri-state result for a value that must be absent: null means absent (accepted), and true
		/// means present (ensure throws "not allowed").
		/// </summary>
		private static bool? undefined(object value) { return value.is_empty_or_missing_or_zero() ? null : (bool?)true; }

		/// <summary>
		/// Tri-state result for a value that must be present: false means absent (ensure throws
		/// "required"), and null means present (accepted).
		/// </summary>
		private static bool? defined(object value) { return value.is_empty_or_missing_or_zero() ? false : (bool?)null; }

		/// <summary>
		/// Throws on the first non-null argument, checked in the order currency, rate, fee. A null
		/// argument means no constraint. The constant t is there because case labels must be
		/// constants.
		/// </summary>
		private static void ensure(bool? cc2, bool? xr, bool? fee)
		{
			const bool t = true;
			if (cc2 != null) switch (cc2.Value) {
				case false: throw new ArgumentException("Операция требует указания двух валют");
				case t:     throw new ArgumentException("Операция не может быть использована с двумя валютами");
			}
			if (xr != null) switch (xr.Value) {
				case false: throw new ArgumentException("Для данной операции требуется явное указание курса");
				case t:     throw new ArgumentException("Для данной операции не допускается явное указание курса");
			}
			if (fee != null) switch (fee.Value) {
				case false: throw new ArgumentException("Для данной операции требуется явное указание суммы комиссии");
				case t:     throw new ArgumentException("Для данной операции не допускается указание суммы комиссии");
			}
		}

		private void registerExchange13(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, string client_id)
		{
			int opcode = (int)operationType;
			int CC   = (int)cc1;
			// Sums are sent in hundredths and truncated: 100.255 becomes 10025, written as
			// 0000010025.
			var s1 =   (long)(sum1 * 100);
			var s2 =   (long)(sum2 * 100);

			// The fee parameters come from the `сборы` field, which SetExchangeTax or
			// ДополнительныеСборы assigns. This builder and registerExchange24 therefore rely on
			// one of those having been called.
			string s3    = сборы.ToEkkrParameters();
			LLLV gk_id = (LLLV)client_id;
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D10}{3:D10}{4}{7}", opcode, CC, s1, s2, s3, null, null, gk_id);
		}

		private void registerExchange24(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, decimal exchange_rate, string client_id)
		{
			int opcode = (int)operationType;
			int CC   = (int)cc1;
			var s1 =   (long)(sum1 * 100);
			var s2 =   (long)(sum2 * 100);
			string s3 = сборы.ToEkkrParameters();
			// The original rate is scaled by 10^8 and written as a 12-digit field after the fee
			// parameters.
			long r1 =   (long)(exchange_rate * 100000000);
			LLLV gk_id = (LLLV)client_id;
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D10}{3:D10}{4}{7:D12}{8}", opcode, CC, s1, s2, s3, null, null, r1, gk_id);
		}

		private void registerExchange57(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, string client_id, decimal exchange_rate)
		{
			int opcode = (int)operationType;
			int CC   = (int)cc1;
			var s1 =   (long)(sum1 * 100);
			var s2 =   (long)(sum2 * 100);
			var r1  =  (long)(exchange_rate * 100000000);
			LLLV gk_id = (LLLV)client_id;
			// Unlike the buy/sale builders, this one sends no fee parameters. The rate follows the
			// two sums directly.
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D10}{3:D10}{4:D12}{5}", opcode, CC, s1, s2, r1, gk_id);
		}

		private void registerExchange6(decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, string client_id)
		{
			// The opcode is fixed here rather than passed in, so this builder always registers a
			// forward conversion.
			const int opcode = (int)OperationType.Conversion;
			int CC1 = (int) cc1,
			    CC2 = (int) cc2;
			long s1  = (long) (sum1 * 100),
			     s2  = (long) (sum2 * 100),
			     s3  = (long) (fee  * 100);
			LLLV gk_id = (LLLV)client_id;
			// Both currency codes come before the sums. The fee is a third 10-digit hundredths
			// field, zero when the caller gave none.
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D3}{3:D10}{4:D10}{5:D10}{6}", opcode, CC1, CC2, s1, s2, s3, gk_id);
		}

		private void registerExchange8(decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, decimal xr, string client_id)
		{
			const int opcode = (int)OperationType.ConversionReversal;
			int CC1 = (int)cc1,
			    CC2 = (int)cc2;
			long s1  = (long) (sum1 * 100),
			     s2  = (long) (sum2 * 100),
			     s3  = (long) (fee  * 100),
			     r1  = (long) (xr   * 100000000);
			LLLV gk_id = (LLLV)client_id;
			// Same layout as conversion, with the original rate added as a 12-digit field before
			// the client identifier.
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D3}{3:D10}{4:D10}{5:D10}{6:D12}{7}", opcode, CC1, CC2, s1, s2, s3, r1, gk_id);
		}

		/// <summary> Начать операцию обмена в дополнительных операциях </summary>
		/// <remarks> Для отмены результатов операции нужно выполнить CANC </remarks>
		public void OpenSummary()
		{
			// Opens the summary operation that CloseSummary ends with RESE.
			ekkr.Command("RESB");
		}

		/// <summary> Закончить операцию обмена в дополнительных операциях </summary>
		public void CloseSummary()
		{
			ekkr.Command("RESE");
		}

		public void AddSummaryItem(OperationType operationType, [Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC(AllowNull=true, Allow0=true)] object cc2, [Positive] decimal exchange_rate, [NotNull] object exchange_rate_date, int num_documents, [PositiveOrNull] object fee, [NonNegative] object vat1, [NonNegative] object vat2, [NonNegative] object vat3)
		{
			// The date is converted before the operation type is checked, so a date that cannot be
			// converted fails even for an unknown type.
			var d = convert.ToDateTime(exchange_rate_date);
			switch (operationType) {
				case OperationType.Buy:
				case OperationType.BuyReversal:
				case OperationType.Sale:
				case OperationType.SaleReversal:
					// The rate check is skipped because exchange_rate is a required decimal here.
					// Fee and second currency are forbidden for buy and sale items.
					ensure(undefined(cc2), null as bool?, undefined(fee));
					// An empty, missing or zero VAT value is sent as 0.
					var vat1_ = vat1.is_empty_or_missing_or_zero() ? 0.0m : Convert.ToDecimal(vat1);
					var vat2_ = vat2.is_empty_or_missing_or_zero() ? 0.0m : Convert.ToDecimal(vat2);
					var vat3_ = vat3.is_empty_or_missing_or_zero() ? 0.0m : Convert.ToDecimal(vat3);
					addSummaryItem1234(operationType, sum1, cc1, sum2, exchange_rate, d, num_documents, vat1_, vat2_, vat3_);
					return;

				case OperationType.ExchangeUnusedNationalCurrency:
				case OperationType.ExchangeUnusedNationalCurrencyReversal:
					ensure(undefined(cc2), null as bool?, undefined(fee));
					addSummaryItem5(operationType, sum1, cc1, sum2, exchange_rate, d, num_documents);
					return;

				case OperationType.Conversion:
				case OperationType.ConversionReversal:
					// Conversion items need a second currency. Their fee is optional and the VAT
					// arguments are ignored.
					ensure(defined(cc2), null as bool?, null as bool?);
					if (fee.is_empty_or_missing_or_zero())
						addSummaryItem6(operationType, sum1, cc1, sum2, convert.ToCurrencyCode(cc2), exchange_rate, d, num_documents, 0m);
					else
						addSummaryItem6(operationType, sum1, cc1, sum2, convert.ToCurrencyCode(cc2), exchange_rate, d, num_documents, Convert.ToDecimal(fee));
					return;

				default:
					throw new ArgumentException("Недопустимый/неизвестный тип операции");
			}
		}

		public void ConfigureTax([Range(1, 3)] int index, [NotNull] string name, [NonNegative] decimal value)
		{
			// The percentage is sent in hundredths as four digits: 2.5 becomes 250, sent as 0250.
			// The cast truncates extra decimals.
			var tax_value_in_ekka_format = (int) (value * 100);
			// Names longer than 19 characters are cut to their first 19, and shorter names are
			// sent unchanged.
			var tax_name_to_device = name.Length > 19 ? name.Substring(0, 19) : name;
			ekkr.Command("PADF{0:D1}{1:D4}{2}", index, tax_value_in_ekka_format, tax_name_to_device);
		}

		public void addSummaryItem1234(OperationType operationType, decimal fsum, CurrencyCode cc1, decimal nsum, decimal exchange_rate, DateTime exchange_rate_date, int num_documents, decimal vat1, decimal vat2, decimal vat3)
		{
			int opcode = (int)operationType,
			    CC   =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = exchange_rate_date;
			int n =   num_documents;
			var f =   (long)(fsum * 100);
			var d =   (long)(nsum * 100);
			var v1 =  (long)(vat1 * 100);
			var v2 =  (long)(vat2 * 100);
			var v3 =  (long)(vat3 * 100);
			// The date is written as year through minute in 12 digits, so seconds are dropped.
			// Rate, date, document count and five hundredths amounts follow the opcode and
			// currency.
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D10}{6:D10}{7:D10}{8:D10}{9:D10}", opcode, CC, exa, exd, n, f, d, v1, v2, v3);
		}

		public void addSummaryItem5(OperationType operationType, decimal fsum, CurrencyCode cc1, decimal nsum, decimal exchange_rate, DateTime exchange_rate_date, int num_documents)
		{
			int opcode = (int)operationType,
			    CC   =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = exchange_rate_date;
			int n =   num_documents;
			var f =   (long)(fsum * 100);
			var d =   (long)(nsum * 100);
			// Same layout as the buy/sale summary item without the three VAT fields.
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D10}{6:D10}", opcode, CC, exa, exd, n, f, d);
		}

		public void addSummaryItem6(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal exchange_rate, DateTime d, int num_documents, decimal fee)
		{
			int opcode = (int)operationType,
			    CC1  =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = d;
			int n =   num_documents;
			int CC2= (int)cc2;
			var s1 =  (long)(sum1 * 100);
			var s2 =  (long)(sum2 * 100);
			var s3 =  (long)(fee  * 100);
			// The second currency code sits between the document count and the sums, and the fee
			// is the last 10-digit field.
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D3}{6:D10}{7:D10}{8:D10}", opcode, CC1, exa, exd, n, CC2, s1, s2, s3);
		}

		public void OpenServiceOperation(ServiceOperationType opcode)
		{
			// Opens a service operation of the given type. CloseServiceOperation ends it with
			// SVOE.
			ekkr.Command("SVOB{0:D1}", (int)opcode);
		}

		public void CloseServiceOperation()
		{
			ekkr.Command("SVOE");
		}

		/// <summary> Добавить к операции движения наличной суммы </summary>
		public void AddServiceOperationItem([Positive] decimal sum, [CC(AllowNull=true, Allow0=true)] object cc)
		{
			var S = (long) (sum * 100);
			// When no currency is given, code 0 is sent as 000. Otherwise the value is converted
			// to an int.
			var C = cc.is_empty_or_missing_or_zero() ? 0 : Convert.ToInt32(cc);
			ekkr.Command("SVOP{0:D3}{1:D10}", C, S);
		}

		#region Interface IBrivatoMVCash

		public void StartConfigureCurrencies()
		{
			ekkr.Command("VCPB");
		}

		/// <summary> Составить список валют в УРРО </summary>
		/// <param name="CCs">Список кодов валют</param>
		/// <remarks> Для получения доступных валют используйте GetCurrencies() </remarks>
		public void SetCurrencies(CurrencyCode[] CCs)
		{
			// Wraps each code in a Currency and reuses the Currency[] overload.
			var currencies = Array.ConvertAll<CurrencyCode, Currency>(CCs,
				new Converter<CurrencyCode, Currency>(c => new Currency(c)));
			SetCurrencies(currencies);
		}

		/// <summary> Составить список валют в УРРО </summary>
		/// <param name="currencies">Список кодов валют</param>
		/// <remarks> Для получения доступных валют используйте GetCurrencies() </remarks>
		public void SetCurrencies(object[] currencies)
		{
			// Converts each loosely typed entry to a CurrencyCode, then passes through the
			// CurrencyCode[] overload to the Currency[] one.
			var CCs = Array.ConvertAll<object, CurrencyCode>(currencies,
				new Converter<object, CurrencyCode>(convert.ToCurrencyCode));
			SetCurrencies(CCs);
		}

		/// <summary> Составить список валют в УРРО </summary>
		/// <param name="currencies">Список валют</param>
		/// <remarks> Для получения доступных валют используйте GetCurrencies() </remarks>
		public void SetCurrencies(Currency[] currencies)
		{
			// The device holds at most 33 currencies, so a longer list is rejected before any
			// command is sent.
			if (currencies.Length > 33)
				throw new OverflowException("Слишком много валют");
			// Begins the currency session and clears the table. Each currency is then written to
			// slot i+1 (1 to 33), and VCPE commits the whole list.
			ekkr.Command("VCPB");
			ekkr.Command("VCPC");
			for (int i = 0; i < currencies.Length; i++) {
				var curr = currencies[i];
				var index = i+1;
				ekkr.Command("VCPS{0:D2}{1:D3}{2}{3}", index, curr.Code, curr.LiteralCode, curr.Name);
			}
			ekkr.Command("VCPE");
		}

		/// <summary> Добавить валюту в УРРО или изменить значение </summary>
		/// <param name="index">Позиция в списке</param>
		/// <param name="cc">Код валюты</param>
		/// <param name="literal_currency_code">Буквенное обозначение. Можно указать null, если указан код из перечня</param>
		/// <param name="name">Название валюты. Можно указать null, если указан код из перечня</param>
		public void AddCurrency([Range(1, 33)]int index, [CC]CurrencyCode cc, [String(3, 3, CanBeNull = true)]string literal_currency_code, [String(32, CanBeNull=true)]string name)
		{
			// Doing it step by step (StartConfigureCurrencies, ClearAllCurrencies, AddCurrency per
			// slot, CommitCurrencies) sends the same command sequence as SetCurrencies.
			string literal_currency_code_1, name_1;
			// If either the literal code or the name is null, both come from the enum: the member
			// name and its Description attribute. A value given for the other one is then ignored.
			if (literal_currency_code == null || name == null) {
				var cc_name = Enum.GetName(typeof(CurrencyCode), cc);
				// A numeric code with no matching CurrencyCode member has no name to fall back on.
				if (cc_name == null)
					throw new InvalidOperationException("Невозможно запрограммировать валюту '{0}', требуется явное указание названия".FormatWith(cc));
				var about = typeof(CurrencyCode).GetField(cc_name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
				            .GetAttribute<System.ComponentModel.DescriptionAttribute>();
				if (about == null)
					throw new InvalidOperationException("Невозможно запрограммировать валюту '{0}', требуется явное указание названия".FormatWith(cc));
				literal_currency_code_1 = cc_name;
				name_1 = about.Description;
			}
			else {
				literal_currency_code_1 = literal_currency_code;
				name_1 = name;
			}
			ekkr.Command("VCPS{0:D2}{1:D3}{2}{3}", index, (int)cc, literal_currency_code_1, name_1);
		}

		public void ClearAllCurrencies()
		{
			ekkr.Command("VCPC");
		}

		public void CommitCurrencies()
		{
			ekkr.Command("VCPE");
		}

		public Currency[] GetCurrencies()
		{
			return Currency.LoadFrom(ekkr);
		}

		/// <param name="text">Текст</param>
		/// <param name="options">Параметры печати</param>
		/// <remarks> В предыдущих версиях программного обеспечения (и оборудования) для выполнения оперативной выдачи Z-отчета должен быть
		/// открыт чек на продажу и пробиты в нем сумма с использованием ПЛУ типа «Сумма в чеке». В текущих версиях программного обеспечения
		/// (а также в ПРРО FP-550, FP-700KL) команды TEXT, PCOD и PPIC можно использовать при открытом чеке на продажу или возврат продажи.
		/// Можно печатать до 3500 символов/50 строк. </remarks>
		public void FreeTextLine([NotNull] string text, FreeTextLineOptions options)
		{
			// Only the placement bits are examined. Before, neither or both give part 0, and only
			// "after" gives part 1.
			var x = options & (FreeTextLineOptions.PlaceBeforeFiscalLines | FreeTextLineOptions.PlaceAfterFiscalLines);
			int Part = x == FreeTextLineOptions.PlaceBeforeFiscalLines ? 0 :
			           x == FreeTextLineOptions.PlaceAfterFiscalLines ? 1 : 0;
			// The font digit is the raw numeric value of the DoubleWidthHeight bit after masking,
			// and the middle digit is always 0. For example, placement after with no font flag
			// gives TEXT100 followed by the text.
			int Font = (int) (options & FreeTextLineOptions.DoubleWidthHeight);
			ekkr.Command("TEXT" + Part + 0 + Font + text);
		}

		public void PrintBarcode(string barcode, BarcodeOptions options)
		{
			const BarcodeOptions
				BeforeFiscalPart  = BarcodeOptions.PlaceBeforeFiscalPart,
				AfterFiscalPart   = BarcodeOptions.PlaceAfterFiscalPart,
				WithText          = BarcodeOptions.WithText,
				ForceEAN13        = BarcodeOptions.ForceEAN13,
				ForceCode128      = BarcodeOptions.ForceCode128;
			var a = options & (BeforeFiscalPart | AfterFiscalPart);
			int Part = a == BeforeFiscalPart ? 0 :
				       a == AfterFiscalPart  ? 1 : 0;
			// The flag is inverted: WithText sends 0, and its absence sends 1.
			int Txt  = options.HasFlag(WithText) ? 0 : 1;
			
			// If both or neither of the Force flags are set, the default branch chooses: exactly
			// 13 digits goes to EAN-13, and anything else to Code 128.
			switch (options & (ForceEAN13 | ForceCode128)) {
				case ForceEAN13: ekkr.Command("PCOD{0:D1}{1:D1}E{2}", Part, Txt, barcode); break;
				case ForceCode128:
					string code128b = encode128b(barcode);
					ekkr.Command("PCOD{0:D1}{1:D1}0{2}", Part, Txt, code128b);
					break;
				default:
					if (barcode.Length == 13 && barcode.All(char.IsDigit))
						goto case ForceEAN13;
					else
						goto case ForceCode128;
			}
		}

		/// <summary>
		/// Builds Code 128 subset B symbol values: Start B (104) followed by each printable ASCII
		/// character minus 32, so 'A' (65) becomes 33. Because Select is lazy, any character
		/// outside space to tilde throws NotSupportedException when ToArray runs.
		/// </summary>
		private static string encode128b(string barcode)
		{
			var codes = barcode.Select(c => {
				if (c >= ' ' && c <= '~')
					return (byte) (c - 32);
				else
					throw new NotSupportedException();
				});
			var seq = Enumerable.Repeat((byte) 104, 1);
			return Encoding.ASCII.GetString(seq.Concat(codes).ToArray());
		}

		#endregion // Interface IBrivatoMVCash

		public void SetExchangeTax(object[] indexes)
		{
			// Replaces the fee set used by later buy/sale and reversal commands.
			this.сборы = new сборы(indexes);
		}

		#region Undocumented methods
		/// <summary>
		/// These wrappers call the VLOP builders directly and skip the argument checks in
		/// RegisterExchange.
		/// </summary>
		public void Покупка([Positive] decimal sum1, [CC] CurrencyCode cc, [Positive] decimal sum2, string client_id)
		{
			registerExchange13(OperationType.Buy, sum1, cc, sum2, client_id);
		}

		public void Продажа([Positive] decimal sum1, [CC] CurrencyCode cc, [Positive] decimal sum2, string client_id)
		{
			registerExchange13(OperationType.Sale, sum1, cc, sum2, client_id);
		}

		public void Конвертация([Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC] CurrencyCode cc2, [NonNegative] decimal fee, string client_id)
		{
			registerExchange6(sum1, cc1, sum2, cc2, fee, client_id);
		}

		public void СторноКонвертации([Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC] CurrencyCode cc2, [Positive] decimal exchange_rate, [NonNegative] decimal fee, string client_id)
		{
			registerExchange8(sum1, cc1, sum2, cc2, fee, exchange_rate, client_id);
		}

		public void СторноПокупки([Positive] decimal sum1, [CC] CurrencyCode cc, [Positive] decimal sum2, decimal exchange_rate, string client_id)
		{
			registerExchange24(OperationType.BuyReversal, sum1, cc, sum2, exchange_rate, client_id);
		}

		public void СторноПродажи([Positive] decimal sum1, [CC] CurrencyCode cc, [Positive] decimal sum2, decimal exchange_rate, string client_id)
		{
			registerExchange24(OperationType.SaleReversal, sum1, cc, sum2, exchange_rate, client_id);
		}

		/// <summary>
		/// Equivalent to SetExchangeTax.
		/// </summary>
		public void ДополнительныеСборы(object[] сборы)
		{
			SetExchangeTax(сборы);
		}
		#endregion

	}
}
