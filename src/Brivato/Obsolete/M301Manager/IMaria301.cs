/*
 * Lists the oldest COM-facing call set. Most members return nothing, and the only error accessor
 * is GetLastErrorMessage, with no GetLastErrorCode. Its signatures are narrower than
 * IM301Manager2013's: Article is a plain int, CloseCheckEx has no RRN, MoveCash has no
 * description, and CutAndBeep has only two flags.
 */
using System;

namespace Brivato.Obsolete.M301Manager
{
	/// <summary>
	/// The COM contract of Maria301: its public members, which the class forwards to a proxy of this
	/// interface handled by proxy_interceptor_com.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public interface IMaria301
	{
		/// <summary>
		/// The assembly is ComVisible(false), so the attribute above exposes just this interface.
		/// As a dual interface, its declaration order is the vtable layout that early-bound clients
		/// rely on, so new members belong at the end.
		/// </summary>
		void AbortCheck();
		void ArticleReport();
		void CheckCopy();
		void ClearFreeTextLines();
		int CloseCheck();
		int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing);
		void CloseTextDocument(int PrintOnJornal);
		void CutAndBeep(int CutterOn, int BeepOn);
		void DiscountReport();
		void Done();
		void Feed(int LinesToFeed);
		int FiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article);
		int FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue);
		void FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage);
		string GetArticleInfo(int Article);
		string GetArticleInfoXML(int Article);
		string GetCashInfo();
		string GetCashInfoXML();
		int GetCheckOnSaleTaxes();
		string GetCheckResult();
		string GetCheckResultXML();
		int GetCheckReturnOnSaleTaxes();
		int GetCheckReturnSum();
		int GetCheckSum();
		string GetFiscalInfo();
		string GetFiscalInfoXML();
		string GetLastErrorMessage();
		int GetPortNumber();
		string GetPrinterConfig();
		string GetPrinterConfigXML(int RefreshFromPrinter);
		int GetPrinterKeyPosition();
		string GetPrinterSerialNumber();
		string GetPrinterTime();
		string GetTaxesInfo();
		string GetTaxesInfoXML();
		/// <summary>
		/// Init returns nothing here, whereas the Init of the other contracts answers int.
		/// </summary>
		void Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName);
		void LockPrinter(int TimeoutInMilliseconds);
		void LongName(string Name);
		string LowGetNextPendingPrinterMessage(int TimeoutMilliseconds);
		void LowSendMessageToPrinter(string TextMessage);
		void MoveCash(int MoveDirection, int CashSum);
		void NullCheck();
		void OpenCashBox();
		void OpenCheck(string DepartmentName);
		void OpenReturnCheck(string DepartmentName);
		void OpenTextDocument();
		void PeriodicalFiscalReport(int FirstZReport, int LastZReport);
		void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo);
		void PutToDisplay(string Line1, string Line2);
		void SetCheckBottomLine(string CheckLine);
		void SetCheckHeadLine(string CheckText);
		void SetCheckMessagesMode(int CheckMessagesMode);
		void SetCurrentCheckDirection(int CheckDirection);
		void SetDeptAlias(string DeptAlias);
		void SetInternalTime(int Hours, int Minutes, int Seconds);
		/// <summary>
		/// IM301Manager2013 reaches this same name through the hint on SetOnSaleTaxes.
		/// </summary>
		void SetOnSaleTaxesPrintMode(int TaxesPrintMode);
		void SetPrintingDoubleWidth(int On);
		void SetReturnCheckNumber(int ReturnCheckNumber);
		void SetShowErrorMessages(int ShowErrorMessages);
		void SetTableMode(int On);
		void SetTaxesCalcMode(int SaleTaxesOnTotal);
		void UnlockPrinter();
		void XReport();
		void XReportAsync();
		void ZReport();
		void ZReportAsync();
		void SetShowPrinterStatus(int ShowStatusDialogs);
	}
}
