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
using Brivato.Internal.Castle.DynamicProxy;
using Brivato.Internal.Gma.QrCodeNet.Encoding;
using Brivato.Internal.NLog;
using Brivato.Internal.Properties;
using Brivato.Internal.Validation;
using Brivato.Internal.XML;

using CT = System.Runtime.InteropServices.ComVisibleAttribute;

namespace Brivato.Internal {
	[CT(false)]
	internal sealed class maria_internal : IDisposable {

		private static readonly Logger logger = LogManager.Create();

		private readonly Connection ekkr;

		private readonly POSPrinter pos_printer;

		private string last_error_code;

		private string last_error_message;

		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		internal string last_pset;

		private volatile PrinterMessageQueue pmq;

		internal static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

		private static readonly int[] exp10 = { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };

		internal bool _showStatusDialogs;

		private volatile SettlementTask _current_settlement_async_task;

		public maria_internal()
		{
			// The connection retries each exchange up to 10 times.
			ekkr = new Connection { RetryLimit = 10 };
			ekkr.ReceiveResponse += ekkr_ReceiveResponse;
			pos_printer = new POSPrinter(ekkr);
			var interceptor = new proxy_interceptor_ксеф(this);
			// The КСЕФ object is wrapped in a class proxy over the same connection, so its calls
			// pass through the interceptor bound to this instance.
			_ксеф = ProxyGenerator.CreateClassProxyWithTarget(new КСЕФ(ekkr), interceptor.Options, new object[] { ekkr }, interceptor);
		}
		
		private КСЕФ _ксеф;

		private int? _serialPortRate;

		internal string GetValue(string cmd) {
			return ekkr.GetValue(cmd);
		}

		public void CheckCopy()
		{
			ekkr.Command("COPY");
		}

		public void ClearFreeTextLines()
		{
			ekkr.FailSafeCommand("CTXT");
		}

		public void CutAndBeep([Values(0, 1)] int CutterOn, [Values(0, 1)] int BeepOn)
		{
			// Any non-zero value counts as 1, so each flag stays a single digit.
			int cutter_on = CutterOn == 0 ? 0 : 1,
			    beep_on =   BeepOn   == 0 ? 0 : 1;

			ekkr.Command("CUTR{0}{1}", cutter_on, beep_on);
		}

		private enum mdmd_protocol_version {
			Unknown,
			V1,
			V2,
			Unsupported
		}

		private mdmd_protocol_version mdmd_version;

		private сборы сборы;

		public void CutAndBeep([Values(0, 1)] int CutterOn, [Values(0, 1)] int BeepOn, [Values(0, 1)] int PartialCutOn)
		{
			int cutter_on =       CutterOn == 0 ? 0 : 1,
			    beep_on =         BeepOn   == 0 ? 0 : 1,
			    partial_cut_on = PartialCutOn == 0 ? 0 : 1;

			ekkr.Command("CUTR{0}{1}{2}", cutter_on, beep_on, partial_cut_on);
		}

		private const bool has_open_check = false;

		public void Done()
		{
			// Waits at most 200 ms for the connection lock. If another thread holds it, the port
			// is closed anyway, and CANC is sent only when the lock was taken.
			bool got_lock = Monitor.TryEnter(ekkr, 200);
			try
			{
				if (!got_lock)
					logger.Warn("Принудительный разрыв соединения с ЭККА");
				// Forces the next connection to probe the MDMD reply format again, since it may be
				// a different device.
				mdmd_version = mdmd_protocol_version.Unknown;
				try
				{
					if (check != null & got_lock)
					{
						ekkr.Command("CANC");
						check = null;
					}
				}
				catch(Exception e)
				{
					logger.Error("Done(): {0}", e);
				}
				ekkr.Close();
			}
			finally
			{
				if (got_lock)
					Monitor.Exit(ekkr);
			}
			PPOBusyForm.HideNow();
		}

		public void Feed([NonNegative] int LinesToFeed)
		{
			ekkr.Command("FEED{0}", LinesToFeed);
		}

		private static int textstyle(bool doubleWidth, bool doubleHeight)
		{
			// Bit 1 is double width and bit 2 double height. Example: both give 3.
			return (doubleWidth  ? 1 : 0) +
			       (doubleHeight ? 2 : 0);
		}

		public string GetDocumentsInfo()
		{
			return ekkr.GetValueFailsafe("GLCN");
		}

		public string GetDocumentsInfoXML()
		{
			string raw = ekkr.GetValueFailsafe("GLCN");
			// The same length-based layout choice as LastDocumentNumber; any other length throws.
			switch (raw.Length) {
				case 37:  return GetXML<m301_documents_info>(raw);
				case 55:  return GetXML<m301_documents_info2>(raw);
				default:  throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
			}
		}

		public string GetLastErrorCode()
		{
			return last_error_code;
		}

		public string GetLastErrorMessage()
		{
			return last_error_message;
		}

		public int GetPortNumber()
		{
			try
			{
				// "COM7" gives 7. A non-COM name, or an unparsable number such as plain "COM",
				// gives 0; the prefix check is case-sensitive.
				return (ekkr.Port != null && ekkr.Port.StartsWith("COM"))
				     ? int.Parse(ekkr.Port.Substring(3))
				     : 0;
			}
			catch(Exception e)
			{
				logger.Error("GetPortNumber(): {0}, {1}", e.GetType().Name, e.Message);
				return 0;
			}
		}

		public string GetPrinterSerialNumber()
		{
			var x = ekkr.Conf;
			return x != null ? x.Factory_Number : null;
		}

		public string GetPrinterTime()
		{
			return ekkr.GetValueFailsafe("GETD");
		}

		public void Init(string portName, string CashierName, string ekkaPassword, bool showStatusDialogs, string CallerApplicationName)
		{
			SetShowStatusDialogs(showStatusDialogs ? 1 : 0);
			init(portName, CashierName, ekkaPassword);
		}

		public void Init([Positive] int PortNumber, string CashierName, string ekkaPassword, int showStatusDialogs, string CallerApplicationName)
		{
			SetShowStatusDialogs(showStatusDialogs);
			init("COM" + PortNumber, CashierName, ekkaPassword);
		}

		private void init(string portName, string cashierName, string ekkaPassword)
		{
			ekkr.Port = portName;
			ekkr.Username = cashierName;
			// A null password is replaced by a fixed default.
			ekkr.Password = ekkaPassword ?? "1111111111";
			// SerialPortRate must be set before Init or InitAuto, because it is copied only here.
			ekkr.PortRate = SerialPortRate;
			if (_showStatusDialogs)
				using (PPOBusyForm.CreateContext("Подключение РРО"))
				{
					ekkr.Open();
					OnConnecting(portName);
				}
			else {
				ekkr.Open();
				OnConnecting(portName);
			}
			OnConnected(portName);
		}

