/*
 * Exposes a larger IMaria301 as a second COM class, forwarding each call to a Castle DynamicProxy
 * interface proxy with no target. The constructor builds that proxy's interceptor around a new
 * maria_internal and this wrapper. The proxy is generated for IMaria301 plus IM301Manager2013, and
 * the same object serves both: most methods call it as IMaria301, while the ref-parameter members
 * near the end cast it through proxy2013. The proxy is set once in the constructor and never
 * replaced. Creation and finalization are logged with the ProgId read by reflection each time.
 */
using System;
using System.Runtime.InteropServices;

using NLog;

namespace Brivato.Obsolete.M301ManagerPlus
{
	/// <summary>
	/// Its own ProgId and Guid let this class be registered alongside M301Manager.Maria301. The
	/// IMaria301 here is the one from this namespace and has extra members and some different
	/// signatures.
	/// </summary>
	[ProgId("M301ManagerPlus.Maria301")]
	[Guid("E869CC54-FA79-496A-AB27-51BD0CB3DFC4")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class Maria301 : IMaria301
	{
		/// <summary>
		/// Assigned once in the constructor; proxy2013 casts this same object rather than holding a
		/// second proxy.
		/// </summary>
		readonly IMaria301 proxy;

		/// <summary>
		/// The cast succeeds only because the proxy is built with IM301Manager2013 as an additional
		/// interface. Dropping it from additional_interfaces makes every proxy2013 call throw
		/// InvalidCastException.
		/// </summary>
		Internal.IM301Manager2013 proxy2013 { get { return (Internal.IM301Manager2013)proxy; } }

		/// <summary>
		/// Static and shared by all instances; unlike M301Manager.Maria301 there is no cached
		/// ProgId field, so both log calls use reflection.
		/// </summary>
		static Logger logger = Internal.LogManager.Create();

		/// <summary>
		/// The public parameterless constructor is what COM calls on activation, so the proxy is
		/// fully built before any forwarded method can run.
		/// </summary>
		public Maria301()
		{
			// The ProgId is read by reflection on every construction. The build time from
			// resources is appended to the logged version.
			logger.Debug("Создание объекта {0}, v4.1.{1}", GetType().GetAttribute<ProgIdAttribute>().Value, Internal.Properties.Resources.buildtime);

			//настоящий объект
			var realobj = new Internal.maria_internal();

			//создаём proxi в обход стандарт. com
			var proxy_generator = new Castle.DynamicProxy.ProxyGenerator();
			// Passing this hands the interceptor a reference to the COM wrapper itself, next to
			// the real object.
			var proxy_interceptor = new Internal.proxy_interceptor_com(realobj, this);

			//расширенный интерфейса для той версии dll, которую вернул realobj
			Type[] additional_interfaces = new Type[] { typeof(Internal.IM301Manager2013) };

			//создаём ...
			proxy = (IMaria301)proxy_generator.CreateInterfaceProxyWithoutTarget(typeof(IMaria301), additional_interfaces, proxy_interceptor);
		}

		/// <summary>
		/// Only logs; the wrapper's own fields are the proxy and a static logger, so there is
		/// nothing else to release here.
		/// </summary>
		~Maria301()
		{
			// Reflection runs here on the finalizer thread.
			logger.Debug("~{0}", GetType().GetAttribute<ProgIdAttribute>().Value);
		}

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
			return proxy.CloseCheck();
		}

		public int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing)
		{
			return proxy.CloseCheckEx(Cash, PayCheck, Credit, Packing);
		}

		/// <summary>
		/// Not present in M301Manager.Maria301; together with OpenGoodsGroup it belongs to this
		/// wider interface.
		/// </summary>
		public void CloseGoodsGroup(string DiscountTotalsName, string UpcountTotalsName)
		{
			proxy.CloseGoodsGroup(DiscountTotalsName, UpcountTotalsName);
		}

		public void CloseTextDocument(int PrintOnJornal)
		{
			proxy.CloseTextDocument(PrintOnJornal);
		}

