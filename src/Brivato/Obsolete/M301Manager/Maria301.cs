/*
 * Exposes the IMaria301 calls as a COM class whose every method forwards to a Castle DynamicProxy
 * interface proxy with no target. Each call therefore ends in the interceptor that the constructor
 * builds around a new maria_internal and this wrapper. The proxy is created once per instance in
 * the constructor and never replaced, so no forwarded method can run before it exists. The logger
 * and the ProgId string are static and shared by all instances, while each instance gets its own
 * real object and interceptor. Logging marks construction and finalization only; the forwarded
 * calls themselves are not logged here.
 */
using System;
using System.Runtime.InteropServices;

using NLog;

namespace Brivato.Obsolete.M301Manager
{
	/// <summary>
	/// COM class registered under this ProgId and Guid. With ClassInterfaceType.None, clients see
	/// only IMaria301, so that interface's members and signatures are the COM contract.
	/// </summary>
	[ProgId("M301Manager.Maria301")]
	[Guid("BA5CB3B6-EE52-4248-ADE2-46DBFA6E964F")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class Maria301 : IMaria301
	{
		/// <summary>
		/// Every public method forwards here. The proxy has no target, so each call is handled by
		/// proxy_interceptor_com, which holds the maria_internal instance.
		/// </summary>
		private readonly IMaria301 proxy;

		/// <summary>
		/// Created once per type and shared by every instance, including the finalizer, which runs
		/// on the finalizer thread.
		/// </summary>
		private static Logger logger = Internal.LogManager.Create();
		/// <summary>
		/// Computed once per type from the ProgId attribute and used only in log messages.
		/// </summary>
		private static readonly string progid = new RegistrationServices().GetProgIdForType(typeof(Maria301));

		/// <summary>
		/// COM creates the object through this public parameterless constructor when a client
		/// activates the ProgId, so all of the object's setup happens here.
		/// </summary>
		public Maria301()
		{
			// Logged before the real object and proxy are built, so a construction that fails
			// later still leaves this entry.
			logger.Debug("Создание объекта {0}", progid);

			//настоящий объект
			var realobj = new Internal.maria_internal();

			//создаём proxi в обход стандарт. com
			var proxy_generator = new Castle.DynamicProxy.ProxyGenerator();
			// The interceptor receives both the real object and this wrapper instance.
			var proxy_interceptor = new Internal.proxy_interceptor_com(realobj, this);

			//создаём ...
			proxy = proxy_generator.CreateInterfaceProxyWithoutTarget<IMaria301>(proxy_interceptor);
		}

		/// <summary>
		/// The finalizer only logs and runs when the garbage collector reclaims the wrapper, on the
		/// finalizer thread.
		/// </summary>
		~Maria301()
		{
			// Only the ProgId is logged, so entries from different instances cannot be told apart
			// here.
			logger.Debug("~{0}", progid);
		}

		/// <summary>
		/// The methods below are pure forwarders. Argument handling, errors and results all come
		/// from the interceptor and the real object.
		/// </summary>
		public void AbortCheck()
		{
			proxy.AbortCheck();
		}

		public void ArticleReport()
		{
			proxy.ArticleReport();
		}

		public void CheckCopy()
		{
			proxy.CheckCopy();
		}

		public void ClearFreeTextLines()
		{
			proxy.ClearFreeTextLines();
		}

		public int CloseCheck()
		{
			// Returns whatever int the proxy call returns; this wrapper adds no mapping of its
			// own.
			return proxy.CloseCheck();
		}

		public int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing)
		{
			return proxy.CloseCheckEx(Cash, PayCheck, Credit, Packing);
		}

		public void CloseTextDocument(int PrintOnJornal)
		{
			proxy.CloseTextDocument(PrintOnJornal);
		}

		public void CutAndBeep(int CutterOn, int BeepOn)
		{
			// Void here, while IM301Manager.CutAndBeep returns int and the M301ManagerPlus class
			// takes a third argument.
			proxy.CutAndBeep(CutterOn, BeepOn);
		}

		public void DiscountReport()
		{
			proxy.DiscountReport();
		}

		public void Done()
		{
			// The proxy field is not cleared, so calls made after Done still reach the interceptor
			// and real object.
			proxy.Done();
		}

		public void Feed(int LinesToFeed)
		{
			proxy.Feed(LinesToFeed);
		}

		/// <summary>
		/// Same int-returning signature as IM301Manager.FiscalLine; the wrapper passes all seven
		/// arguments in order.
		/// </summary>
		public int FiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article)
		{
			return proxy.FiscalLine(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article);
		}

		public int FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
		{
			return proxy.FiscalLineEx(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
		}

		public void FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage)
		{
			proxy.FreeTextLine(PlaceBeforeFiscalPart, PrintOnJornal, UseBoldStyle, TextMessage);
		}

		public string GetArticleInfo(int Article)
		{
			return proxy.GetArticleInfo(Article);
		}

		public string GetArticleInfoXML(int Article)
		{
			return proxy.GetArticleInfoXML(Article);
		}

		public string GetCashInfo()
		{
			return proxy.GetCashInfo();
		}

		public string GetCashInfoXML()
		{
			return proxy.GetCashInfoXML();
		}

		public int GetCheckOnSaleTaxes()
		{
			return proxy.GetCheckOnSaleTaxes();
		}

		public string GetCheckResult()
		{
			return proxy.GetCheckResult();
		}

		public string GetCheckResultXML()
		{
			return proxy.GetCheckResultXML();
		}

		public int GetCheckReturnOnSaleTaxes()
		{
			return proxy.GetCheckReturnOnSaleTaxes();
		}

		public int GetCheckReturnSum()
		{
			return proxy.GetCheckReturnSum();
		}