		private void OnConnecting(string portname)
		{
			// CVLG is used as a probe. A SOFTCOMMAN error marks the device as unsupported; other
			// operation errors are ignored.
			try {
				ekkr.Command("CVLG");
			}
			catch (EkkrOperationErrorException ex) {
				if (ex.Response.ContainsMessage("SOFTCOMMAN"))
					throw new EkkrOperationErrorException("ЭККА не поддерживается");
			}
		}

		private void OnConnected(string portName)
		{
			if (portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
			{
				// The file is written only when the port changes; InitAuto reads it back later.
				if (portName != last_used_serial_port)
				{
					last_used_serial_port = portName;
				}
			}
			try {
				// The reply itself is discarded. ekkr_ReceiveResponse fills last_pset from it, and
				// a failure clears the cached value.
				GetValue("pset");
			}
			catch {
				last_pset = null;
			}
		}
			
		private static string QueryDosDevice(string deviceName)
		{
			try
			{
				var sb = new StringBuilder(256);
				// Any failure, including the Win32Exception thrown on a zero result, ends in null.
				if (QueryDosDevice(deviceName, sb, sb.Capacity) > 0)
					return sb.ToString();
				throw new Win32Exception();
			}
			catch
			{
				return null;
			}
		}

		[Description("Подключение РРО")]
		public void InitEx([Positive] int PortNumber, string CashierName, string CashierPassword, int showStatusDialogs, string CallerApplicationName, string RemoteHostName)
		{
			// A second connection on the same instance is refused; only local host names are
			// accepted.
			if (ekkr.IsConnected)
				throw new InvalidOperationException("Соединие с ЭККА уже установлено");
			if (is_local_hostname(RemoteHostName))
				Init(PortNumber, CashierName, CashierPassword, showStatusDialogs, CallerApplicationName);
			else {
				logger.Error("InitEx(RemoteHostName='{0}'): не поддерживается", RemoteHostName);
				throw new NotSupportedException("Сетевое подключение не поддерживается");
			}
		}

		private static bool is_local_hostname(string hostname)
		{
			if (hostname.IsNullOrEmptyOrSpaces())
				return true;
			var names = new[] { ".", "localhost", Environment.MachineName };
			if (hostname.StartsWith(@"\\"))
				hostname = hostname.Substring(2);
			if (names.Any(n => n.Equals(hostname, StringComparison.InvariantCultureIgnoreCase)))
				return true;
			IPAddress ip;
			if (IPAddress.TryParse(hostname, out ip))
				if (IPAddress.IsLoopback(ip))
					return true;
			return false;
		}

		public void LockPrinter(int TimeoutInMilliseconds)
		{
			extention_methods.Stub(logger);
		}

		/// <summary>
		/// Runs for every device response. It caches the latest pset text and passes a response to
		/// the pending-message queue only when its request text equals that queue's Request.
		/// </summary>
		private void ekkr_ReceiveResponse(string rq, ResponseMessage rs)
		{
			if (rs.Text.StartsWith("pset"))
				last_pset = rs.Text.Substring(4);
			// pmq is volatile and replaced by LowSendMessageToPrinter, so it is read once to keep
			// the null check and the use on the same queue.
			var x = pmq;
			if (x != null && rq == x.Request)
				x.Enqueue(rs);
		}

		public string LowGetNextPendingPrinterMessage([NonNegative] int TimeoutMilliseconds)
		{
			// Returns null when nothing was ever sent, or when DequeueOrNull gives nothing within
			// the timeout.
			var pmq = this.pmq;
			return pmq == null ? null : pmq.DequeueOrNull(TimeoutMilliseconds);
		}

		public void LowSendMessageToPrinter([NotNull] string TextMessage)
		{
			// The new queue must be installed before the command starts, or early responses would
			// go to the old queue. The command runs on a pool thread; replies are read through
			// LowGetNextPendingPrinterMessage.
			pmq = new PrinterMessageQueue(TextMessage);
			Task.Factory.StartNew(() => ekkr.Command(TextMessage));
		}

		public void NullCheck()
		{
			ekkr.Command("NULL");
		}

		public void OpenCashBox()
		{
			ekkr.Command("KASS");
		}

		public void OpenTextDocument()
		{
			ekkr.Command("DBEG");
		}

		public void PeriodicalFiscalReport([Positive] int FirstZReport, [Positive] int LastZReport)
		{
			ekkr.Command("FIRN{0:D4}{1:D4}", FirstZReport, LastZReport);
		}

		public void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo)
		{
			ekkr.Command("FIRP{0:yyyyMMdd}{1:yyyyMMdd}", DateFrom, DateTo);
		}

		public void PrintZeroZReport()
		{
			ekkr.Command("nrep");
		}

		public void PutSumToDisplay(int sum, [Values(0, 1, 2, 3)] int kind)
		{
			// kind outside 1..3 is sent as 2. The sum is right-aligned in a 10-character field.
			ekkr.FailSafeCommand("DISp{0}{1}{2,10}", kind.In(1, 2, 3) ? kind : 2, 3, sum);
		}

		public void PutToDisplay(string Line1, string Line2)
		{
			// Null or empty lines are dropped first. A single remaining line is shown as kind 2.
			// With two lines, the first is a label, compared upper-cased in ru culture, that picks
			// kind 1, 2 or 3; an unknown label falls back to kind 2 with a warning.
			var lines = new [] { Line1, Line2 }.Where(a => !a.IsNullOrEmpty()).ToArray();
			switch (lines.Length) {
				case 1: put_line_to_display(lines[0], 2); break;
				case 0: ekkr.FailSafeCommand("DISp"); break;
				case 2:
					switch (lines[0].ToUpper(CultureInfo.GetCultureInfo("ru"))) {
					case "ЦІНА":
					case "ВАРТIСТЬ":
					case "ВАРТІСТЬ": put_line_to_display(lines[1], 1); break;
					case "СУМА":
					case "СУММА":    put_line_to_display(lines[1], 2); break;
					case "ЗДАЧА":
					case "СДАЧА":    put_line_to_display(lines[1], 3); break;
					default: logger.Warn("PutToDisplay: игнорируется первый параметр");
						goto case "СУМА";
					}
					break;
			}
		}

		private void put_line_to_display(string line, int kind)
		{
			decimal x;
			// Tries the ru culture first, so a comma decimal such as "12,5" parses as 12.5, then
			// falls back to invariant.
			if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.GetCultureInfo("ru"), out x)
			 || decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
			{
				int fd = x.get_frac_digits();
				// exp10 has entries up to 10^9, but more than 8 fractional digits are only logged
				// and not shown.
				if (fd <= 8)
				{
					// Sends the value as an integer with fd fractional digits. Padding to fd + 1
					// digits keeps one digit before the point. Example: 0.05 with fd = 2 gives n =
					// 5, sent as "005", with 3 in the field before it.
					long n = (long) (x * exp10[fd]);
					ekkr.FailSafeCommand("DISp{0}{1}{2,10}", kind, fd + 1, n.ToString("D"+(fd+1)));
				}
				else
					logger.Warn("PutToDisplay: невозможно отобразить число {0} на дисплее", line);
			}
			else {
				logger.Warn("PutToDisplay: Не удалось преобразовать строку {0} в число", line);
				// Text that is not a number is sent as-is, forced to exactly 10 characters, with 0
				// in the digits field.
				ekkr.FailSafeCommand("DISp{0}0{1}", kind, line.ForceLength(10));
			}
		}

