/*
 * Lists the extended COM call set: the oldest set plus goods groups, storno, article mode,
 * currency, bottom-line, discount and password settings, the error code and last-line taxes. The
 * password calls are set-only methods, matching the stubbed getters of the IM301Manager2013
 * properties. A few readers hand back their answer through a ref parameter instead of a return
 * value.
 */
using System;

namespace Brivato.Obsolete.M301ManagerPlus
{
	/// <summary>
	/// The COM contract of Maria301: its public members, which the class forwards to a proxy of this
	/// interface handled by proxy_interceptor_com.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public interface IMaria301
	{
		/// <summary>
		/// Exported as a dual interface, its declaration order is the vtable layout early-bound
		/// clients rely on, so members belong at the end rather than in alphabetical place.
		/// </summary>
		void AbortCheck();
		void ArticleReport();
		void CheckCopy();
		void ClearFreeTextLines();
		int CloseCheck();
		int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing);
		/// <summary>
		/// Takes the discount and upcount totals names, the same pair SetDiscountUpcountTotalsName
		/// sets.
		/// </summary>
		void CloseGoodsGroup(string DiscountTotalsName, string UpcountTotalsName);
		void CloseTextDocument(int PrintOnJornal);
		/// <summary>
		/// Takes the partial-cut flag that the oldest set lacks.
		/// </summary>
		void CutAndBeep(int CutterOn, int BeepOn, int PartialCutOn);
		void DiscountReport();
		void Done();
		void Feed(int LinesToFeed);
		int FiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article);
		int FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue);
		void FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage);
		string GetArticleInfo(int Article);
		string GetArticleInfoXML(int Article);
		string GetCashInfo();
		int GetCheckOnSaleTaxes();
		string GetCheckResult();
		string GetCheckResultXML();
		int GetCheckReturnOnSaleTaxes();
		int GetCheckReturnSum();
		int GetCheckSum();
		string GetFiscalInfo();
		string GetFiscalInfoXML();
		/// <summary>
		/// GetLastErrorCode and GetLastLineTaxes are the names the get_X rule yields for
		/// IM301Manager2013's LastErrorCode and LastLineTaxes properties.
		/// </summary>
		string GetLastErrorCode();
		string GetLastErrorMessage();
		int GetLastLineTaxes();
		int GetPortNumber();
		string GetPrinterConfig();
		string GetPrinterConfigXML(int RefreshFromPrinter);
		string GetPrinterSerialNumber();
		string GetTaxesInfo();
		string GetTaxesInfoXML();
		void Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName);
		void LockPrinter(int TimeoutInMilliseconds);
		void LongName(string Name);
		string LowGetNextPendingPrinterMessage(int TimeoutMilliseconds);
		void LowSendMessageToPrinter(string TextMessage);
		void MoveCash(int MoveDirection, int CashSum);
		void NullCheck();
		void OpenCashBox();
		void OpenCheck(string DepartmentName);
		void OpenGoodsGroup(string GroupName);
		void OpenReturnCheck(string DepartmentName);
		void OpenTextDocument();
		void PeriodicalFiscalReport(int FirstZReport, int LastZReport);
		void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo);
		void PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode);
		void PrintZeroZReport();
		void PutToDisplay(string Line1, string Line2);
		void PutToExternalDisplay(string LineText, int ClearBeforePut);
		void SetArticleMode(int ArticleMode);
		void SetCheckBottomLine(string CheckLine);
		void SetCheckBottomLineEx(int LineIndex, int PrintOnJornal, int PrintMode, string LineText);
		void SetCheckHeadLine(string CheckText);
		void SetCheckMessagesMode(int CheckMessagesMode);
		void SetContinousPaperPrintMode(int ContinousPaper);
		void SetCurrentCheckDirection(int CheckDirection);
		void SetCurrentCurrency(string CurrencyName);
		void SetDeptAlias(string DeptAlias);
		void SetDiscountPrintMode(int PrintMode);
		void SetDiscountUpcountTotalsName(string DiscountTotalsName, string UpcountTotalsName);
		void SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index);
		void SetInternalTime(int Hours, int Minutes, int Seconds);
		void SetLinePrintingOn();
		void SetOnSaleTaxesPrintMode(int TaxesPrintMode);
		void SetPrintingDoubleWidth(int On);
		void SetProgrammingModePassword(string Password);
		void SetRegistrationModePassword(string Password);
		/// <summary>
		/// Reports, with an s, is the spelling that the hint on ReportModePassword's setter names.
		/// </summary>
		void SetReportsModePassword(string Password);
		void SetReturnCheckNumber(int ReturnCheckNumber);
		void SetReturnCheckNumberStr(string CheckNumbers);
		void SetShowErrorMessages(int ShowErrorMessages);
		void SetTableMode(int On);
		void SetTaxesCalcMode(int SaleTaxesOnTotal);
		void Storn();
		void UnlockPrinter();
		void XReport();
		void XReportAsync();
		void ZReport();
		void ZReportAsync();
		/// <summary>
		/// These five write their answer into the ref argument. In IM301Manager2013 the same names
		/// return it, so a forwarder has to copy the result into the caller's variable.
		/// </summary>
		void GetPrinterKeyPosition(ref int KeyPosition);
		void GetPrinterTime(ref string PrinterTime);
		void SetShowPrinterStatus(int ShowStatusDialogs);
		void GetCashInfoXML(ref string CashInfo);
		void GetDocumentsInfo(ref string DocumentsInfo);
		void GetDocumentsInfoXML(ref string DocumentsInfoXML);
	}
}