		public int GetCheckSum()
		{
			return proxy.GetCheckSum();
		}

		public string GetFiscalInfo()
		{
			return proxy.GetFiscalInfo();
		}

		public string GetFiscalInfoXML()
		{
			return proxy.GetFiscalInfoXML();
		}

		public string GetLastErrorMessage()
		{
			return proxy.GetLastErrorMessage();
		}

		public int GetPortNumber()
		{
			return proxy.GetPortNumber();
		}

		public string GetPrinterConfig()
		{
			return proxy.GetPrinterConfig();
		}

		public string GetPrinterConfigXML(int RefreshFromPrinter)
		{
			return proxy.GetPrinterConfigXML(RefreshFromPrinter);
		}

		public int GetPrinterKeyPosition()
		{
			return proxy.GetPrinterKeyPosition();
		}

		public string GetPrinterSerialNumber()
		{
			return proxy.GetPrinterSerialNumber();
		}

		public string GetPrinterTime()
		{
			return proxy.GetPrinterTime();
		}

		public string GetTaxesInfo()
		{
			return proxy.GetTaxesInfo();
		}

		public string GetTaxesInfoXML()
		{
			return proxy.GetTaxesInfoXML();
		}

		public void Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName)
		{
			// Returns void, while IM301Manager declares Init as returning int; this class
			// implements only IMaria301, so the void form is what its COM clients get.
			proxy.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

		/// <summary>
		/// Nothing in this class releases a lock taken here; only the UnlockPrinter forwarder
		/// passes that call on.
		/// </summary>
		public void LockPrinter(int TimeoutInMilliseconds)
		{
			proxy.LockPrinter(TimeoutInMilliseconds);
		}

		public void LongName(string Name)
		{
			proxy.LongName(Name);
		}

		public string LowGetNextPendingPrinterMessage(int TimeoutMilliseconds)
		{
			return proxy.LowGetNextPendingPrinterMessage(TimeoutMilliseconds);
		}

		public void LowSendMessageToPrinter(string TextMessage)
		{
			proxy.LowSendMessageToPrinter(TextMessage);
		}

		public void MoveCash(int MoveDirection, int CashSum)
		{
			// Like Init and CutAndBeep, this returns void although IM301Manager declares an int
			// result.
			proxy.MoveCash(MoveDirection, CashSum);
		}

		public void NullCheck()
		{
			proxy.NullCheck();
		}

		public void OpenCashBox()
		{
			proxy.OpenCashBox();
		}

		public void OpenCheck(string DepartmentName)
		{
			proxy.OpenCheck(DepartmentName);
		}

		public void OpenReturnCheck(string DepartmentName)
		{
			proxy.OpenReturnCheck(DepartmentName);
		}

		public void OpenTextDocument()
		{
			proxy.OpenTextDocument();
		}

		public void PeriodicalFiscalReport(int FirstZReport, int LastZReport)
		{
			proxy.PeriodicalFiscalReport(FirstZReport, LastZReport);
		}

		/// <summary>
		/// The DateTime values go to the proxy unchanged; a COM DATE from the client is marshaled
		/// to DateTime before this point.
		/// </summary>
		public void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo)
		{
			proxy.PeriodicalFiscalReportDate(DateFrom, DateTo);
		}

		public void PutToDisplay(string Line1, string Line2)
		{
			proxy.PutToDisplay(Line1, Line2);
		}

		public void SetCheckBottomLine(string CheckLine)
		{
			proxy.SetCheckBottomLine(CheckLine);
		}

		public void SetCheckHeadLine(string CheckText)
		{
			proxy.SetCheckHeadLine(CheckText);
		}

		public void SetCheckMessagesMode(int CheckMessagesMode)
		{
			proxy.SetCheckMessagesMode(CheckMessagesMode);
		}

		public void SetCurrentCheckDirection(int CheckDirection)
		{
			proxy.SetCurrentCheckDirection(CheckDirection);
		}

		public void SetDeptAlias(string DeptAlias)
		{
			proxy.SetDeptAlias(DeptAlias);
		}

		public void SetInternalTime(int Hours, int Minutes, int Seconds)
		{
			proxy.SetInternalTime(Hours, Minutes, Seconds);
		}

		public void SetOnSaleTaxesPrintMode(int TaxesPrintMode)
		{
			proxy.SetOnSaleTaxesPrintMode(TaxesPrintMode);
		}

		public void SetPrintingDoubleWidth(int On)
		{
			proxy.SetPrintingDoubleWidth(On);
		}

		public void SetReturnCheckNumber(int ReturnCheckNumber)
		{
			proxy.SetReturnCheckNumber(ReturnCheckNumber);
		}

		public void SetShowErrorMessages(int ShowErrorMessages)
		{
			proxy.SetShowErrorMessages(ShowErrorMessages);
		}

		public void SetTableMode(int On)
		{
			proxy.SetTableMode(On);
		}

		public void SetTaxesCalcMode(int SaleTaxesOnTotal)
		{
			proxy.SetTaxesCalcMode(SaleTaxesOnTotal);
		}

		public void UnlockPrinter()
		{
			proxy.UnlockPrinter();
		}

		public void XReport()
		{
			proxy.XReport();
		}

		public void XReportAsync()
		{
			// The wrapper returns as soon as the proxy call returns; any work continuing after
			// that is up to the interceptor and real object.
			proxy.XReportAsync();
		}

		public void ZReport()
		{
			proxy.ZReport();
		}

		public void ZReportAsync()
		{
			proxy.ZReportAsync();
		}
		
		public void SetShowPrinterStatus(int ShowStatusDialogs)
		{
			// Forwarded like the rest; its ShowStatusDialogs argument shares its name with the one
			// Init takes.
			proxy.SetShowPrinterStatus(ShowStatusDialogs);
		}
	}
}
