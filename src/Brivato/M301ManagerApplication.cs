/*
 * Exposes a COM-registered automation object in which nearly every method and property forwards to
 * one of two inherited objects, proxy1 or proxy2, and returns their result unchanged or cast to
 * int. The public members form the current contract; the legacy Obsolete.M301Manager and
 * Obsolete.M301ManagerPlus interfaces are implemented explicitly and mapped onto the same proxy
 * calls, with the arguments they lack filled in with null or zero. Overloads marked
 * ComVisible(false) give .NET callers typed or decimal signatures, while COM clients see the int-
 * or object-based versions. This class keeps no state of its own beyond what the proxies hold, and
 * a few setters only log a warning instead of forwarding.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;

using Brivato;
using Brivato.Internal;



namespace Brivato {
	/// <summary>
	/// The ProgId and Guid register the class for COM, and AutoDispatch exposes its public members
	/// through late-bound IDispatch calls, which is why many methods take object or int parameters.
	/// DebuggerStepThrough makes the debugger step over these one-line forwarding members.
	/// </summary>
	[DebuggerStepThrough]
	[ProgId("M301Manager.Application")]
	[GuidAttribute("FCAAA3F8-4B13-43AE-A580-94B6A496CE15")] 
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	[ComVisible(true)]
	public class M301ManagerApplication : ApplicationBase, Obsolete.M301Manager.IM301Manager, Obsolete.M301ManagerPlus.IM301Manager {

		#region IExtendedM301Manager Members

		/// <summary>
		/// The transfer-receipt members all forward to proxy2 with their arguments unchanged; any
		/// optional string the caller omits reaches proxy2 as null.
		/// </summary>
		public OperationResult OpenTransferReceipt(TransferReceiptDirection direction, string description) {
			return proxy2.OpenTransferReceipt(direction, description);
		}

		public OperationResult SetTransferSender(string name = null, string id = null, string bank = null, string bankcode = null, string accountNumber = null) {
			return proxy2.SetTransferSender(name, id, bank, bankcode, accountNumber);
		}

		public OperationResult SetTransferReceiver(string name = null, string id = null, string bank = null, string bankcode = null, string accountNumber = null) {
			return proxy2.SetTransferReceiver(name, id, bank, bankcode, accountNumber);
		}

		/// <summary>
		/// Unless the caller supplies them, tax2 reaches proxy2 as 0 and mode as
		/// TaxCombiningMode.Default, so a single-tax call such as SetTransferAmount(1000, 1) sends
		/// (1000, 1, 0, Default).
		/// </summary>
		public OperationResult SetTransferAmount(int amount, int tax1, int tax2 = 0, TaxCombiningMode mode = TaxCombiningMode.Default) {
			return proxy2.SetTransferAmount(amount, tax1, tax2, mode);
		}

		public OperationResult SetTransferFee(int amount, int tax1, int tax2 = 0, TaxCombiningMode mode = TaxCombiningMode.Default) {
			return proxy2.SetTransferFee(amount, tax1, tax2, mode);
		}

		public OperationResult SetTransferPayment(int payment_form_id, string payment_system_name = null, string payment_system_transaction_id = null) {
			return proxy2.SetTransferPayment(payment_form_id, payment_system_name, payment_system_transaction_id);
		}

		public OperationResult CloseTransferReceipt(bool print_form = false) {
			return proxy2.CloseTransferReceipt(print_form);
		}

		#endregion

		#region IM301Manager Members

		/// <summary>
		/// Reads come from proxy1, but the setter only logs a warning and drops the value, so
		/// assigning this property from a client has no effect on the reported value. The next
		/// three properties with setters behave the same way.
		/// </summary>
		public int CheckOnSaleTaxes {
			get { return proxy1.CheckOnSaleTaxes; }
			set { logger.Warn("Игнорируется попытка установить значение CheckOnSaleTaxes={0}", value); }
		}

		public int CheckReturnOnSaleTaxes {
			get { return proxy1.CheckReturnOnSaleTaxes; }
			set { logger.Warn("Игнорируется попытка установить значение CheckReturnOnSaleTaxes={0}", value); }
		}
		/// <summary>
		/// Read-only alias that goes through CheckReturnSumm, so both names always report the same
		/// proxy1 value.
		/// </summary>
		public int CheckReturnSum { get { return CheckReturnSumm; } }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int CheckReturnSumm {
			get { return proxy1.CheckReturnSumm; }
			set { logger.Warn("Игнорируется попытка установить значение CheckReturnSumm={0}", value); }
		}

		/// <summary>
		/// Read-only alias of CheckSumm, returning the same proxy1 value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public int CheckSum { get { return CheckSumm; } }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int CheckSumm {
			get { return proxy1.CheckSumm; }
			set { logger.Warn("Игнорируется попытка установить значение CheckSumm={0}", value); }
		}

		public int LastLineTaxes {
			get { return proxy1.LastLineTaxes; }
		}
		public int ArticleReport() {
			return proxy1.ArticleReport();
		}

		public int CloseCheck() {
			return proxy1.CloseCheck();
		}

		[ComVisible(false)]
		public decimal CloseCheck(decimal cash, decimal безнал1 = 0, decimal безнал2 = 0, decimal безнал3 = 0, string RRN = null) {
			int Cash = convert.toInt32(cash, 10, 2);
			int cashless1 = convert.toInt32(безнал1, 10, 2);
			int cashless2 = convert.toInt32(безнал2, 10, 2);
			int cashless3 = convert.toInt32(безнал3, 10, 2);
			// The second slot takes безнал2 and the third безнал1, matching the parameter order of
			// the public CloseCheckEx; passing cashless1 second would swap those two amounts.
			var sum = proxy1.CloseCheckEx(Cash, cashless2, cashless1, cashless3, RRN);
			return sum * 0.01m;
		}

		/// <summary>
		/// Int counterpart of the decimal CloseCheck, forwarding the amounts and RRN to proxy1 in
		/// the same order it receives them.
		/// </summary>
		public int CloseCheckEx(int Cash = 0, int безнал2 = 0, int безнал1 = 0, int безнал3 = 0, string RRN = null) {
			return proxy1.CloseCheckEx(Cash, безнал2, безнал1, безнал3, RRN);
		}

		public OperationResult SetCheckTotals(long сумма_реализации, long сумма_возврата = 0) {
			return proxy2.SetCheckTotals(сумма_реализации, сумма_возврата);
		}

		/// <summary>
		/// Second name for SetCheckTotals that makes the identical proxy2 call, so the two can be
		/// used interchangeably.
		/// </summary>
		public OperationResult SetReceiptTotals(long сумма_реализации, long сумма_возврата = 0) {
			return proxy2.SetCheckTotals(сумма_реализации, сумма_возврата);
		}


		public int CloseGoodsGroup(string DiscountTotalsName, string UpcountTotalsName) {
			return proxy1.CloseGoodsGroup(DiscountTotalsName, UpcountTotalsName);
		}

		public int DiscountReport() {
			return proxy1.DiscountReport();
		}

		[ComVisible(true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public int FiscalLine(string название, int количество, int цена, int делимость = 0, int налог1 = 0, int налог2 = 0, object код_артикула = null) {
			var article_code = Internal.BLToolkit.Common.ConvertTo<int?>.From(код_артикула);
			return proxy1.FiscalLine(название, количество, цена, делимость, налог1, налог2, article_code);
		}

		[ComVisible(false)]
		public int FiscalLine(string название, int количество, int цена, int делимость, int налог1, int налог2, int код_артикула) {
			return proxy1.FiscalLine(название, количество, цена, делимость, налог1, налог2, код_артикула);
		}


		[ComVisible(false)]
		public decimal? FiscalLine(string Name1, string Name2, decimal Quantity, decimal Price, decimal? Sum = null, decimal VAT = 20.00M, string discountName = null, int? articleNumber = null, FiscalLineOptions options = FiscalLineOptions.Auto) {
			return proxy1.FiscalLine(Name1, Name2, Quantity, Price, Sum, VAT, discountName, articleNumber, options);
		}
		[ComVisible(false)]
		internal decimal? FiscalLine(string Name, decimal Quantity, decimal Price, decimal? Sum = null, decimal VAT = 20.00M, string discountName = null, int? articleNumber = null, FiscalLineOptions options = FiscalLineOptions.Auto) {
			return proxy1.FiscalLine(null, Name, Quantity, Price, Sum, VAT, discountName, articleNumber, options);
		}

		[ComVisible(true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public int FiscalLineEx(string название, int количество, int цена, int делимость, int налог1, int налог2, object код_артикула = null, int направление_скидки = -1, string название_скидки = null, int сумма_скидки = 0) {
			var article_code = Internal.BLToolkit.Common.ConvertTo<int?>.From(код_артикула);
			return proxy1.FiscalLineEx(название, количество, цена, делимость, налог1, налог2, article_code, направление_скидки, название_скидки, сумма_скидки);
		}

		[ComVisible(false)]
		public int FiscalLineEx(string название, int количество, int цена, int делимость, int налог1, int налог2, int код_артикула,
				int направление_скидки = -1, string название_скидки = null, int сумма_скидки = 0) {
			return proxy1.FiscalLineEx(название, количество, цена, делимость, налог1, налог2, код_артикула,
				направление_скидки, название_скидки, сумма_скидки);
		}

		public string GetArticleInfo(int Article) {
			return proxy1.GetArticleInfo(Article);
		}

		public string GetArticleInfoXML(int Article) {
			return proxy1.GetArticleInfoXML(Article);
		}

		public string GetCashInfo() {
			return proxy1.GetCashInfo();
		}

		public string GetCashInfoXML() {
			return proxy1.GetCashInfoXML();
		}

		public string GetCheckResult() {
			return proxy1.GetCheckResult();
		}

		public string GetCheckResultXML() {
			return proxy1.GetCheckResultXML();
		}

		public string GetFiscalInfo() {
			return proxy1.GetFiscalInfo();
		}

		public string GetFiscalInfoXML() {
			return proxy1.GetFiscalInfoXML();
		}

		public int GetPrinterKeyPosition() {
			return proxy1.GetPrinterKeyPosition();
		}

		public string GetTaxesInfo() {
			return proxy1.GetTaxesInfo();
		}

		public string GetTaxesInfoXML() {
			return proxy1.GetTaxesInfoXML();
		}

		public int LongName(string Name) {
			return proxy1.LongName(Name);
		}

		public int MoveCash(int MoveDirection, int CashSum, string Description = null) {
			return proxy1.MoveCash(MoveDirection, CashSum, Description);
		}
		/// <summary>
		/// Both legacy MoveCash signatures have no description, so they pass null for it to proxy1.
		/// </summary>
		int Obsolete.M301Manager.IM301Manager.MoveCash(int MoveDirection, int CashSum) {
			return proxy1.MoveCash(MoveDirection, CashSum, null);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.MoveCash(int MoveDirection, int CashSum) {
			return proxy1.MoveCash(MoveDirection, CashSum, null);
		}

		public int OpenCheck(string отдел = null) {
			return proxy1.OpenCheck(отдел);
		}

		public int OpenGoodsGroup(string название) {
			return proxy1.OpenGoodsGroup(название);
		}

		public int OpenReturnCheck(string отдел = null) {
			return proxy1.OpenReturnCheck(отдел);
		}

		public int SetArticleMode(int ArticleMode) {
			return proxy1.SetArticleMode(ArticleMode);
		}

		public int SetCurrentCheckDirection(int Direction) {
			return proxy1.SetCurrentCheckDirection(Direction);
		}

		public int SetDeptAlias(string Alias) {
			return proxy1.SetDeptAlias(Alias);
		}

		public int SetDiscountPrintMode(int PrintMode) {
			return proxy1.SetDiscountPrintMode(PrintMode);
		}

		public int SetDiscountUpcountTotalsName(string DiscountTotalsName, string UpcountTotalsName) {
			return proxy1.SetDiscountUpcountTotalsName(DiscountTotalsName, UpcountTotalsName);
		}

		public int SetDoubledTaxCalcMode(int налог1, int налог2) {
			return proxy1.SetDoubledTaxCalcMode(налог1, налог2);
		}

		public int SetLinePrintingOn() {
			return proxy1.SetLinePrintingOn();
		}

		public int SetOnSaleTaxes(int on) {
			return proxy1.SetOnSaleTaxes(on);
		}

		public int SetOnSaleTaxesPrintMode(int on) {
			return proxy1.SetOnSaleTaxes(on);
		}

		public int SetPrintingDoubleWidth(int DoubleWidth) {
			return proxy1.SetPrintingDoubleWidth(DoubleWidth);
		}

		public int SetReturnCheckNumber(int CheckNumber) {
			return proxy1.SetReturnCheckNumber(CheckNumber);
		}

		public int SetReturnCheckNumberStr(string CheckNumbers) {
			return proxy1.SetReturnCheckNumberStr(CheckNumbers);
		}

		public int SetTaxesCalcMode(int SaleTaxesOnTotal) {
			return proxy1.SetTaxesCalcMode(SaleTaxesOnTotal);
		}

		public int Storn() {
			return proxy1.Storn();
		}

		/// <summary>
		/// The payment-terminal flag defaults to false, so OpenCheckEx() with no arguments sends a
		/// null department and false.
		/// </summary>
		public int OpenCheckEx(string department = null, bool use_payment_terminal = false) {
			return proxy1.OpenCheckEx(department, use_payment_terminal);
		}
		
		public int OpenReturnCheckEx(string department = null, bool use_payment_terminal = false) {
			return proxy1.OpenReturnCheckEx(department, use_payment_terminal);
		}

		public string PaymentTerminal {
			get { return proxy1.PaymentTerminal; }
			set { proxy1.PaymentTerminal = value; }
		}

		/// <summary>
		/// The Range attribute declares 0 to 4 as the accepted key positions; the value itself is
		/// forwarded untouched.
		/// </summary>
		public int SetVirtualPrinterKeyPosition([Internal.Validation.Range(0, 4)] int p) {
			return proxy1.SetVirtualPrinterKeyPosition(p);
		}

		public int ArticleMode {
			get { return proxy1.ArticleMode; }
		}

		/// <summary>
		/// The extended payment id arrives as object for COM callers and is converted to int?
		/// before proxy2 receives it.
		/// </summary>
		public int AddPayment(int sum, int paymentType = 0, object extended_payment_id = null) {
			var payment_extended_id = Internal.BLToolkit.Common.ConvertTo<int?>.From(extended_payment_id);
			return proxy2.AddPayment(sum, paymentType, payment_extended_id);
		}

		/// <summary>
		/// The Range attributes declare a sum of 1 to 999999999 and tax indexes 0 to 8; proxy2's
		/// result is cast to int for the caller.
		/// </summary>
		public int AddDiscount([Internal.Validation.Range(1, 999999999)] int сумма, string описание = null, [Internal.Validation.Range(0, 8)] int налог1 = 0, [Internal.Validation.Range(0, 8)] int налог2 = 0) {
			return (int)proxy2.AddDiscount(сумма, описание, налог1, налог2);
		}

		/// <summary>
		/// Read-only constants exposing the numeric values of XPaymentAdjustmentType, so script
		/// clients can pass them as the type argument of AdjustTotals; BonusAccount and Bonuses
		/// both return the Bonus value.
		/// </summary>
		public int Discount { get { return (int)XPaymentAdjustmentType.Discount; } }
		public int BonusAccount { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int Bonuses { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int GiftCertificate { get { return (int)XPaymentAdjustmentType.GiftCertificate; } }
		public int ClubCard { get { return (int)XPaymentAdjustmentType.ClubCard; } }
		public int Advance { get { return (int)XPaymentAdjustmentType.Advance; } }
		public int GoodsSold { get { return (int)XPaymentAdjustmentType.GoodsSold; } }

		/// <summary>
		/// Further aliases in Cyrillic spellings that return the same enum values as the English
		/// ones, for example Скидка and Знижка both equal Discount.
		/// </summary>
		public int Аванс { get { return (int)XPaymentAdjustmentType.Advance; } }
		public int GiftCard { get { return (int)XPaymentAdjustmentType.GiftCertificate; } }
		public int ПодарочныйСертификат { get { return (int)XPaymentAdjustmentType.GiftCertificate; } }
		public int ПодарунковийСертифікат { get { return (int)XPaymentAdjustmentType.GiftCertificate; } }
		public int КлубнаяКарта { get { return (int)XPaymentAdjustmentType.ClubCard; } }
		public int КлубнаКартка { get { return (int)XPaymentAdjustmentType.ClubCard; } }
		public int КлюбнаКартка { get { return (int)XPaymentAdjustmentType.ClubCard; } }
		public int БонусныйСчёт { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int Бонусы { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int Бонуси { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int БонуснийРахунок { get { return (int)XPaymentAdjustmentType.Bonus; } }
		public int Скидка { get { return (int)XPaymentAdjustmentType.Discount; } }
		public int Знижка { get { return (int)XPaymentAdjustmentType.Discount; } }
		public int ПолученоТоваров { get { return (int)XPaymentAdjustmentType.GoodsSold; } }
		public int ОтриманоТоварів { get { return (int)XPaymentAdjustmentType.GoodsSold; } }

		/// <summary>
		/// The advance-check members forward to proxy2 and cast its result to int, so COM clients
		/// receive a plain integer.
		/// </summary>
		public int OpenAdvanceCheck(string отдел = null) {
			return (int)proxy2.OpenAdvanceCheck(отдел);
		}

		public int OpenAdvanceCompletionCheck(string отдел = null) {
			return (int)proxy2.OpenAdvanceCompletionCheck(отдел);
		}

		public int AdvanceLine(string наименование, int цена, decimal количество = 0) {
			return (int)proxy2.AdvanceLine(наименование, цена, количество);
		}

		public int PrintAdvanceTotals(string дополнительная_информация = null) {
			return (int)proxy2.PrintAdvanceTotals(дополнительная_информация);
		}

		public int OpenAdvanceReturnCheck(string отдел = null) {
			return (int)proxy2.OpenAdvanceReturnCheck(отдел);
		}

		public int AdjustTotals(int сумма, int тип_операции, string описание = null, int налог1 = 0, int налог2 = 0) {
			// The operation type is cast straight to XPaymentAdjustmentType, so the caller supplies the numeric value
			// of that enum.
			return (int)proxy2.AdjustTotals(сумма, (XPaymentAdjustmentType)тип_операции, описание, налог1, налог2);
		}

		/// <summary>
		/// Cyrillic-named alias making the identical proxy2.AdjustTotals call, with the same cast
		/// of the payment type to XPaymentAdjustmentType.
		/// </summary>
		public int УчётПлатежа(int сумма, int тип_платежа, string описание = null, int налог1 = 0, int налог2 = 0) {
			return (int)proxy2.AdjustTotals(сумма, (XPaymentAdjustmentType)тип_платежа, описание, налог1, налог2);
		}

		/// <summary>
		/// The Cyrillic-named methods from here on are aliases: each makes exactly the same proxy2
		/// call as one of the advance methods above.
		/// </summary>
		public int ОткрытьЧекВозвратаАванса(string отдел = null) {
			return (int)proxy2.OpenAdvanceReturnCheck(отдел);
		}

		public int ПечатьИтоговойСуммыЗаказа(string дополнительная_информация = null) {
			return (int)proxy2.PrintAdvanceTotals(дополнительная_информация);
		}

		public int ОткрытьЧекЗавершенияЗаказа(string отдел = null) {
			return (int)proxy2.OpenAdvanceCompletionCheck(отдел);
		}

		public int ОткрытьЧекЗавершенияАвансовогоПлатежа(string отдел = null) {
			return (int)proxy2.OpenAdvanceCompletionCheck(отдел);
		}

		public int ОткрытьЧекЗаказа(string отдел = null) {
			return (int)proxy2.OpenAdvanceCheck(отдел);
		}

		public int ОткрытьЧекАвансовогоПлатежа(string отдел = null) {
			return (int)proxy2.OpenAdvanceCheck(отдел);
		}

		public int СтрокаАвансовогоПлатежа(string наименование, int цена, decimal количество = 0) {
			return (int)proxy2.AdvanceLine(наименование, цена, количество);
		}

		/// <summary>
		/// Unlike the ignored setters above, the three password properties forward both reads and
		/// writes to proxy1.
		/// </summary>
		public string ProgrammingModePassword {
			get { return proxy1.ProgrammingModePassword; }
			set { proxy1.ProgrammingModePassword = value; }
		}

		public string RegistrationModePassword {
			get { return proxy1.RegistrationModePassword; }
			set { proxy1.RegistrationModePassword = value; }
		}

		public string ReportModePassword {
			get { return proxy1.ReportModePassword; }
			set { proxy1.ReportModePassword = value; }
		}

		public int AbortCheck() {
			return proxy1.AbortCheck();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[ComVisible(true)]
		public int InitEx(object PortName, string CashierName = null, string EkkaPassword = null, int ShowStatusDialogs = 0, string CallerApplicationName = null, string RemoteHostName = null) {
			// A null port name cannot select an overload, so it is rejected with
			// ArgumentNullException before any proxy call.
			if (PortName == null) throw new ArgumentNullException("Параметр 'PortName' не может быть пустым");
			if (PortName is int) return proxy1.InitEx((int)PortName, CashierName, EkkaPassword, ShowStatusDialogs, CallerApplicationName, RemoteHostName);
			// The string overload takes a bool, so any nonzero ShowStatusDialogs value, such as 2,
			// becomes true.
			if (PortName is string) return proxy1.InitEx((string)PortName, CashierName, EkkaPassword, ShowStatusDialogs != 0, CallerApplicationName, RemoteHostName);
			// Any other type is converted with Convert.ToInt32, so a boxed short 3 or double 3.0
			// opens port 3; a value Convert cannot handle throws from that call.
			return proxy1.InitEx(Convert.ToInt32(PortName), CashierName, EkkaPassword, ShowStatusDialogs, CallerApplicationName, RemoteHostName);
		}

		[ComVisible(false)]
		public int InitEx(int PortNumber, string CashierName = null, string EkkaPassword = null, int ShowStatusDialogs = 0, string CallerApplicationName = null, string RemoteHostName = null) {
			return proxy1.InitEx(PortNumber, CashierName, EkkaPassword, ShowStatusDialogs, CallerApplicationName, RemoteHostName);
		}

		[ComVisible(false)]
		public int InitEx(string PortName, string CashierName = null, string EkkaPassword = null, bool ShowStatusDialogs = false, string CallerApplicationName = null, string RemoteHostName = null) {
			return proxy1.InitEx(PortName, CashierName, EkkaPassword, ShowStatusDialogs, CallerApplicationName, RemoteHostName);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int LockPrinter(int TimeoutInMilliseconds = 0) {
			return proxy1.LockPrinter(TimeoutInMilliseconds);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string LowGetNextPendingPrinterMessage(int TimeoutInMilliseconds) {
			return proxy1.LowGetNextPendingPrinterMessage(TimeoutInMilliseconds);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int LowSendMessageToPrinter(string TextMessage) {
			return proxy1.LowSendMessageToPrinter(TextMessage);
		}

		public int SetShowPrinterStatus(int ShowStatus) {
			return proxy1.SetShowPrinterStatus(ShowStatus);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int UnlockPrinter() {
			return proxy1.UnlockPrinter();
		}

		public string GetPrinterConfig() {
			return proxy1.GetPrinterConfig();
		}

		public string GetPrinterConfigXML(int RefreshFromPrinter = 0) {
			return proxy1.GetPrinterConfigXML(RefreshFromPrinter);
		}

		/// <summary>
		/// Int-flag form for COM; the bool overload below is the .NET-facing variant.
		/// </summary>
		public int FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJournal, int DoubleStrike, string TextMessage) {
			return proxy1.FreeTextLine(PlaceBeforeFiscalPart, PrintOnJournal, DoubleStrike, TextMessage);
		}

		[ComVisible(false)]
		public void FreeTextLine(string text, bool doubleWidth = false, bool doubleHeight = false) {
			proxy1.FreeTextLine(text, doubleWidth, doubleHeight);
		}

		[ComVisible(false)]
		public bool PrintBarcode(string barcode) {
			return Convert.ToBoolean(proxy1.PrintBarcode(barcode, null, null, null));
		}

		[ComVisible(false)]
		public bool PrintBarcode(string barcode, BarcodeFormat format, BarcodePlacement placement = BarcodePlacement.AfterContent, bool print_on_control_stripe = false) {
			// The enums and the bool are boxed to object to reach the single object-based
			// proxy1.PrintBarcode; the int result becomes true when nonzero.
			return Convert.ToBoolean(proxy1.PrintBarcode(barcode, (object)format, (object)placement, (object)print_on_control_stripe));
		}

		[ComVisible(true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public int PrintBarcode(object p1, object p2 = null, object p3 = null, object p4 = null) {
			return proxy1.PrintBarcode(p1, p2, p3, p4);
		}

		public int PrintSlip(string receipt) {
			return proxy1.PrintSlip(receipt);
		}
		public Hardware Hardware {
			get { return proxy1.Hardware; }
		}

		#endregion

		#region IExtendedM301Manager Members


		public int FiscalLines {
			get { return proxy2.FiscalLines; }
		}

		#endregion

		#region IExtendedM301Manager Members


		public OperationResult PrintExtendedPaymentsReport() {
			return proxy2.PrintExtendedPaymentsReport();
		}

		public OperationResult SetExtendedPaymentName(int index, string name) {
			return proxy2.SetExtendedPaymentName(index, name);
		}

		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I8)]
		public long[] GetExtendedPaymentTotals(int index, bool closed = false) {
			return proxy2.GetExtendedPaymentTotals(index, closed);
		}


		/// <summary>
		/// Called with no argument, EnableRounding sends true to proxy2.
		/// </summary>
		public OperationResult EnableRounding(bool enable = true) {
			return proxy2.EnableRounding(enable);
		}

		public OperationResult SetMaxRounding(int value) {
			return proxy2.SetMaxRounding(value);
		}

		public int GetMaxRounding() {
			return proxy2.GetMaxRounding();
		}

		#endregion

		#region IExtendedM301Manager Members


		public OperationResult SetRRN(string rrn) {
			return proxy2.SetRRN(rrn);
		}

		#endregion

		#region IExtendedM301Manager Members


		public OperationResult SetExternalTransactionNumber(string number) {
			return proxy2.SetExternalTransactionNumber(number);
		}

		#endregion

		#region Prev version interfaces

		/// <summary>
		/// The legacy four-amount forms map PayCheck to the second slot and Credit to the third of
		/// proxy1.CloseCheckEx, and pass null for RRN, which they do not have.
		/// </summary>
		int Obsolete.M301Manager.IM301Manager.CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing) {
			return proxy1.CloseCheckEx(Cash, PayCheck, Credit, Packing, null);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing) {
			return proxy1.CloseCheckEx(Cash, PayCheck, Credit, Packing, null);
		}

		/// <summary>
		/// Write-only legacy property whose value is dropped after logging a warning.
		/// </summary>
		IntPtr Obsolete.M301ManagerPlus.IM301Manager.ShowStatusDialogs { set { logger.Warn("M301ManagerPlus.IM301Manager.ShowStatusDialogs: ignored"); } }

		int Obsolete.M301Manager.IM301Manager.CutAndBeep(int CutterOn, int BeepOn) {
			// The legacy signature has two flags, so proxy1.CutAndBeep gets 0 as its third
			// argument.
			return proxy1.CutAndBeep(CutterOn, BeepOn, 0);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJournal, string Barcode) {
			// The legacy int arguments are boxed so the object-based proxy1.PrintBarcode receives
			// them in their original order, barcode text last.
			return proxy1.PrintBarcode((object)BarcodeType, (object)PlaceBelowFiscalPart, (object)PrintOnJournal, Barcode);
		}

		/// <summary>
		/// Both legacy Init signatures forward their five arguments to proxy1.Init unchanged.
		/// </summary>
		int Obsolete.M301ManagerPlus.IM301Manager.Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName) {
			return proxy1.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

		int Obsolete.M301Manager.IM301Manager.Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName) {
			return proxy1.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

		/// <summary>
		/// The legacy InitEx forms call proxy1.Init, so RemoteHostName is accepted but not passed
		/// on.
		/// </summary>
		int Obsolete.M301Manager.IM301Manager.InitEx(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName, string RemoteHostName) {
			return proxy1.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.InitEx(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName, string RemoteHostName) {
			return proxy1.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

		/// <summary>
		/// The legacy FiscalLine and FiscalLineEx forms forward their int article code straight to
		/// proxy1, without the int? conversion the object-based public methods use.
		/// </summary>
		int Obsolete.M301Manager.IM301Manager.FiscalLine(string GoodName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article) {
			return proxy1.FiscalLine(GoodName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article);
		}

		int Obsolete.M301Manager.IM301Manager.FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual,
				int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int Discount) {
			return proxy1.FiscalLineEx(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, Discount);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.FiscalLine(string GoodName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article) {
			return proxy1.FiscalLine(GoodName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article);
		}

		int Obsolete.M301ManagerPlus.IM301Manager.FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual,
				int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int Discount) {
			return proxy1.FiscalLineEx(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, Discount);
		}


		#endregion
	}

}