		/// <summary>
		/// Unlike M301Manager, this CutAndBeep takes a third PartialCutOn argument.
		/// </summary>
		public void CutAndBeep(int CutterOn, int BeepOn, int PartialCutOn)
		{
			// The three ints go to the proxy unchanged, so clients of this ProgId must supply the
			// third argument.
			proxy.CutAndBeep(CutterOn, BeepOn, PartialCutOn);
		}

		public void DiscountReport()
		{
			proxy.DiscountReport();
		}

		public void Done()
		{
			proxy.Done();
		}

		public void Feed(int LinesToFeed)
		{
			proxy.Feed(LinesToFeed);
		}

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
			// Returns its string directly through IMaria301, whereas GetCashInfoXML in this class
			// fills a ref parameter via proxy2013.
			return proxy.GetCashInfo();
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

		/// <summary>
		/// Returns the code as a string, beside the message from GetLastErrorMessage.
		/// </summary>
		public string GetLastErrorCode()
		{
			return proxy.GetLastErrorCode();
		}

		public string GetLastErrorMessage()
		{
			return proxy.GetLastErrorMessage();
		}

		public int GetLastLineTaxes()
		{
			return proxy.GetLastLineTaxes();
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

		public string GetPrinterSerialNumber()
		{
			return proxy.GetPrinterSerialNumber();
		}

		public string GetTaxesInfo()
		{
			return proxy.GetTaxesInfo();
		}

		public string GetTaxesInfoXML()
		{
			return proxy.GetTaxesInfoXML();
		}

		/// <summary>
		/// Returns void as in M301Manager.Maria301, not int as IM301Manager declares.
		/// </summary>
		public void Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName)
		{
			proxy.Init(PortNumber, CashierName, CashierPassword, ShowStatusDialogs, CallerApplicationName);
		}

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

		/// <summary>
		/// This wrapper keeps no record of an open group; any ordering between this call and
		/// CloseGoodsGroup is left to the interceptor and real object.
		/// </summary>
		public void OpenGoodsGroup(string GroupName)
		{
			proxy.OpenGoodsGroup(GroupName);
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

		public void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo)
		{
			proxy.PeriodicalFiscalReportDate(DateFrom, DateTo);
		}