		public void PutToExternalDisplay(string LineText, int ClearBeforePut)
		{
			if (ClearBeforePut != 0)
				ekkr.FailSafeCommand("DIsp\f{0}", LineText);
			else
				ekkr.FailSafeCommand("DIsp{0}", LineText);
		}

		public void SetCheckBottomLine(string CheckLine)
		{
			ekkr.FailSafeCommand("BOTM{0}", CheckLine);
		}

		public void SetCheckBottomLineEx([Range(-1, 9)] int LineIndex, [Values(0, 1)] int PrintOnJornal, [Values(0, 1, 2, 3)] int PrintMode, string LineText)
		{
			if (!LineIndex.Between(-1, 9))
				throw new ArgumentException("LineIndex");
			if (PrintMode > 9)
				throw new ArgumentException("PrintMode");
			// -1 clears the lines. A null LineText sends only the index, and PrintOnJornal is
			// reduced to 0 or 1.
			if (LineIndex == -1)
				ekkr.FailSafeCommand("BOTm");
			else if (LineText != null)
				ekkr.FailSafeCommand("BOTm{0}{1}{2}{3}", LineIndex, PrintOnJornal == 0 ? 0 : 1, PrintMode, LineText);
			else
				ekkr.FailSafeCommand("BOTm{0}", LineIndex);
		}

		public void SetCheckHeadLine(string CheckText)
		{
			// The header is cut to 43 characters.
			ekkr.FailSafeCommand("HEAD{0}", CheckText.Cut(43));
		}

		public void SetCheckMessagesMode([Values(0, 1, 2)] int CheckMessagesMode)
		{
			ekkr.FailSafeCommand("TMOD{0}", CheckMessagesMode);
		}

		public void SetContinousPaperPrintMode([Values(0, 1)] int ContinousPaper)
		{
			ekkr.FailSafeCommand("NCDC{0}", ContinousPaper);
		}

		public void SetCurrentCurrency(string CurrencyName)
		{
			extention_methods.Stub(logger);
		}

		public void SetInternalTime([Range(0, 23)] int Hours, [Range(0, 59)] int Minutes, [Range(0, 59)] int Seconds)
		{
			ekkr.Command("CTIM{0:D2}{1:D2}{2:D2}", Hours, Minutes, Seconds);
		}

		public void SetLinePrintingOn()
		{
			ekkr.Command("STFL");
		}

		public void SetOnSaleTaxesPrintMode([Values(0, 1)] int TaxesPrintMode)
		{
			// 0 sends the command with no argument.
			ekkr.FailSafeCommand("PPOD{0}", TaxesPrintMode != 0 ? TaxesPrintMode.ToString() : null);
		}

		public void SetPrintingDoubleWidth(int On)
		{
			extention_methods.Stub(logger);
		}

		public void SetProgrammingModePassword(string Password)
		{
			extention_methods.Stub(logger);
		}

		public void SetRegistrationModePassword(string Password)
		{
			extention_methods.Stub(logger);
		}

		public void SetReportsModePassword(string Password)
		{
			extention_methods.Stub(logger);
		}

		public int GetShowErrorMessages()
		{
			return ShowErrorMessages ? 1 : 0;
		}

		public void SetShowErrorMessages([Values(0, 1)] int ShowErrorMessages)
		{
			this.ShowErrorMessages = ShowErrorMessages != 0;
		}

		public int GetShowStatusDialogs()
		{
			return _showStatusDialogs ? 1 : 0;
		}

		public void SetShowStatusDialogs([Values(0, 1)] int value)
		{
			// Turning dialogs off also hides any busy form already on screen.
			_showStatusDialogs = value != 0;
			if (value == 0)
				PPOBusyForm.HideNow();
		}

		public void SetShowPrinterStatus([Values(0, 1)] int ShowStatusDialogs)
		{
			extention_methods.Stub(logger);
		}

		public void SetTableMode([Values(0, 1)] int On)
		{
			// 0 sends the command with no argument.
			ekkr.FailSafeCommand("TABL{0}", On != 0 ? On.ToString() : null);
		}

		public void SetTaxesCalcMode(int SaleTaxesOnTotal)
		{
			extention_methods.Stub(logger);
		}

		public void UnlockPrinter()
		{
			extention_methods.Stub(logger);
		}

		public void XReport()
		{
			ekkr.Command("ZREP");
		}

		public void XReportAsync()
		{
			async(XReport);
		}

		public void ZReport()
		{
			lock (ekkr) {
				// On an open day, a dropped connection counts as success once the day reads
				// Closed. A closed day gets one plain NREP with no retry.
				if (GetBusinessDayState() == BusinessDayState.Opened)
					command_with_retry("NREP", успех: () => GetBusinessDayState() == BusinessDayState.Closed, max_retries: 5);
				else
					ekkr.Command("NREP");
			}
		}

		public void ZReportAsync()
		{
			async(() => ZReport());
		}

		void IDisposable.Dispose()
		{
			// Any open document is cancelled and free text cleared first. Errors are ignored so
			// the connection is still disposed.
			if (ekkr.IsConnected) {
				try {
					ekkr.Command("CANC");
					ekkr.Command("CTXT");
				}
				catch {}
			}
			ekkr.Dispose();
			PPOBusyForm.HideNow();
		}

		/// <summary>
		/// Pool-thread exceptions would otherwise end the process, so they are logged with the
		/// method name and dropped.
		/// </summary>
		private static void async(Action task)
		{
			ThreadPool.QueueUserWorkItem(_ => {
				try {
					task();
				}
				catch (Exception x) {
					logger.Error("{0}: {1}, {2}", task.Method.Name, x.GetType().Name, x.Message);
				}
			});
		}

		private string GetXML<T1>() where T1: class
		{
			return xserializer.ToString(ekkr.GetValue<T1>());
		}

		private string GetXML<T1>(string s) where T1: class
		{
			return xserializer.ToString(Serializer.Unserialize<T1>(s, 0));
		}

		internal void SetLastErrorCode(string c)
		{
			last_error_code = c;
		}

		internal void SetLastErrorMessage(string m)
		{
			last_error_message = m;
		}

		#region ActiveXCtrl.IBrivatoEKKAX Members

		internal bool ShowErrorMessages { get; set; }

		public bool VerboseErrorMessages { get; set; }

		/// <summary>
		/// Major and minor come from the assembly; the third part is the buildtime resource text.
		/// </summary>
		public string Version
		{
			get {
				var ver = GetType().Assembly.GetName().Version;
				var bt = Resources.buildtime.Trim();
				return "{0}.{1}.{2}".FormatWith(ver.Major, ver.Minor, bt);
			}
		}

