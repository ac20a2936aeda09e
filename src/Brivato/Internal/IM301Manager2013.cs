/*
 * Declares, as C# members, every register call the application layer makes through the first
 * proxy. Nothing here runs on its own: each member is answered through the interceptor's mapping.
 * The members fall into groups: start-up and connection, receipts and their lines, reports with
 * business day and settlement, text documents and printing, customer displays, information,
 * settings, and low-level message traffic. Many calls answer an int, which the tests compare with
 * 1 after success; newer calls answer OperationResult or a typed state.
 */
using System;

namespace Brivato.Internal
{
	/// <summary>
	/// The calls ApplicationBase and M301ManagerApplication make through proxy1. proxy_interceptor_ole
	/// maps each member onto the maria_internal method of the same name, then get_X/set_X onto GetX/SetX,
	/// then the [ProxyHint] name; [Stub] members answer the default value.
	/// </summary>
	internal interface IM301Manager2013
	{
		/// <summary>
		/// Both are read-only, so under the get_X rule they reach GetLastErrorCode and
		/// GetLastErrorMessage, the names the IMaria301 contracts declare.
		/// </summary>
		string LastErrorCode { get; }
		string LastErrorMessage { get; }
		int ShowErrorMessages { get; set; }
		int ShowStatusDialogs { get; set; }
		bool VerboseErrorMessages { get; set; }
		bool ThrowExceptionsOnError { get; set; }
		IntPtr ParentWindow { get; set; }
		string Version { get; }
		int SerialPortRate { get; set; }
		string PaymentTerminal { get; set; }
		Hardware Hardware { get; }
		int ArticleMode { get; }

		/// <summary>
		/// There are two overload pairs. One takes a port number with an int dialogs flag, the
		/// other a port name with a bool. The Ex forms add RemoteHostName as the last argument.
		/// </summary>
		int Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName);
		int Init(string PortName, string CashierName, string CashierPassword, bool ShowStatusDialogs, string CallerApplicationName);
		int InitEx(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName, string RemoteHostName);
		int InitEx(string PortName, string CashierName, string CashierPassword, bool ShowStatusDialogs, string CallerApplicationName, string RemoteHostName);
		int InitAuto(string username, string password);
		/// <summary>
		/// Unlike the Init calls, Open answers a bool and takes the port as an untyped object.
		/// </summary>
		bool Open(object port, string cashierName, string ekkaPassword);
		int Close();
		int Done();