		/// <summary>
		/// All four arguments are forwarded in order; the wrapper does not check BarcodeType or the
		/// Barcode text.
		/// </summary>
		public void PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode)
		{
			proxy.PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, Barcode);
		}

		/// <summary>
		/// Forwarded with no arguments, like ZReport; the wrapper does not relate the two.
		/// </summary>
		public void PrintZeroZReport()
		{
			proxy.PrintZeroZReport();
		}

		public void PutToDisplay(string Line1, string Line2)
		{
			proxy.PutToDisplay(Line1, Line2);
		}

		public void PutToExternalDisplay(string LineText, int ClearBeforePut)
		{
			proxy.PutToExternalDisplay(LineText, ClearBeforePut);
		}

		public void SetArticleMode(int ArticleMode)
		{
			proxy.SetArticleMode(ArticleMode);
		}

		public void SetCheckBottomLine(string CheckLine)
		{
			proxy.SetCheckBottomLine(CheckLine);
		}

		public void SetCheckBottomLineEx(int LineIndex, int PrintOnJornal, int PrintMode, string LineText)
		{
			proxy.SetCheckBottomLineEx(LineIndex, PrintOnJornal, PrintMode, LineText);
		}

		public void SetCheckHeadLine(string CheckText)
		{
			proxy.SetCheckHeadLine(CheckText);
		}

		public void SetCheckMessagesMode(int CheckMessagesMode)
		{
			proxy.SetCheckMessagesMode(CheckMessagesMode);
		}

		/// <summary>
		/// The member name is spelled as the COM interface declares it, so clients must use the
		/// same spelling.
		/// </summary>
		public void SetContinousPaperPrintMode(int ContinousPaper)
		{
			proxy.SetContinousPaperPrintMode(ContinousPaper);
		}

		public void SetCurrentCheckDirection(int CheckDirection)
		{
			proxy.SetCurrentCheckDirection(CheckDirection);
		}

		public void SetCurrentCurrency(string CurrencyName)
		{
			proxy.SetCurrentCurrency(CurrencyName);
		}

		public void SetDeptAlias(string DeptAlias)
		{
			proxy.SetDeptAlias(DeptAlias);
		}

		public void SetDiscountPrintMode(int PrintMode)
		{
			proxy.SetDiscountPrintMode(PrintMode);
		}

		/// <summary>
		/// Takes the same pair of names as CloseGoodsGroup but is a separate call with no link
		/// between them in this class.
		/// </summary>
		public void SetDiscountUpcountTotalsName(string DiscountTotalsName, string UpcountTotalsName)
		{
			proxy.SetDiscountUpcountTotalsName(DiscountTotalsName, UpcountTotalsName);
		}

		public void SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index)
		{
			proxy.SetDoubledTaxCalcMode(Tax1Index, Tax2Index);
		}

		public void SetInternalTime(int Hours, int Minutes, int Seconds)
		{
			proxy.SetInternalTime(Hours, Minutes, Seconds);
		}

		public void SetLinePrintingOn()
		{
			proxy.SetLinePrintingOn();
		}

		public void SetOnSaleTaxesPrintMode(int TaxesPrintMode)
		{
			proxy.SetOnSaleTaxesPrintMode(TaxesPrintMode);
		}

		public void SetPrintingDoubleWidth(int On)
		{
			proxy.SetPrintingDoubleWidth(On);
		}

		/// <summary>
		/// Password strings pass straight to the proxy; neither this setter nor its two neighbours
		/// writes them to the log.
		/// </summary>
		public void SetProgrammingModePassword(string Password)
		{
			proxy.SetProgrammingModePassword(Password);
		}

		public void SetRegistrationModePassword(string Password)
		{
			proxy.SetRegistrationModePassword(Password);
		}

		public void SetReportsModePassword(string Password)
		{
			proxy.SetReportsModePassword(Password);
		}

		public void SetReturnCheckNumber(int ReturnCheckNumber)
		{
			proxy.SetReturnCheckNumber(ReturnCheckNumber);
		}

		/// <summary>
		/// String form beside the int SetReturnCheckNumber; the two are forwarded separately and
		/// neither calls the other here.
		/// </summary>
		public void SetReturnCheckNumberStr(string CheckNumbers)
		{
			proxy.SetReturnCheckNumberStr(CheckNumbers);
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

		/// <summary>
		/// Takes no arguments; which line or document it acts on is decided beyond the proxy.
		/// </summary>
		public void Storn()
		{
			proxy.Storn();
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

		/// <summary>
		/// These members fill a ref parameter instead of returning the value. Each copies the
		/// result of the IM301Manager2013 member with the same name, so the COM signature differs
		/// from M301Manager's.
		/// </summary>
		public void GetPrinterKeyPosition(ref int KeyPosition)
		{
			// The incoming KeyPosition is ignored and overwritten; if the proxy2013 call throws,
			// the caller's variable keeps the value it passed in.
			KeyPosition = proxy2013.GetPrinterKeyPosition();
		}

		public void GetPrinterTime(ref string PrinterTime)
		{
			// Same pattern: the string is replaced only after the call returns, so a thrown
			// exception leaves PrinterTime unchanged.
			PrinterTime = proxy2013.GetPrinterTime();
		}

		/// <summary>
		/// This goes through the base IMaria301 interface, not proxy2013.
		/// </summary>
		public void SetShowPrinterStatus(int ShowStatusDialogs)
		{
			proxy.SetShowPrinterStatus(ShowStatusDialogs);
		}

		public void GetCashInfoXML(ref string CashInfo)
		{
			// Fills a ref parameter, whereas M301Manager.Maria301.GetCashInfoXML returns the
			// string, so the same member name has two COM signatures across the ProgIds.
			CashInfo = proxy2013.GetCashInfoXML();
		}

		public void GetDocumentsInfo(ref string DocumentsInfo)
		{
			// Available only in this class; like the members above it reaches IM301Manager2013
			// through the proxy2013 cast.
			DocumentsInfo = proxy2013.GetDocumentsInfo();
		}

		public void GetDocumentsInfoXML(ref string DocumentsInfoXML)
		{
			// Plain and XML forms are separate proxy2013 calls; neither is derived from the other
			// here.
			DocumentsInfoXML = proxy2013.GetDocumentsInfoXML();
		}
	}
}