		/// <summary>
		/// A device operation error returns the error response lines instead of throwing; any other
		/// failure returns null.
		/// </summary>
		public string[] Passthrough([NotNull] string cmd)
		{
			try {
				return ekkr.Command(cmd).Select(a => a.Text).ToArray();
			}
			catch (EkkrOperationErrorException ex) {
				return ex.Response.Select(a => a.Text).ToArray();
			}
			catch {
				return null;
			}
		}

		public string PassthroughGetValue([NotNull] string cmd)
		{
			try {
				return ekkr.GetValue(cmd);
			}
			catch {
				return null;
			}
		}

		public void PeriodicalFiscalReportEx([Positive] int FirstZReport, [Positive] int LastZReport, bool print_full_report)
		{
			// print_full_report picks FIRN; otherwise IREN is sent with the same Z-number range.
			ekkr.Command("{0}{1:D4}{2:D4}", print_full_report ? "FIRN" : "IREN", FirstZReport, LastZReport);
		}

		public void PeriodicalFiscalReportDateEx(DateTime DateFrom, DateTime DateTo, bool print_full_report)
		{
			ekkr.Command("{0}{1:yyyyMMdd}{2:yyyyMMdd}", print_full_report ? "FIRP" : "IREP", DateFrom, DateTo);
		}

		[Description("Подключение РРО")]
		public void InitAuto(string username, string password)
		{
			if (ekkr.IsConnected)
				throw new InvalidOperationException("Соединие с ЭККА уже установлено");
			ekkr.Username = username;
			ekkr.Password = password ?? "1111111111";
			ekkr.PortRate = SerialPortRate;
			// Autodetection starts from the last port that connected, when one is known.
			if (last_used_serial_port != null)
				ekkr.AutodetectPortAndOpen(last_used_serial_port);
			else
				ekkr.AutodetectPortAndOpen();
			OnConnected(ekkr.Port);
		}

