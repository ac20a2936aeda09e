/*
 * Exposes a COM-visible API object whose members almost all forward to a dynamically generated
 * interface proxy. The constructor creates an internal target, wraps it together with this
 * instance in an interceptor, and asks the proxy generator for a target-less proxy implementing
 * IM301Manager2013, IM301Manager2014 and any extra interfaces. The same proxy object is kept as
 * proxy1, proxy2 and proxy_obj, so every call lands in that one interceptor. LogFile reconfigures
 * process-wide NLog output, and disposal releases only the internal target.
 * CustomErrorCodeException pairs an exception message with a string error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;

using Validation = Brivato.Internal.Validation;

namespace Brivato.Internal
{
	/// <summary>
	/// The fixed Guid gives the class a stable COM identity, so registered clients keep binding to
	/// it as long as the value is unchanged.
	/// </summary>
	[Guid("7E96DE1B-7603-4625-AB83-404E7D610944")]
	[ComVisible(true)]
	public abstract class ApplicationBase : IDisposable
	{
		/// <summary>
		/// Static, so one logger is shared by all instances and by derived classes.
		/// </summary>
		protected static readonly NLog.Logger logger = LogManager.Create();
	
		/// <summary>
		/// Passed to the interceptor when the proxy is built, and disposed through
		/// IDisposable.Dispose.
		/// </summary>
		internal readonly maria_internal target;
		
		/// <summary>
		/// proxy1 and proxy2 reference the same proxy object cast to different interfaces, so state
		/// set through one is seen through the other.
		/// </summary>
		internal readonly IM301Manager2013 proxy1;
		internal readonly IM301Manager2014 proxy2;
		
		/// <summary>
		/// An untyped reference to that same proxy, for derived classes that cast it to their own
		/// additional interfaces.
		/// </summary>
		protected readonly object proxy_obj;

		/// <summary>
		/// Backing value for LogFile; it starts null, and assigning null again while it is null
		/// changes nothing.
		/// </summary>
		private string _logfile;
		
		/// <summary>
		/// Passing null makes the protected constructor use IM301Manager2014 as the only additional
		/// interface.
		/// </summary>
		public ApplicationBase()
			: this(null)
		{}
		
		protected ApplicationBase(params Type[] additional_interfaces)
		{
			// The trimmed buildtime resource is appended to the logged version text.
			logger.Debug("Создание объекта M301Manager.Application, Version=4.1.{0}", Properties.Resources.buildtime.Trim());

			target = new maria_internal();
			var generator = maria_internal.ProxyGenerator;
			// The interceptor gets both the internal target and this wrapper, so it can reach
			// either while handling calls.
			var proxy_interceptor = new proxy_interceptor_ole(target, this);
			var first_inter = typeof(IM301Manager2013);
			// With null, the list becomes just IM301Manager2014; for example {typeof(X)} becomes
			// {IM301Manager2014, X}, while a list already holding IM301Manager2014 is used
			// unchanged.
			if (additional_interfaces == null)
				additional_interfaces = new[] { typeof(IM301Manager2014) };
			else if (additional_interfaces.Length != 0 && !additional_interfaces.Contains<Type>(typeof(IM301Manager2014)))
			{
				// дополнительный интерфейс нужно делать только тогда, когда указанные не совпадают с IM301Manager2014
				var proxy_interfaces = new Type[1 + additional_interfaces.Length];
				// IM301Manager2014 goes first and the caller's types are copied in after it at
				// index 1.
				proxy_interfaces[0] = typeof(IM301Manager2014);
				additional_interfaces.CopyTo(proxy_interfaces, 1);
				additional_interfaces = proxy_interfaces;
				
			}
			// A proxy without a target has no implementation of its own, so the interceptor must
			// handle every call on every listed interface.
			var proxy = generator.CreateInterfaceProxyWithoutTarget(first_inter, additional_interfaces, proxy_interceptor);
			proxy_obj = proxy;
			proxy1 = (IM301Manager2013)proxy;
			proxy2 = (IM301Manager2014)proxy;
			// Set through the proxy, so each new instance starts with error messages enabled
			// unless the caller changes it.
			this.ShowErrorMessages = 1;
		}

		/// <summary>
		/// Explicit implementation: callers reach it only through IDisposable, and it disposes the
		/// target, not the proxy.
		/// </summary>
		void IDisposable.Dispose()
		{
			((IDisposable) target).Dispose();
		}

		public string LastErrorCode => proxy1.LastErrorCode;

		public string LastErrorMessage
		{
			get => proxy1.LastErrorMessage;
			// Assignments are ignored apart from a warning; the value always comes from the proxy.
			set => logger.Warn("Игнорируется попытка установить значение LastErrorMessage={0}", value); 
		}

		public int ShowErrorMessages
		{
			get => this.proxy1.ShowErrorMessages;
			set => this.proxy1.ShowErrorMessages = value;
		}
		
		public int CheckCopy() => proxy1.CheckCopy();

		public int ClearFreeTextLines()
		{
			return proxy1.ClearFreeTextLines();
		}

		public int CloseTextDocument(int unused = 0) => proxy1.CloseTextDocument(unused);

		/// <summary>
		/// .NET-only overload that passes 0 for the unused argument and casts the integer code to
		/// OperationResult.
		/// </summary>
		[ComVisible(false)]
		public OperationResult CloseTextDocument() => (OperationResult)proxy1.CloseTextDocument(0);

		public int CutAndBeep(int CutterOn, int BeepOn, int PartialCutOn = 0)
		{
			return proxy1.CutAndBeep(CutterOn, BeepOn, PartialCutOn);
		}

		public int Done() => proxy1.Done();

		/// <summary>
		/// Alias of Done; both make the same proxy call.
		/// </summary>
		public int Disconnect() => proxy1.Done();

		public int Feed(int LinesToFeed) => proxy1.Feed(LinesToFeed);

		public string GetDocumentsInfo() => proxy1.GetDocumentsInfo();

		public string GetDocumentsInfoXML() => proxy1.GetDocumentsInfoXML();

		public int GetPortNumber() => proxy1.GetPortNumber();

		public string GetPrinterSerialNumber() => proxy1.GetPrinterSerialNumber();

		public string GetPrinterTime() => proxy1.GetPrinterTime();

		/// <summary>
		/// Dispatches on the runtime type of PortName, so COM callers can pass either a port number
		/// or a port name.
		/// </summary>
		[ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
		public int Init(Object PortName
			, string CashierName = null
			, string EkkaPassword = null
			, int showStatusDialogs = 0, string unused = null
		)
		{
			if (PortName == null)
				throw new ArgumentNullException("Параметр 'PortName' не может быть пустым");
			if (PortName is Int32)
				return proxy1.Init((Int32)PortName, CashierName, EkkaPassword, showStatusDialogs, unused);
			// For a string port the integer flag becomes a bool: any nonzero value, for example 2,
			// means true.
			if (PortName is String)
				return proxy1.Init((String)PortName, CashierName, EkkaPassword, showStatusDialogs != 0, unused);
			// Other types, such as a short or a double, are converted with Convert.ToInt32, which
			// throws if the value cannot be converted.
			return proxy1.Init(Convert.ToInt32(PortName), CashierName, EkkaPassword, showStatusDialogs, unused);
		}

		/// <summary>
		/// Same as Init with the unused argument set to null.
		/// </summary>
		[ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
		public int Connect(Object PortName
			, string CashierName = null
			, string EkkaPassword = null
			, int showStatusDialogs = 0
		) => this.Init(PortName, CashierName, EkkaPassword, showStatusDialogs, null);

		/// <summary>
		/// Typed overloads hidden from COM, where overloads by parameter type are not available;
		/// the string form takes a bool flag instead of an int.
		/// </summary>
		[ComVisible(false)]
		public int Init(int portNumber
			, string CashierName = null
			, string EkkaPassword = null
			, int showStatusDialogs = 0, string unused = null
		) => proxy1.Init(portNumber, CashierName, EkkaPassword, showStatusDialogs, unused);

		[ComVisible(false)]
		public int Init(string portName
			, string CashierName = null
			, string EkkaPassword = null
			, bool showStatusDialogs = false, string unused = null
		) => proxy1.Init(portName, CashierName, EkkaPassword, showStatusDialogs, unused);

		public int NullCheck() => proxy1.NullCheck();

		public int OpenCashBox() => proxy1.OpenCashBox();

		public int OpenTextDocument() => proxy1.OpenTextDocument();

		public int PeriodicalFiscalReport(int FirstZReport, int LastZReport) => proxy1.PeriodicalFiscalReport(FirstZReport, LastZReport);

		public int PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo) => proxy1.PeriodicalFiscalReportDate(DateFrom, DateTo);

		/// <summary>
		/// Hidden from IntelliSense and from property browsers, but still public.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public int PrintZeroZReport() => proxy1.PrintZeroZReport();

		public int OpenBusinessDay() => proxy1.OpenBusinessDay();

		public int PutToDisplay(string Line1, string Line2 = null) => proxy1.PutToDisplay(Line1, Line2);

		[ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
		public int PutToExternalDisplay(string LineText, int ClearBeforePut = 0) => proxy1.PutToExternalDisplay(LineText, ClearBeforePut);

		/// <summary>
		/// The bool is sent as 1 or 0, and the integer result is cast to OperationResult.
		/// </summary>
		[ComVisible(false)]
		public OperationResult PutToExternalDisplay(string LineText, bool clear_before_put = false) => (OperationResult)proxy1.PutToExternalDisplay(LineText, clear_before_put ? 1 : 0);

		public int ShowStatusDialogs 
		{
			get => proxy1.ShowStatusDialogs;
			set => proxy1.ShowStatusDialogs = value; 
		}

		public int SetCheckBottomLine(string CheckBottomLine) => proxy1.SetCheckBottomLine(CheckBottomLine);

		public int SetCheckBottomLineEx(int LineIndex, int PrintOnJournal, int PrintMode, string LineText = null)
		{
			return proxy1.SetCheckBottomLineEx(LineIndex, PrintOnJournal, PrintMode, LineText);
		}

		public int SetCheckHeadLine(string CheckHeadLine) => proxy1.SetCheckHeadLine(CheckHeadLine);

		public int SetCheckMessagesMode(int Mode) => proxy1.SetCheckMessagesMode(Mode);

		public int SetContinousPaperPrintMode(int ContinousPaper) => proxy1.SetContinousPaperPrintMode(ContinousPaper);

		public int SetCurrentCurrency(string CurrencyName) => proxy1.SetCurrentCurrency(CurrencyName);

		public int SetInternalTime(int Hours, int Minutes, int Seconds) => proxy1.SetInternalTime(Hours, Minutes, Seconds);

		public int SetTableMode(int TableMode) => proxy1.SetTableMode(TableMode);

		public int XReport() => proxy1.XReport();

		public int XReportAsync() => proxy1.XReportAsync();

		public int ZReport() => proxy1.ZReport();

		public int ZReportAsync() => proxy1.ZReportAsync();

		public bool VerboseErrorMessages 
		{
			get => proxy1.VerboseErrorMessages;
			set => proxy1.VerboseErrorMessages = value; 
		}

		public string Version => proxy1.Version;

		/// <summary>
		/// Returns every value produced by the command, whereas PassthroughGetValue returns a
		/// single string.
		/// </summary>
		public string[] Passthrough(string cmd) => proxy1.Passthrough(cmd);

		public string PassthroughGetValue(string cmd) => proxy1.PassthroughGetValue(cmd);

		public int PeriodicalFiscalReportEx(int FirstZReport, int LastZReport, bool print_full_report) => proxy1.PeriodicalFiscalReportEx(FirstZReport, LastZReport, print_full_report);

		public int PeriodicalFiscalReportDateEx(DateTime DateFrom, DateTime DateTo, bool print_full_report) => proxy1.PeriodicalFiscalReportDateEx(DateFrom, DateTo, print_full_report);

		public int PutSumToDisplay(int sum, int kind = 2) => proxy1.PutSumToDisplay(sum, kind);

		public int InitAuto(string username = null, string password = null) => proxy1.InitAuto(username, password);

		/// <summary>
		/// Same call as InitAuto, with the integer result cast to OperationResult.
		/// </summary>
		public OperationResult ConnectAuto(string username = null, string password = null) => (OperationResult)proxy1.InitAuto(username, password);

		public IntPtr ParentWindow 
		{
			get => proxy1.ParentWindow;
			set => proxy1.ParentWindow = value; 
		}

		public bool ThrowExceptionsOnError 
		{
			get => proxy1.ThrowExceptionsOnError;
			set => proxy1.ThrowExceptionsOnError = value; 
		}

		public int GetTimeToPendingLock() => proxy1.GetTimeToPendingLock();

		public int CloseBusinessDay() => proxy1.CloseBusinessDay();

		public int CloseBusinessDayAsync() => proxy1.CloseBusinessDayAsync();

		public int ConfigureAutoSettlement([Validation.NonNegative] int minutes) => proxy1.ConfigureAutoSettlement(minutes);

		public int Settlement() => proxy1.Settlement();

		public int SettlementAsync() => proxy1.SettlementAsync();

		public SettlementState SettlementState => proxy1.SettlementState;

		public SettlementState AbortSettlementAsync(bool wait_idle = false) => proxy1.AbortSettlementAsync(wait_idle);

		public BusinessDayState GetBusinessDayState() => proxy1.GetBusinessDayState();

		/// <summary>
		/// NLog layout: a timestamp with two-digit fraction of a second, then level and message,
		/// separated by pipes; colons in the time format are escaped so the layout parser does not
		/// read them as option separators.
		/// </summary>
		static readonly internal string log_layout = "${date:format=dd.MM.yyyy HH\\:mm\\:ss.ff}|${level}|${message}";
	
		/// <summary>
		/// COM entry point; port is passed to the proxy as an object without conversion.
		/// </summary>
		[ComVisible(true), EditorBrowsable(EditorBrowsableState.Never)]
		public bool Open(Object port = null, string cashierName = null, string ekkaPassword = null) 
			=> proxy1.Open(port, cashierName, ekkaPassword);

		/// <summary>
		/// Opens with null port, cashier and password.
		/// </summary>
		[ComVisible(false)]
		public bool Open() => proxy1.Open(null, null, null);

		[ComVisible(false)]
		public bool Open(string portName, string cashierName = null, string ekkaPassword = null) 
			=> proxy1.Open(portName, cashierName, ekkaPassword);

		[ComVisible(false)]
		public bool Open(int portNumber, string cashierName = null, string ekkaPassword = null) 
			=> proxy1.Open(portNumber, cashierName, ekkaPassword);

		public void Close() => this.proxy1.Close();

		public int LastCheckNumber => proxy1.LastCheckNumber;

		public int NextCheckNumber => proxy1.NextCheckNumber;

		public int LastDocumentNumber => proxy1.LastDocumentNumber;

		public int NextDocumentNumber => proxy1.NextDocumentNumber;

		public int LastTextDocumentNumber => proxy1.LastTextDocumentNumber;

		public int NextZNumber => proxy1.NextZNumber;

		public string LogFile 
		{
			get => _logfile;
			set
			{
				// Reassigning null while no file is set returns early and leaves the NLog
				// configuration untouched.
				if (_logfile == null && value == null)
					return;
				_logfile = value;
				// NLog.LogManager.Configuration is process-wide, so null or an empty string turns
				// off logging configuration for every logger, including the shared static one.
				if (value == null || value == "")
					NLog.LogManager.Configuration = null;
				else if (value.Equals("CON", StringComparison.InvariantCultureIgnoreCase))
					NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(new NLog.Targets.ConsoleTarget { Layout = NLog.Layouts.Layout.FromString(log_layout) }, NLog.LogLevel.Debug);
				else
					NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(new NLog.Targets.FileTarget { FileName = value, Layout = NLog.Layouts.Layout.FromString(log_layout) }, NLog.LogLevel.Debug);
			}
		}

		public OperationResult SetLogo(byte[] image, bool invert = false) => proxy1.SetLogo(image, invert);

		public OperationResult SetLogoFromFile(string path, bool invert = false)  => proxy1.SetLogoFromFile(path, invert);

		public OperationResult ClearLogo() => proxy1.ClearLogo();

		public int SerialPortRate 
		{
			get => proxy1.SerialPortRate;
			set => proxy1.SerialPortRate = value; 
		}

		/// <summary>
		/// КСЕФ, КЛЭФ and Journal all return the same proxy2.КСЕФ value under different names.
		/// </summary>
		public КСЕФ КСЕФ => proxy2.КСЕФ;

		public КСЕФ КЛЭФ => proxy2.КСЕФ;

		public КСЕФ Journal => proxy2.КСЕФ;

		/// <summary>
		/// The proxy result is cast to int so this member keeps an integer return type.
		/// </summary>
		public int PrintQR(string data, int size = 0, int error_correction_level = 0)
			=> (int)proxy1.PrintQR(data, size, error_correction_level);

		/// <summary>
		/// The image members go through proxy2, so they depend on the proxy implementing
		/// IM301Manager2014.
		/// </summary>
		public int UploadImage(byte[] image, int zoom_x = 0, int zoom_y = 0)
			=> (int)proxy2.UploadImage(image, zoom_x, zoom_y);

		public int LoadImageFrom(string imagepath, int zoom_x = 0, int zoom_y = 0)
			=> (int)proxy2.LoadImageFrom(imagepath, zoom_x, zoom_y);

		public int PrintImage(int placeBeforeFiscalPart = 0)
			=> (int)proxy2.PrintImage(placeBeforeFiscalPart);

		/// <summary>
		/// Invoked during COM registration of the assembly, for example by RegAsm; the work is
		/// delegated to regasm.onregister with the registered type.
		/// </summary>
		[ComRegisterFunction]
		static void ComRegisterFunction(Type T)
		{
			regasm.onregister(T);
		}

		/// <summary>
		/// Counterpart invoked when the assembly is unregistered from COM.
		/// </summary>
		[ComUnregisterFunction]
		static void ComUnregisterFunction(Type T)
		{
			regasm.onunregister(T);
		}
	}

	/// <summary>
	/// Carries a string error code beside the message; the one-argument constructor builds the
	/// message from the code, while the two-argument one uses the description as the message.
	/// </summary>
	class CustomErrorCodeException : Exception
	{
		public readonly string ErrorCode;

		public CustomErrorCodeException(string code)
			: base(string.Format("Ошибка с кодом '{0}'", code))
		{
			this.ErrorCode = code;
		}

		public CustomErrorCodeException(string code, string description)
			: base(description)
		{
			this.ErrorCode = code;
		}
	}
}