		int OpenCheck(string DepartmentName);
		int OpenReturnCheck(string DepartmentName);
		int OpenCheckEx(string DepartmentName, bool use_payment_terminal);
		int OpenReturnCheckEx(string DepartmentName, bool use_payment_terminal);
		/// <summary>
		/// The int overload answers the line sum; in the tests, 2 pieces at 1250 give 2500. Article
		/// is nullable here, while both IMaria301 contracts take a plain int. The decimal overload
		/// answers a nullable decimal and carries its extra settings in FiscalLineOptions.
		/// </summary>
		int FiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int? Article);
		decimal? FiscalLine(string Name1, string Name2, decimal Quantity, decimal Price, decimal? Sum, decimal VAT, string discountName, int? articleNumber, FiscalLineOptions options);
		int FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int? Article, int DiscountDirection, string DiscountName, int DiscountValue);
		int LongName(string Name);
		int OpenGoodsGroup(string GroupName);
		int CloseGoodsGroup(string DiscountTotalsName, string UpcountTotalsName);
		int CloseCheck();
		int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing, string RRN);
		int AbortCheck();
		int Storn();
		int SetReturnCheckNumber(int CheckNumber);
		int SetReturnCheckNumberStr(string CheckNumbers);
		int SetCurrentCheckDirection(int Direction);
		int SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index);
		string GetCheckResult();
		string GetCheckResultXML();
		int CheckOnSaleTaxes { get; }
		int CheckReturnOnSaleTaxes { get; }
		/// <summary>
		/// The get_X rule would give GetCheckSumm, so the hints name GetCheckSum and
		/// GetCheckReturnSum, the spellings the IMaria301 contracts use.
		/// </summary>
		int CheckSumm { [ProxyHint("GetCheckSum")] get; }
		int CheckReturnSumm { [ProxyHint("GetCheckReturnSum")] get; }
		int LastLineTaxes { get; }

		int MoveCash(int MoveDirection, int CashSum, string Description);
		int XReport();
		int XReportAsync();
		int ZReport();
		int ZReportAsync();
		int PeriodicalFiscalReport(int FirstZReport, int LastZReport);
		int PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo);
		int PeriodicalFiscalReportEx(int FirstZReport, int LastZReport, bool print_full_report);
		int PeriodicalFiscalReportDateEx(DateTime DateFrom, DateTime DateTo, bool print_full_report);
		int ArticleReport();
		int DiscountReport();
		int PrintZeroZReport();
		int OpenBusinessDay();
		int CloseBusinessDay();
		int CloseBusinessDayAsync();
		BusinessDayState GetBusinessDayState();
		int Settlement();
		int SettlementAsync();
		/// <summary>
		/// Answers a SettlementState, the same type the property below reads.
		/// </summary>
		SettlementState AbortSettlementAsync(bool wait_idle);
		SettlementState SettlementState { get; }
		int ConfigureAutoSettlement(int minutes);
		int GetTimeToPendingLock();

		int OpenTextDocument();
		int FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJournal, int DoubleStrike, string TextMessage);
		/// <summary>
		/// The second overload takes the text first, with bool width and height flags in place of
		/// the four-argument form's int flags.
		/// </summary>
		int FreeTextLine(string text, bool doubleWidth, bool doubleHeight);
		int CloseTextDocument(int PrintOnJournal);
		int ClearFreeTextLines();
		int PrintSlip(string receipt);
		int NullCheck();
		int CheckCopy();
		int Feed(int LinesToFeed);
		int CutAndBeep(int CutterOn, int BeepOn, int PartialCutOn);
		int OpenCashBox();
		int PrintBarcode(object p1, object p2, object p3, object p4);
		OperationResult PrintQR(string data, int size, int error_correction_level);
		OperationResult SetLogo(byte[] image, bool invert);
		OperationResult SetLogoFromFile(string path, bool invert);
		OperationResult ClearLogo();

		int PutToDisplay(string Line1, string Line2);
		int PutSumToDisplay(int sum, int kind);
		int PutToExternalDisplay(string LineText, int ClearBeforePut);

		string GetCashInfo();
		string GetCashInfoXML();
		string GetFiscalInfo();
		string GetFiscalInfoXML();
		string GetTaxesInfo();
		string GetTaxesInfoXML();
		string GetDocumentsInfo();
		string GetDocumentsInfoXML();
		string GetArticleInfo(int Article);
		string GetArticleInfoXML(int Article);
		string GetPrinterConfig();
		string GetPrinterConfigXML(int RefreshFromPrinter);
		string GetPrinterSerialNumber();
		string GetPrinterTime();
		int GetPrinterKeyPosition();
		int GetPortNumber();
		int LastCheckNumber { get; }
		int NextCheckNumber { get; }
		int LastDocumentNumber { get; }
		int NextDocumentNumber { get; }
		int LastTextDocumentNumber { get; }
		int NextZNumber { get; }

		int SetCheckHeadLine(string CheckHeadLine);
		int SetCheckBottomLine(string CheckBottomLine);
		int SetCheckBottomLineEx(int LineIndex, int PrintOnJournal, int PrintMode, string LineText);
		int SetInternalTime(int Hours, int Minutes, int Seconds);
		int SetTableMode(int TableMode);
		int SetContinousPaperPrintMode(int ContinousPaper);
		int SetCheckMessagesMode(int Mode);
		int SetTaxesCalcMode(int SaleTaxesOnTotal);
		int SetDiscountPrintMode(int PrintMode);
		int SetDiscountUpcountTotalsName(string DiscountTotalsName, string UpcountTotalsName);
		int SetPrintingDoubleWidth(int DoubleWidth);
		int SetLinePrintingOn();
		/// <summary>
		/// The hint routes SetOnSaleTaxes by the name SetOnSaleTaxesPrintMode, which both IMaria301
		/// contracts declare.
		/// </summary>
		[ProxyHint("SetOnSaleTaxesPrintMode")]
		int SetOnSaleTaxes(int on);
		int SetDeptAlias(string Alias);
		int SetCurrentCurrency(string CurrencyName);
		int SetArticleMode(int ArticleMode);
		int SetVirtualPrinterKeyPosition(int p);
		int SetShowPrinterStatus(int ShowStatus);
		/// <summary>
		/// Reading these three passwords answers null, the default for string, because their
		/// getters are stubs; only the setters are mapped, like the set-only password methods of
		/// the extended IMaria301.
		/// </summary>
		string ProgrammingModePassword { [Stub] get; set; }
		string RegistrationModePassword { [Stub] get; set; }
		/// <summary>
		/// The set_X rule would give SetReportModePassword, while the extended contract's name is
		/// SetReportsModePassword, hence the hint on this setter alone.
		/// </summary>
		string ReportModePassword { [Stub] get; [ProxyHint("SetReportsModePassword")] set; }

		/// <summary>
		/// Passthrough answers every message the register returns for the command, for example
		/// WAIT, SOFTCOMMAN and READY in the tests; PassthroughGetValue answers only the value.
		/// </summary>
		string[] Passthrough(string cmd);
		string PassthroughGetValue(string cmd);
		int LowSendMessageToPrinter(string TextMessage);
		string LowGetNextPendingPrinterMessage(int TimeoutInMilliseconds);
		/// <summary>
		/// LockPrinter takes its timeout in milliseconds and is paired with UnlockPrinter.
		/// </summary>
		int LockPrinter(int TimeoutInMilliseconds);
		int UnlockPrinter();
	}
}