		private static string LocalApplicationData(string dir, string file)
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir), file);
		}

		private static readonly Lazy<string> last_used_port_filename = new Lazy<string>(
			() => LocalApplicationData("Brivato", "olemanager_last_used_serial_port"));

		/// <summary>
		/// The value is shared by every instance through a file under LocalApplicationData. Read
		/// errors give null and write errors are ignored.
		/// </summary>
		private static string last_used_serial_port
		{
			get { try {
				return File.ReadAllText(last_used_port_filename.Value); }
				catch { return null; }
			}
			set { try {
				logger.Trace("last_used_port = {0}", value);
				Directory.CreateDirectory(Path.GetDirectoryName(last_used_port_filename.Value));
				File.WriteAllText(last_used_port_filename.Value, value); }
				catch {}
			}
		}

		public void PrintSlip(string receipt)
		{
			pos_printer.PrintSlip(receipt);
		}

		public IntPtr ParentWindow { get; set; }

		#endregion

		#region SoftRes.ResFiscal7 members

		public bool ThrowExceptionsOnError { get; set; }

		#endregion

		#region Brivato.IBrivatoPrinter

		/// <summary>
		/// Tries the MDMD270100 query first and accepts only a reply starting with "47". Hex chars
		/// 88..95 give four bytes, which BitConverter reads in machine byte order. Example:
		/// "10270000" reads as 10000 on little-endian Windows.
		/// </summary>
		public int GetTimeToPendingLock()
		{
			try {
				var x = ekkr.GetValue("MDMD270100");
				if (x.StartsWith("47") && x.Length >= 52)
					return BitConverter.ToInt32(new byte[] {
						byte.Parse(x.Substring(88, 2), NumberStyles.HexNumber),
						byte.Parse(x.Substring(90, 2), NumberStyles.HexNumber),
						byte.Parse(x.Substring(92, 2), NumberStyles.HexNumber),
						byte.Parse(x.Substring(94, 2), NumberStyles.HexNumber)
					}, 0);
			}
			catch (EkkrOperationErrorException ex) {
				// A SOFTCOMMAN reply returns 999999999 instead of trying the second query. Any
				// other operation error falls through to MDMD2801FF.
				if (ex.Response != null && ex.Response.ContainsMessage("SOFTCOMMAN"))
					return 999999999;
			}
			var s = ekkr.GetValue("MDMD2801FF");
			if (s.StartsWith("48") && s.Length >= 48)
				return BitConverter.ToInt32(new byte[] {
					byte.Parse(s.Substring(40, 2), NumberStyles.HexNumber),
					byte.Parse(s.Substring(42, 2), NumberStyles.HexNumber),
					byte.Parse(s.Substring(44, 2), NumberStyles.HexNumber),
					byte.Parse(s.Substring(46, 2), NumberStyles.HexNumber)
				}, 0);

			// Returns 0 when neither reply has the expected tag.
			logger.Warn("Неизвестное состояние блокировки ЭККА");
			return 0;
		}

		public void OpenBusinessDay()
		{
			// The lambda lands in the не_требуется slot, so the command is skipped whenever the
			// day is already open, including before the first attempt.
			command_with_retry("nrep", () => GetBusinessDayState() == BusinessDayState.Opened, max_retries: 5);
		}

		public void CloseBusinessDay()
		{
			ZReport();
		}

		public void CloseBusinessDayAsync()
		{
			ZReportAsync();
		}

		public void ConfigureAutoSettlement(int minutes)
		{
			// minutes <= 0 sends 999999 instead. Both branches send the four bytes of an Int32.
			if (minutes > 0)
				MDMD(0x24, BitConverter.GetBytes(minutes))
				.ThrowIfNotOk(66);
			else
				MDMD(0x24, BitConverter.GetBytes(999999))
				.ThrowIfNotOk(66);
		}

		public void Settlement()
		{
			settlement_internal();
		}

		public void SettlementAsync()
		{
			// Only a task whose status is exactly Running counts as already running.
			if (IsSettlementAlreadyRunning)
				logger.Warn("Другая операция отправки данных в ДПА уже выполняется");
			else {
				var cts = new CancellationTokenSource();
				var task = Task.Factory.StartNew(() => settlement_internal(cts.Token));
				// Only faults are logged, and a cancellation caught as a fault is not logged.
				task.ContinueWith(
					a => { if (!(a.Exception.InnerException is OperationCanceledException))
								logger.Error("Ошибка при фоновой отправке данных в ДПА: {0}", a.Exception.InnerException); }, TaskContinuationOptions.OnlyOnFaulted);
				_current_settlement_async_task = new SettlementTask(task, cts);
			}
		}

		private bool IsSettlementAlreadyRunning => _current_settlement_async_task != null
		                                        && _current_settlement_async_task.Status == TaskStatus.Running;

		/// <summary>
		/// Each MDMD(0x23, 0xBB) pass may send only part of the queue, so the loop re-reads the
		/// count after every pass. Example: 10 queued and 4 left gives d = 6, and the next pass
		/// starts from n = 4. A pass that sends nothing throws instead of looping forever.
		/// </summary>
		private void settlement_internal(CancellationToken ct = default(CancellationToken))
		{
			int n = документов_для_дпа_в_очереди();
			if (n == 0)
				logger.Info("Нет документов для передачи в ДПА");
			else
				lock (ekkr) {
					while (true) {
						// Cancellation is checked only between passes, never inside a device call,
						// so an abort waits for the current pass to finish.
						ct.ThrowIfCancellationRequested();
						MDMD(0x23, 0xBB)
						.ThrowIfNotOk(66);
						var c = документов_для_дпа_в_очереди();
						var d = n - c;
						logger.Debug("Отправлено документов в ДПА: {0}", d);
						if (c == 0) {
							logger.Debug("Все документы отправлены в ДПА");
							break;
						}
						if (d == 0) {
							logger.Warn("Неизвестная ошибка отправки данных в ДПА");
							throw new InvalidOperationException("Ошибка отправки данных в ДПА");
						}
						n = c;
					}
				}
		}

		public SettlementState AbortSettlementAsync(bool wait_idle = false)
		{
			var task = _current_settlement_async_task;
			if (task == null) {
				logger.Warn("AbortSettlement(): нет операции для прерывания");
				return SettlementState.Idle;
			}
			else if (task.Status > TaskStatus.Running)
				return task.SettlementState;
			else {
				task.Cancel();
				if (wait_idle)
					try { task.Wait(); } catch (AggregateException) {}
				return task.SettlementState;
			}
		}

		public SettlementState SettlementState => _current_settlement_async_task == null
		                                        ? SettlementState.Idle
		                                        : _current_settlement_async_task.SettlementState;

		public BusinessDayState GetBusinessDayState()
		{
			return ekkr.GetValue<CONf>().IsSmenaClosed
				 ? BusinessDayState.Closed
				 : BusinessDayState.Opened;
		}

		/// <summary>
		/// null autodetects the port. A string is used as the port name, and any integer type n
		/// becomes "COMn". Other types throw InvalidCastException.
		/// </summary>
		public void Open(object port, string cashierName, string ekkaPassword)
		{
			if (port == null)
				InitAuto(cashierName, ekkaPassword);
			else switch (Type.GetTypeCode(port.GetType())) {
				case TypeCode.String: init((string)     port,       cashierName, ekkaPassword); break;
				case TypeCode.Int32:  init("COM" + (int)port,       cashierName, ekkaPassword); break;
				case TypeCode.Int16:  init("COM" + (short)port,     cashierName, ekkaPassword); break;
				case TypeCode.UInt16: init("COM" + (ushort)port,    cashierName, ekkaPassword); break;
				case TypeCode.Int64:  init("COM" + (long)port,      cashierName, ekkaPassword); break;
				case TypeCode.UInt32: init("COM" + (uint)port,      cashierName, ekkaPassword); break;
				case TypeCode.UInt64: init("COM" + (ulong)port,     cashierName, ekkaPassword); break;
				case TypeCode.Byte:   init("COM" + (byte)port,      cashierName, ekkaPassword); break;
				case TypeCode.SByte:  init("COM" + (sbyte)port,     cashierName, ekkaPassword); break;
				default: throw new InvalidCastException("Недопустимое значение параметра port: " + port);
			}
		}

		public void Close()
		{
			ekkr.Close();
		}

		/// <summary> Номер предыдущего фискального документа в СЧП </summary>
		/// <remarks> Может склоняться к инкременту, но при отправке следующего
		/// чека не всегда равен ему. В режиме текстовых документов не меняется (TD8)</remarks>
		public int LastCheckNumber {
			get {
				var conf = ekkr.GetCONf(true);
				var expected_offset = conf.ExpectedCommands.HasFlag(ExpectedCommand.COMP) ? -1 : 0;
				return checked((int) conf.LastCheckNumber + expected_offset);
			}
		}

		/// <summary> Ориентировочный номер следующего фискального документа в СЧП </summary>
		/// <remarks> Может не соответствовать действительности </remarks>
		public int NextCheckNumber => LastCheckNumber + 1;

		/// <summary> Номер предыдущего документа в СЧП </summary>
		public int LastDocumentNumber {
			get {
				// An expected DEND means the document counter is already one ahead, so 1 is taken
				// off.
				var expected_offset = ekkr.GetCONf(true).ExpectedCommands.HasFlag(ExpectedCommand.DEND) ? -1 : 0;
				var x = ekkr.GetValueFailsafe("GLCN");
				// The GLCN reply layout is chosen by length: 37 characters keeps the two counters
				// at 10 and 20, and 55 characters at 20 and 30, each 10 digits. The larger of the
				// two counters wins.
				switch (x.Length) {
					case 37:
					{
						long lastCheckNumber = long.Parse(x.Substring(10, 10));
						long lastTextDocumentNumber = long.Parse(x.Substring(20, 10));
						return checked((int) Math.Max(lastCheckNumber + expected_offset, lastTextDocumentNumber));
					}
					case 55:
					{
						long lastCheckNumber = long.Parse(x.Substring(20, 10));
						long lastTextDocumentNumber = long.Parse(x.Substring(30, 10));
						return checked((int) Math.Max(lastCheckNumber + expected_offset, lastTextDocumentNumber));
					}
					default:
						throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
				}
			}
		}

		/// <summary> Ориентировочный номер следующего документа в СЧП </summary>
		/// <remarks> Может не соответствовать действительности </remarks>
		public int NextDocumentNumber => LastDocumentNumber + 1;

		/// <summary> Номер предыдущего текстового документа в СЧП </summary>
		public int LastTextDocumentNumber {
			get {
				var expected_offset = ekkr.GetCONf(true).ExpectedCommands.HasFlag(ExpectedCommand.DEND) ? -1 : 0;
				var x = ekkr.GetValueFailsafe("GLCN");
				switch (x.Length) {
					case 37:
						return checked(int.Parse(x.Substring(10, 10)) + expected_offset);
					case 55:
						return checked(int.Parse(x.Substring(20, 10)) + expected_offset);
					default:
						throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
				}
			}
		}

		/// <summary> Ориентировочный номер следующего Z-отчета </summary>
		public int NextZNumber {
			get {
				var conf = ekkr.GetCONf(true);
				// While the day is open, its Z-report is still to come and keeps the current
				// Znumber. After closing, the next one is Znumber + 1.
				return checked((int)(conf.IsSmenaClosed ? conf.Znumber+1 : conf.Znumber));
			}
		}

		/// <summary> Целевой объект для команд ККСЕФ/КСЕФ </summary>
		public КСЕФ КСЕФ => _ксеф;

		#endregion

		/// <summary> Выполнить комманду, пытаясь получить успешный ответ при блокировке ЭККА нестабильных версий прошивки </summary>
		/// <param name="command">Команда</param>
		/// <param name="не_требуется">Определяет если повтор не требуется</param>
		/// <param name="успех">Определяет если команда выполнилась успешно до блокировки</param>
		/// <param name="max_retries">Максимальное количество повторов</param>
		private void command_with_retry(string command, Func<bool> не_требуется = null,  Func<bool> успех = null,
		                                int max_retries = 5)
		{
			lock (ekkr) {
				for (int r = 0; r <= max_retries; r++) {
					if (не_требуется != null && не_требуется())
						return;
					try {
						ekkr.Command(command);
						return;
					}
					catch (EkkrConnectionException) {
						if (r == max_retries)
							throw;
						if (успех != null && успех())
							return;
					}
				}
			}
			throw new InvalidOperationException(
				"Неизвестная ошибка при выполнении команды '{0}'".FormatWith(command));
		}

		public void SetLogo(byte[] image_data, bool invert)
		{
			if (image_data == null) {
				ClearLogo();
				return;
			}
			using (var ms = new MemoryStream(image_data)) {
				var image = Image.FromStream(ms);
				var logo = Logo.From(image, invert);
				foreach (var cmd in logo.Script)
					ekkr.Command(cmd);
			}
		}

		public void SetLogoFromFile(string filename, bool invert)
		{
			try {
				var image = Image.FromFile(filename);
				var logo = Logo.From(image, invert);
				foreach (var cmd in logo.Script)
					ekkr.Command(cmd);
			}
			catch (FileNotFoundException ex) {
				throw new FileNotFoundException("Файл не найден: " + filename, ex);
			}
		}

		public void SetLogoRaw(byte[] raw)
		{
			if (raw == null) {
				ClearLogo();
				return;
			}
			throw new NotSupportedException();
		}

		public void ClearLogo()
		{
			ekkr.FailSafeCommand("AUPC000");
		}

		public int SerialPortRate
		{
			// Defaults to 115200 until a value is set.
			get { return _serialPortRate ?? 115200; }
			set { _serialPortRate = value; }
		}

		public void PrintQR(string data, int size, int error_correction_level)
		{
			var level = convert.toErrorCorrectionLevel(error_correction_level);
			var uploader = new UploadQRGenerator(this);
			// A size outside 1..100 falls back to 67. The uploaded image is printed by GCPR100
			// after the upload script.
			var cmds = uploader.Script(data, size.Between(1, 100) ? size : 67, level);
			foreach (var cmd in cmds)
				ekkr.Command(cmd);
			ekkr.Command("GCPR100");
		}

		public void UploadImage(byte[] buffer, int zoom_x, int zoom_y)
		{
			Bitmap img;
			using (var stream = new MemoryStream(buffer))
				img = new Bitmap(stream);
			upload_image(img, zoom_x, zoom_y);
		}

		public void LoadImageFrom(string path, int zoom_x, int zoom_y)
		{
			var img = new Bitmap(path);
			upload_image(img, zoom_x, zoom_y);
		}

		private void upload_image(Bitmap img, int zoom_x, int zoom_y)
		{
			// Zoom is clamped to 1..10 horizontally and 1..160 vertically.
			if (zoom_x < 1)
				zoom_x = 1;
			else if (zoom_x > 10)
				zoom_x = 10;
			if (zoom_y < 1)
				zoom_y = 1;
			else if (zoom_y > 160)
				zoom_y = 160;
			var gen = new UploadImageScriptGenerator(this);
			var cmds = gen.Script(img, zoom_x, zoom_y);
			foreach (var cmd in cmds)
				ekkr.Command(cmd);
		}

		public void PrintImage(int placeBeforeFiscalPart)
		{
			// Only 1 places the image before the fiscal part; every other value places it after.
			ekkr.Command("GCPR{0}00", placeBeforeFiscalPart == 1 ? 0 : 1);
		}

		private int документов_для_дпа_в_очереди()
		{
			return get_mdmd_value_dual<int>(try_get_документов_для_ДПА_в_очереди_v1, try_get_документов_для_ДПА_в_очереди_v2, true).GetValueOrFail("Получен некорректный ответ на команду");
		}

		private int? try_get_документов_для_ДПА_в_очереди_v2()
		{
			// The V2 query carries a single zero byte, and a reply tagged 0x47 holds the count in
			// its first four bytes.
			var tlv = MDMD(0x27, new byte[1]);
			return tlv.Tag == 0x47 ? (int?) BitConverter.ToInt32(tlv.Value, 0) : null;
		}

		internal TLV MDMD(int tag, params byte[] value)
		{
			var mdmd = new TLV(tag, value).ToMDMD();
			return new TLV(ekkr.Command(mdmd));
		}

		private int? try_get_документов_для_ДПА_в_очереди_v1()
		{
			var tlv = MDMD(0x28, 0xFF);
			// V1 replies tagged 0x48 must carry at least 22 bytes to count.
			return tlv.Tag == 0x48 && tlv.Value.Length >= 22 ? (int?) BitConverter.ToInt32(tlv.Value, 0) : null;
		}

		/// <summary>
		/// Picks the V1 or V2 reply format. When the format is unknown it tries V2 first, then V1,
		/// and remembers whichever gives a non-null answer. If neither does, the result stays
		/// Unsupported and later calls skip probing; only Done resets it to Unknown. When
		/// unsupported, throw_exception decides between throwing and returning null.
		/// </summary>
		private T? get_mdmd_value_dual<T>(Func<T?> v1, Func<T?> v2, bool throw_exception = false) where T : struct
		{
			switch (mdmd_version) {
				case mdmd_protocol_version.V2: return v2();
				case mdmd_protocol_version.V1: return v1();
				case mdmd_protocol_version.Unknown:
					var r_2 = v2();
					if (r_2 != null) {
						mdmd_version = mdmd_protocol_version.V2;
						return r_2;
					}
					var r_1 = v1();
					if (r_1 != null) {
						mdmd_version = mdmd_protocol_version.V1;
						return r_1;
					}
					mdmd_version = mdmd_protocol_version.Unsupported;
					break;
			}
			if (throw_exception)
				throw new EkkrException("ЭККА не поддерживает данную операцию");
			return null;
		}

		/// <param name="cc">Валюта для установки курсов</param>
		/// <param name="buyrate">Курс покупки</param>
		/// <param name="sellrate">Курс продажи</param>
		/// <param name="regrate">Регистрационный курс</param>
		/// <remarks>Все курсы рассчитываются относительно национальной валюты</remarks>
		public void SetExchangeRate([CC] CurrencyCode cc, [NonNegative] decimal buyrate, [NonNegative] decimal sellrate, [NonNegative] decimal regrate) {
			// Rates go to the device as integers scaled by 10^8 and truncated. Example: 27.5
			// becomes 2750000000, sent as "002750000000". A 12-digit field only fits rates below
			// 10000.
			var x = (long) (buyrate  * 100000000);
			var y = (long) (sellrate * 100000000);
			var z = (long) (regrate  * 100000000);
			ekkr.FailSafeCommand("CVLP1{0:D3}{1:D12}{2:D12}{3:D12}", (int)cc, x, y, z);
		}

		/// <summary> Уcтановить курс между валютами типа cc1/cc2 (т.е. сколько cc2 = 1 cc1) </summary>
		public void SetExchangeRate([CC] CurrencyCode cc1, CurrencyCode cc2, [NonNegative] decimal rate)
		{
			var x = (long) (rate * 100000000);
			ekkr.FailSafeCommand("CVLP2{0:D3}{1:D3}{2:D12}", (int)cc1, (int)cc2, x);
		}

		/// <summary> Получить курс обмена для валюты относительно национальной валюты </summary>
		public ForeignExchangeRates GetExchangeRates([CC] CurrencyCode cc)
		{
			var m = ekkr.FailSafeCommand("CVLG1{0:D3}", (int)cc).GetMessageStartsWith("CVLG").Text;
			// Each rate is 12 plain digits at offsets 8, 20 and 32, scaled back by 10^-8.
			// NumberStyles.None rejects signs and spaces.
			var buy     = 1e-8m * long.Parse(m.Substring( 8, 12), NumberStyles.None);
			var sell    = 1e-8m * long.Parse(m.Substring(20, 12), NumberStyles.None);
			var regular = 1e-8m * long.Parse(m.Substring(32, 12), NumberStyles.None);
			return new ForeignExchangeRates { CurrencyCode = cc, Buy = buy, Sell = sell, Reg = regular };
		}

		/// <summary> Получить курс обмена для валюты относительно другой валюты </summary>
		public decimal GetExchangeRate2([CC] CurrencyCode cc1, [CC] CurrencyCode cc2)
		{
			var response = ekkr.FailSafeCommand("CVLG2{0:D3}{1:D3}", (int)cc1, (int)cc2);
			// Here the single rate sits at offset 11, after the second currency code in the
			// request.
			return 1e-8m * long.Parse(response.GetMessageStartsWith("CVLG").Text.Substring(11, 12), NumberStyles.None);
		}

		public void RegisterExchange(OperationType operationType, [Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC(AllowNull = true, Allow0 = true)] object cc2, [PositiveOrNull] object fee, [PositiveOrNull] object exchange_rate, string client_id)
		{
			switch (operationType) {
				case OperationType.Buy:
				case OperationType.Sale:
					// Buy and Sale take one currency, no explicit rate and no fee.
					ensure(undefined(cc2), undefined(exchange_rate), undefined(fee));
					registerExchange13(operationType, sum1, cc1, sum2, client_id);
					return;

				case OperationType.BuyReversal:
				case OperationType.SaleReversal:
					// Reversals must carry the rate of the operation they reverse; a second
					// currency and a fee are not allowed.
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
					// Conversion needs a second currency and forbids a rate. A fee is optional and
					// defaults to 0.
					ensure(defined(cc2), undefined(exchange_rate), null as bool?);
					var fee6 = BLToolkit.Common.Convert.ToNullableDecimal(fee) ?? 0.0m;
					registerExchange6(sum1, cc1, sum2, convert.ToCurrencyCode(cc2), fee6, client_id);
					return;

				case OperationType.ConversionReversal:
					// Conversion reversal needs both the second currency and the rate; the fee
					// defaults to 0.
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
		/// Tri-state result for ensure: null means no objection, true means the value must not be
		/// given, and false means it is required. undefined objects only to a present value;
		/// defined objects only to an absent one. Empty, missing and zero all count as absent.
		/// </summary>
		private static bool? undefined(object value) { return value.is_empty_or_missing_or_zero() ? null : (bool?)true; }

		private static bool? defined(object value) { return value.is_empty_or_missing_or_zero() ? false : (bool?)null; }

		/// <summary>
		/// Each argument is checked only when non-null, in the order currency, rate, fee. The first
		/// objection throws ArgumentException.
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
			// Sums are sent in hundredths, truncated. Example: 12.345 becomes 1234, padded to 10
			// digits.
			var s1 =   (long)(sum1 * 100);
			var s2 =   (long)(sum2 * 100);

			// сборы is set only through SetExchangeTax or ДополнительныеСборы, and is read here on
			// every call.
			string s3    = сборы.ToEkkrParameters();
			LLLV gk_id = (LLLV)client_id;
			// Slots 5 and 6 get null and do not appear in the format, so gk_id is written through
			// {7}.
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D10}{3:D10}{4}{7}", opcode, CC, s1, s2, s3, null, null, gk_id);
		}

		private void registerExchange24(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, decimal exchange_rate, string client_id)
		{
			int opcode = (int)operationType;
			int CC   = (int)cc1;
			var s1 =   (long)(sum1 * 100);
			var s2 =   (long)(sum2 * 100);
			string s3 = сборы.ToEkkrParameters();
			long r1 =   (long)(exchange_rate * 100000000);
			LLLV gk_id = (LLLV)client_id;
			// Again 5 and 6 are unused; the scaled rate goes in {7} and gk_id in {8}.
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
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D10}{3:D10}{4:D12}{5}", opcode, CC, s1, s2, r1, gk_id);
		}

		private void registerExchange6(decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, string client_id)
		{
			const int opcode = 6;
			int CC1 = (int) cc1,
			    CC2 = (int) cc2;
			long s1  = (long) (sum1 * 100),
			     s2  = (long) (sum2 * 100),
			     s3  = (long) (fee  * 100);
			LLLV gk_id = (LLLV)client_id;
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D3}{3:D10}{4:D10}{5:D10}{6}", opcode, CC1, CC2, s1, s2, s3, gk_id);
		}

		private void registerExchange8(decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal fee, decimal xr, string client_id)
		{
			const int opcode = 8;
			int CC1 = (int)cc1,
			    CC2 = (int)cc2;
			long s1  = (long) (sum1 * 100),
			     s2  = (long) (sum2 * 100),
			     s3  = (long) (fee  * 100),
			     r1  = (long) (xr   * 100000000);
			LLLV gk_id = (LLLV)client_id;
			ekkr.Command("VLOP{0:D1}{1:D3}{2:D3}{3:D10}{4:D10}{5:D10}{6:D12}{7}", opcode, CC1, CC2, s1, s2, s3, r1, gk_id);
		}

		/// <summary> Начать операцию обмена в дополнительных операциях </summary>
		/// <remarks> Для отмены результатов операции нужно выполнить CANC </remarks>
		public void OpenSummary()
		{
			ekkr.Command("RESB");
		}

		/// <summary> Закончить операцию обмена в дополнительных операциях </summary>
		public void CloseSummary()
		{
			ekkr.Command("RESE");
		}

		public void AddSummaryItem(OperationType operationType, [Positive] decimal sum1, [CC] CurrencyCode cc1, [Positive] decimal sum2, [CC(AllowNull=true, Allow0=true)] object cc2, [Positive] decimal exchange_rate, [NotNull] object exchange_rate_date, int num_documents, [PositiveOrNull] object fee, [NonNegative] object vat1, [NonNegative] object vat2, [NonNegative] object vat3)
		{
			// The rate date is sent as yyyyMMddHHmm. Example: 2:30 PM on 5 March 2020 becomes
			// 202003051430.
			var d = convert.ToDateTime(exchange_rate_date);
			switch (operationType) {
				case OperationType.Buy:
				case OperationType.BuyReversal:
				case OperationType.Sale:
				case OperationType.SaleReversal:
					ensure(undefined(cc2), null as bool?, undefined(fee));
					// An absent VAT amount is sent as 0.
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
					ensure(defined(cc2), null as bool?, null as bool?);
					// An absent fee is sent as 0 and any other value is converted to decimal.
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
			// The rate is sent in hundredths, truncated, as four digits. Example: 20 becomes 2000.
			// Names are cut to 19 characters.
			var tax_value_in_ekka_format = (int) (value * 100);
			var tax_name_to_device = name.Length > 19 ? name.Substring(0, 19) : name;
			ekkr.Command("PADF{0:D1}{1:D4}{2}", index, tax_value_in_ekka_format, tax_name_to_device);
		}

		public void addSummaryItem1234(OperationType operationType, decimal fsum, CurrencyCode cc1, decimal nsum, decimal exchange_rate, DateTime exchange_rate_date, int num_documents, decimal vat1, decimal vat2, decimal vat3)
		{
			int opcode = (int)operationType,
			    CC   =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = exchange_rate_date;
			int n =   (int)(num_documents);
			var f =   (long)(fsum * 100);
			var d =   (long)(nsum * 100);
			var v1 =  (long)(vat1 * 100);
			var v2 =  (long)(vat2 * 100);
			var v3 =  (long)(vat3 * 100);
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D10}{6:D10}{7:D10}{8:D10}{9:D10}", opcode, CC, exa, exd, n, f, d, v1, v2, v3);
		}

		public void addSummaryItem5(OperationType operationType, decimal fsum, CurrencyCode cc1, decimal nsum, decimal exchange_rate, DateTime exchange_rate_date, int num_documents)
		{
			int opcode = (int)operationType,
			    CC   =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = exchange_rate_date;
			int n =   (int)(num_documents);
			var f =   (long)(fsum * 100);
			var d =   (long)(nsum * 100);
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D10}{6:D10}", opcode, CC, exa, exd, n, f, d);
		}

		public void addSummaryItem6(OperationType operationType, decimal sum1, CurrencyCode cc1, decimal sum2, CurrencyCode cc2, decimal exchange_rate, DateTime d, int num_documents, decimal fee)
		{
			int opcode = (int)operationType,
			    CC1  =   (int)cc1;
			var exa = (long)(exchange_rate * 100000000);
			var exd = d;
			int n =   (int)(num_documents);
			int CC2= (int)cc2;
			var s1 =  (long)(sum1 * 100);
			var s2 =  (long)(sum2 * 100);
			var s3 =  (long)(fee  * 100);
			ekkr.Command("RESP{0:D1}{1:D3}{2:D12}{3:yyyyMMddHHmm}{4:D4}{5:D3}{6:D10}{7:D10}{8:D10}", opcode, CC1, exa, exd, n, CC2, s1, s2, s3);
		}

		public void OpenServiceOperation(ServiceOperationType opcode)
		{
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
			// An absent currency is sent as code 000.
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
			var currencies = Array.ConvertAll<CurrencyCode, Currency>(CCs,
				new Converter<CurrencyCode, Currency>(c => new Currency(c)));
			SetCurrencies(currencies);
		}

		/// <summary> Составить список валют в УРРО </summary>
		/// <param name="currencies">Список кодов валют</param>
		/// <remarks> Для получения доступных валют используйте GetCurrencies() </remarks>
		public void SetCurrencies(object[] currencies)
		{
			var CCs = Array.ConvertAll<object, CurrencyCode>(currencies,
				new Converter<object, CurrencyCode>(convert.ToCurrencyCode));
			SetCurrencies(CCs);
		}

		/// <summary> Составить список валют в УРРО </summary>
		/// <param name="currencies">Список валют</param>
		/// <remarks> Для получения доступных валют используйте GetCurrencies() </remarks>
		public void SetCurrencies(Currency[] currencies)
		{
			// The device list holds at most 33 currencies. VCPC clears the list inside the
			// VCPB..VCPE session, and the entries are then written with 1-based, two-digit
			// indexes.
			if (currencies.Length > 33)
				throw new OverflowException("Слишком много валют");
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
		/// <param name="CC">Код валюты</param>
		/// <param name="literal_currency_code">Буквенное обозначение. Можно указать null, если указан код из перечня</param>
		/// <param name="name">Название валюты. Можно указать null, если указан код из перечня</param>
		public void AddCurrency([Range(1, 33)]int index, [CC]CurrencyCode cc, [String(3, 3, CanBeNull = true)]string literal_currency_code, [String(32, CanBeNull=true)]string name)
		{
			string literal_currency_code_1, name_1;
			// If either the letter code or the name is missing, both are taken from the enum
			// member name and its Description. Values without either throw.
			if (literal_currency_code == null || name == null) {
				var cc_name = Enum.GetName(typeof(CurrencyCode), cc);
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
			// When both placement flags or neither are set, the text goes before the fiscal lines
			// (0). The font comes from the two lowest option bits.
			var x = options & (FreeTextLineOptions.PlaceBeforeFiscalLines | FreeTextLineOptions.PlaceAfterFiscalLines);
			int Part = x == FreeTextLineOptions.PlaceBeforeFiscalLines ? 0 :
			           x == FreeTextLineOptions.PlaceAfterFiscalLines ? 1 : 0;
			int Font = (int) options & 3;
			ekkr.Command("TEXT" + Part + 0 + Font + text);
		}

		public void CloseTextDocument(int _unused_)
		{
			ekkr.Command("PRTX");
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
			// The device flag is inverted: WithText sends 0 and plain sends 1.
			int Txt  = options.HasFlag(WithText) ? 0 : 1;
			
			// Setting both force flags, or neither, picks the format from the data: 13 digits
			// print as EAN-13, anything else as Code 128.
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
		/// Each printable ASCII character maps to its Code 128 set B value (c - 32), after the
		/// start symbol 104 for set B. Any other character throws NotSupportedException. All values
		/// are below 128, so ASCII encoding keeps them intact.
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

		public void AbortCheck()
		{
			ekkr.FailSafeCommand("CANC");
		}

		public void SetExchangeTax(object[] indexes)
		{
			this.сборы = new сборы(indexes);
		}

		#region Undocumented methods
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

		public void ДополнительныеСборы(object[] сборы)
		{
			SetExchangeTax(сборы);
		}
		#endregion

		private receipt_stub check
		{
			get { return null; }
			set { }
		}

		private receipt_stub open_check => null;
	}
}
