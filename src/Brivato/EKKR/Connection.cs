/*
 * Manages one link to an EKKR device over a serial port or TCP, and runs text commands on it. Open
 * or AutodetectPortAndOpen builds a transport and then runs a handshake of a CONf read, model
 * detection and a UPAS login. Only after that does it publish the transport in _conn and signal
 * connected. Command and its wrappers wait for that signal, lock the transport and turn failed
 * replies into exceptions. When a transport reports ConnectionLost, reconnect clears the shared
 * state and retries connect on the thread pool until the current cancellation token fires. The
 * typed GetValue overloads let Serializer build the command and parse the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brivato.EKKR
{
	/// <summary>
	/// Owns at most one live transport at a time, held in _conn; Close or Dispose releases it.
	/// </summary>
	public class Connection : IDisposable
	{
		/// <summary>
		/// Raised for every request a transport sends, including the CONf and UPAS requests of the
		/// handshake.
		/// </summary>
		public event Action<string> SendRequest;
		public event Action<string, ResponseMessage> ReceiveResponse;
		/// <summary>
		/// Raised for every reply that comes through Command, before it is checked for success.
		/// </summary>
		public event Action<string, ResponseMessageList> CommandExecuted;
		/// <summary>
		/// Raised only by connect, after _conn is set and connected is signalled.
		/// </summary>
		public event Action Connected;

		/// <summary>
		/// Set by the Port setter; it stays null while no port is given, and Open refuses to run in
		/// that case.
		/// </summary>
		private Func<Transport> connection_factory;
		/// <summary>
		/// A new source is made by each Open or successful autodetect; cancelling it wakes the
		/// waiters and stops pending reconnects tied to its token.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// Null whenever no handshaken link exists; it is read without a lock by IsConnected and
		/// get_working_connection.
		/// </summary>
		private volatile Transport _conn = null;
		/// <summary>
		/// Holds the last command run through Command, whether it succeeded or not; GetCONf(cache)
		/// reads it.
		/// </summary>
		private executed_command last_cmd;
		private string _port;

		public Connection()
		{ }

		private Connection(Func<Transport> factory)
		{
			this.connection_factory = factory;
		}

		static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		static readonly TimeSpan _infinite_ = TimeSpan.FromMilliseconds(Timeout.Infinite);

		/// <summary>
		/// Loops because the link may be lost again right after connected wakes every waiter, so each
		/// pass rechecks _conn instead of trusting the wakeup. A null cts means Open was never
		/// called or the link was closed.
		/// </summary>
		Transport get_working_connection(int timeout)
		{
			for (;;)
			{
				var conn = _conn;
				if (conn != null)
					return conn;

				var cts = this.cts;
				if (cts == null)
					throw new EkkrDisconnectedException();

				// Index 0 means connected was set, so the loop rechecks _conn. Index 1 means the
				// token was cancelled. WaitAny reports the lowest signalled index, so a set
				// connected takes precedence over a cancelled token.
				switch (WaitHandle.WaitAny(new WaitHandle[] { connected, cts.Token.WaitHandle }, timeout))
				{
				case 0:
					// continue
					break;
				case 1:
					throw new OperationCanceledException();
				case WaitHandle.WaitTimeout:
					throw new EkkrDisconnectedException();
				default:
					throw new InvalidOperationException("Невозможная ошибка");
				}
			}
		}

		public ResponseMessageList Command(string command)
		{
			// Waits up to 60 seconds for a link; after that EkkrDisconnectedException is thrown.
			var conn = get_working_connection(60 * 1000);
			// Locking the transport keeps commands on one link in sequence. A transport made by a
			// reconnect is a new object with its own lock.
			lock (conn)
			{
				var response = conn.Command(command);

				OnCommandExecuted(command, response);
				// Checked before IsSuccessful, so a reply carrying SOFTBLOCK always throws
				// EkkrConnectionException, which the retrying callers treat as a link error.
				if (response.ContainsMessage("SOFTBLOCK"))
				{
					// в данном случае нельзя считать что команда успешно выполнена
					throw new EkkrConnectionException("Ошибка связи (SOFTBLOCK)");
				}
				if (response.IsSuccessful)
					return response;
				else
					throw exception(command, response);
			}
		}

		static Exception exception(string command, ResponseMessageList response)
		{
			// InvalidCurrencyException is chosen only if SOFTNOTAV is the single error and the
			// command begins with one of fxnotav_cmds. For example, "VCPG…" with SOFTNOTAV alone
			// gives InvalidCurrencyException, while the same reply with a second error gives
			// EkkrOperationErrorException.
			if (response.ContainsMessage("SOFTNOTAV") && response.Errors.Count == 1 && fxnotav_cmds.Any(command.StartsWith))
			{
				return new InvalidCurrencyException(command, response);
			}
			else
			{
				return new EkkrOperationErrorException(command, response);
			}
		}

		void OnCommandExecuted(string command, ResponseMessageList response)
		{
			// Saved before the success check, so GetCONf(cache) can also see a failed CONf
			// reply; it checks for the CONf message first.
			last_cmd = new executed_command(command, response);

			CommandExecuted.InvokeIfNotNull(command, response);
		}

		static readonly string[] fxnotav_cmds = new[] { "VCPG", "CVLP", "CVLG", "VLOP", "RESP", "SVOP" };

		public ResponseMessageList Command(string fmt, params object[] parameters)
		{
			string cmd = format(fmt, parameters);

			return Command(cmd);
		}

		/// <summary>
		/// Resets connected first so new callers block, then takes _conn with Exchange so that a
		/// concurrent caller cannot dispose the same transport twice. Cancelling cts makes the
		/// waiters throw OperationCanceledException and keeps a queued reconnect from starting.
		/// </summary>
		public void Close()
		{
			connected.Reset();
			var conn = Interlocked.Exchange(ref _conn, null);
			if (cts != null)
				cts.Cancel();
			if (conn is IDisposable)
				((IDisposable)conn).Dispose();
		}

		public string GetValueFailsafe(string fmt, params object[] args)
		{
			var cmd = format(fmt, args);
			return GetValueFailsafe(cmd);
		}

		/// <summary>
		/// Retries with no limit on EkkrConnectionException, including SOFTBLOCK replies.
		/// EkkrDisconnectedException is rethrown at once, so a missing link ends the loop.
		/// </summary>
		public string GetValueFailsafe(string cmd)
		{
			string response;
			for (;;)
			{
				try
				{
					response = GetValue(cmd);
					break;
				}
				catch (EkkrDisconnectedException)
				{
					throw;
				}
				catch (EkkrConnectionException e)
				{
					logger.Warn("{0}", (Compact)e);
					continue;
				}
			}
			return response;
		}

		public string GetValue(string cmd)
		{
			var response = Command(cmd);
			// Finds the reply message that starts with the command's first four characters and
			// returns the text after them. For "CONf", the message "CONf…" yields everything after
			// "CONf". A command shorter than four characters makes Substring throw.
			var body = response.GetMessageStartsWith(cmd.Substring(0, 4)).Text;
			return body.Substring(4);
		}

		public string GetValue(string fmt, params object[] parameters)
		{
			var cmd = format(fmt, parameters);
			return GetValue(cmd);
		}

		public Data.CONf Conf { get; private set; }

		/// <summary>
		/// The number of attempts for FailSafeCommand and for the Auto and RetryOnLinkError modes
		/// of GetValue&lt;T&gt;.
		/// </summary>
		public int RetryLimit = 10;

		/// <summary>
		/// With RetryLimit 10, attempts run at i = 0 to 9 and the error from i = 9 is rethrown. A
		/// RetryLimit of zero or less skips the loop and reaches the InvalidOperationException
		/// below.
		/// </summary>
		public ResponseMessageList FailSafeCommand(string cmd)
		{
			int i;
			for (i = 0; i < RetryLimit; ++i)
			{
				try
				{
					return Command(cmd);
				}
				catch (EkkrConnectionException)
				{
					if (i == RetryLimit - 1)
						throw;
					logger.Warn("Повтор команды #{0}", i + 1);
				}
			}
			throw new InvalidOperationException();
		}

		static string format(string fmt, params object[] parameters)
		{
			return string.Format(EkkrFormatProvider.Instance, fmt, parameters);
		}

		public ResponseMessageList FailSafeCommand(string cmd, params object[] parameters)
		{
			string string_cmd = format(cmd, parameters);
			return FailSafeCommand(string_cmd);
		}

		public Model Model { get; private set; }

		/// <summary>
		/// Any exception thrown while reading the CONf fields gives Model.Unknown, as an unmatched
		/// key does.
		/// </summary>
		public static Model DetectModelByCONf(Data.CONf conf)
		{
			try
			{
				var date = conf.FirmwareDate;
				var version = conf.Firmware_Version_String;
				// The key is the FirmwareDate text alone when Firmware_Version_String is empty,
				// and otherwise date and version joined by "/".
				var model_key = version != ""
					? "{0}/{1}".FormatWith(date.ToString(), version)
					: date.ToString();
				switch (model_key)
				{
				case "20030207":
					return Model.T2;			// T2
				case "20031128":
					return Model.T3;			// T3
				case "20050208":
					return Model.T3plus;		// T3+
				case "20040811":
					return Model.T5plus;		// T5+
				case "20041122":
					return Model.T6;			// T6
				case "20050208/MTMT20070403":
					return Model.T7;			// T7
				case "20040811/MTMP20070403":
					return Model.T8;			// T8
				case "20040811/T8+120100831":
					return Model.T8plus;		// T8+
				case "20050208/MTMT20090520":
					return Model.T10;			// T10
				case "20050208/T10+20100831":
					return Model.T10plus;		// T10+
				case "20050208/T11_20100831":
					return Model.T11;			// T11
				case "20040811/T12_20100831":
					return Model.T12;			// T12

				default:
					return Model.Unknown;
				}
			}
			catch (Exception)
			{
				return Model.Unknown;
			}
		}

		public T GetValue<T>()
			where T : class
		{
			// The cast sends a null parameter array into the overload that takes options.
			return GetValue<T>(GetValueOptions.Auto, (object[])null);
		}

		public T GetValue<T>(params object[] parameters)
			where T : class
		{
			return GetValue<T>(GetValueOptions.Auto, parameters);
		}

		public T GetValue<T>(GetValueOptions options, params object[] parameters)
			where T : class
		{
			T value;
			// Auto and RetryOnLinkError retry up to RetryLimit times. InfiniteRetryOnLinkError
			// retries until it succeeds or the link is lost. Any other option makes a single
			// attempt.
			switch (options)
			{
			case GetValueOptions.RetryOnLinkError:
			case GetValueOptions.Auto:
				for (int attempt = 0; attempt < RetryLimit; ++attempt)
				{
					try
					{
						value = GetValue_once<T>(parameters);
					}
					catch (EkkrDisconnectedException)
					{
						throw;
					}
					catch (EkkrConnectionException e)
					{
						logger.Warn("{0}", (Compact)e);
						if (attempt == RetryLimit - 1)
							throw;
						continue;
					}
					return value;
				}
				// Reached only when RetryLimit is zero or less.
				throw new EkkrConnectionException();
			case GetValueOptions.InfiniteRetryOnLinkError:
				for (;;)
				{
					try
					{
						value = GetValue_once<T>(parameters);
					}
					catch (EkkrDisconnectedException)
					{
						throw;
					}
					catch (EkkrConnectionException e)
					{
						logger.Warn("{0}", (Compact)e);
						continue;
					}
					break;
				}
				break;
			default:
				return GetValue_once<T>(parameters);
			}
			return value;
		}

		/// <summary>
		/// Only interfaces and abstract classes are accepted. Serializer supplies the command from
		/// the type's EkkrCommandAttribute and the parameters. The reply is parsed from offset 0
		/// because GetValue has already removed the four-character prefix.
		/// </summary>
		private T GetValue_once<T>(params object[] parameters)
			where T : class
		{
			var type = typeof(T);

			if (type.IsInterface || type.IsClass && type.IsAbstract)
			{
				string cmd = Serializer.GetEkkrCommand<T>(parameters);
				if (cmd != null)
					return Serializer.Unserialize<T>(GetValue(cmd), 0);
				else
					throw new NotImplementedException("Тип {0} должен быть помечен с помощью EkkrCommandAttribute".FormatWith(type.FullName));
			}
			throw new NotImplementedException("Тип {0} не поддерживается в качества параметра для GetValue".FormatWith(type.FullName));
		}

		/// <summary>
		/// Считывает запись конфигурации и возвращает результат
		/// </summary>
		/// <param name="cache">Если true - используется результат последней выполненной команды, если это "CONf".</param>
		/// <returns>Запись конфигурации</returns>
		public Data.CONf GetCONf(bool cache = false)
		{
			if (cache)
			{
				var local_last_cmd = last_cmd;
				// last_cmd is copied first because another thread's Command may replace it in the
				// meantime. Offset 4 is used here because the raw message text still starts with
				// "CONf".
				if (local_last_cmd != null && local_last_cmd.request == "CONf" && local_last_cmd.response.ContainsMessageStartsWith("CONf"))
					return Serializer.Unserialize<Data.CONf>(local_last_cmd.response.GetMessageStartsWith("CONf").Text, 4);
			}
			return GetValue<Data.CONf>();
		}

		public bool IsConnected { get { return _conn != null; } }
		public string Port
		{
			get { return _port; }
			// Rebuilds the factory; an open link keeps its transport until the next connect.
			set
			{
				_port = value;
				connection_factory = build_factory(value);
			}
		}

		Func<Transport> build_factory(string port)
		{
			if (string.IsNullOrEmpty(port))
				return null;
			if (port.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase)
				|| port.StartsWith("/dev/tty", StringComparison.InvariantCultureIgnoreCase))
			{
				return () => new Rs232Transport(port)
				{
					PortRate = PortRate
				};
			}
			else
			{
				if (port.StartsWith("tcp://"))
					port = port.Substring("tcp://".Length);
				// A count of 2 splits only at the first colon, so "host:1:2" gives a port part of
				// "1:2", which fails to parse.
				var host_and_port = port.Split(new[] { ':' }, 2);
				switch (host_and_port.Length)
				{
				case 1:
					return () => new TcpTransport(host_and_port[0], 4545);
				case 2:
					ushort tcpport;
					if (ushort.TryParse(host_and_port[1], out tcpport))
						return () => new TcpTransport(host_and_port[0], tcpport);
					break;
				}
				logger.Warn("Указан недопустимый адрес/порт ЭККА");
				return () => { throw new ArgumentException("Недопустимый адрес/порт ЭККА"); };
			}
		}

		public string Username { get; set; }
		public string Password { get; set; }
		/// <summary>
		/// Conf is null until the first handshake succeeds, so reading this before then throws
		/// NullReferenceException.
		/// </summary>
		public string Factory_Number { get { return Conf.Factory_Number; } }
		public int? PortRate { get; set; }

		/// <summary>
		/// Set while a link is up, so every waiter in get_working_connection is released; reset when it goes.
		/// </summary>
		ManualResetEvent connected = new ManualResetEvent(false);
		/// <summary>
		/// The time limit for Open and for the whole probing phase of AutodetectPortAndOpen.
		/// </summary>
		public TimeSpan MaxConnectTime = TimeSpan.FromSeconds(10);	// Время ожидания подключения для Autodetected

		/// <summary>
		/// Cancels and disposes the current transport; unlike Close, it leaves _conn and connected
		/// as they are.
		/// </summary>
		public void Dispose()
		{
			var cts = this.cts;
			if (cts != null)
				cts.Cancel();
			var conn = _conn;
			if (conn is IDisposable)
				((IDisposable)conn).Dispose();
		}

		/// <summary>
		/// Synchronized locks on this instance, as connect does, so autodetection and connect never
		/// run at the same time on one object.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void AutodetectPortAndOpen(params string[] porthints)
		{
			// Hints come first, then the system's port names. Distinct removes repeats and keeps
			// the first occurrence, so hinted ports are probed first.
			var port_list = porthints.Concat(System.IO.Ports.SerialPort.GetPortNames()).Distinct().ToList();
			switch (port_list.Count)
			{
			case 0:
				throw new InvalidOperationException("В системе отсутствуют СОМ-порты для подключения ЭККА");
			case 1:
				Port = port_list[0];
				Open();
				return;
			}

			// если определено несколько портов
			var cts = new CancellationTokenSource();
			// Probes are created unstarted and started one at a time, so the ports are tried in a
			// staggered order.
			var probes = port_list
				.Select(p => new Task<SerialPort>(() => TryOpenAndHandshake(p, this.PortRate ?? 115200, cts.Token), cts.Token))
				.ToList();
			var total_elapsed = System.Diagnostics.Stopwatch.StartNew();
			probes.First().Start();
			// With hints, the first port gets 1000 ms on its own and each later port is started
			// after a further 100 ms. Without hints, the step is always 100 ms.
			var time_factory = porthints.Any() ? new_timeout_factory(1000, 100) : new_timeout_factory(100);
			try
			{
				foreach (var timeout in time_factory)
				{
					var remaining_ms = MaxConnectTime - total_elapsed.Elapsed;
					if (!probes.Any() || remaining_ms <= TimeSpan.Zero)
						throw new InvalidOperationException("Соединение с ЭККА не установлено");
					var tasks = probes.ToArray();
					// Returns -1 when no probe finishes within the step, and then the next
					// unstarted probe is started.
					int idx = Task.WaitAny(tasks, min(timeout, remaining_ms));
					if (idx != -1)
					{
						var task = tasks[idx];
						// A probe that returned null or faulted is dropped. Once the list is
						// empty, the next pass throws.
						if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
						{
							var serial_port = task.Result;
							// Cancels the losing probes, which then close their own ports, before
							// the winning port is reused without a second handshake; a port that
							// another probe has opened by then or opens later is closed here.
							cts.Cancel();
							foreach (var other in probes.Where(t => t != task))
								other.ContinueWith(t => { if (t.Result != null) t.Result.Close(); });
							var conn_cts = new CancellationTokenSource();
							this.cts = conn_cts;
							_conn = connect_rs232_without_handshake(serial_port, conn_cts.Token);
							logger.Debug("InitAuto(): ЭККА подключен, порт {0} ({1})", serial_port.PortName, Environment.OSVersion.Platform == PlatformID.Win32NT ? QueryDosDevice(serial_port.PortName) : null);
							logger.Trace("Время подключения: {0}ms", total_elapsed.ElapsedMilliseconds);
							return;
						}
						else
						{
							logger.Warn("Задача неожиданно завершилась ({0})", task.Status);
							probes.Remove(task);
						}
					}
					else
					{
						var next_task = probes.FirstOrDefault(a => a.Status == TaskStatus.Created);
						if (next_task != null)
							next_task.Start();
					}
				}
			}
			finally
			{
				// Also runs when probing fails or throws, so every running probe gets the signal
				// to stop.
				cts.Cancel();
			}
		}

		static TimeSpan min(TimeSpan t1, TimeSpan t2)
		{
			return t1 < t2 ? t1 : t2;
		}

		/// <summary>
		/// Runs the CONf, model and login handshake on a port that is already open, skipping the
		/// 'U'/READY exchange. Setting Port means that a reconnect reopens this port through the
		/// factory. Publishing the transport is left to the caller.
		/// </summary>
		Rs232Transport connect_rs232_without_handshake(SerialPort serial_port, CancellationToken ct)
		{
			connection_factory = build_factory(serial_port.PortName);
			Port = serial_port.PortName;
			var conn = new Rs232Transport(serial_port);
			conn.RequestSent += a => SendRequest.InvokeIfNotNull(a);
			conn.ResponseReceived += (a, b) => ReceiveResponse.InvokeIfNotNull(a, b);
			try
			{
				var conf = Serializer.Unserialize<Data.CONf>(conn.Command("CONf").GetMessageStartsWith("CONf").Text, 4);
				var model = DetectModelByCONf(conf);
				login(conn, Username, Password, model);
				Conf = conf;
				Model = model;
				// ct belongs to conn_cts from autodetection, so cancelling it stops the reconnect
				// chain.
				conn.ConnectionLost += () => reconnect(conn, ct);
				return conn;
			}
			catch (Exception e)
			{
				logger.Error("Ошибка подключения: {0}: {1}", e.GetType().Name, e.Message);
				if (conn != null)
					conn.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Opens the port with even parity, 8 data bits and 2 stop bits, sets DTR, sends 'U' twice,
		/// and then polls for READY for up to 20 rounds. From the second round on, one more 'U' is
		/// sent before each read. If no READY arrives, the port is disposed and the whole exchange
		/// repeats after 3 seconds. The method returns null only when an exception escapes, for
		/// example on cancellation.
		/// </summary>
		static SerialPort TryOpenAndHandshake(string port, int portrate, CancellationToken ct)
		{
			try
			{
				logger.Trace("TryOpenAndHandshake('{0}')", port);
				ct.ThrowIfCancellationRequested();

				for (;;)
				{
					var sp = new SerialPort(port, portrate, Parity.Even, 8, StopBits.Two);
					try
					{
						sp.Open();
						sp.TurboMode(SerialPortMode.Disable_DataReceived_Event);
						logger.Trace("TryOpenAndHandshake('{0}'): порт открыт", port);
						sp.DtrEnable = true;	// initiate connection to ekkr
						logger.Trace("{0}.Write('U')", port);
						sp.BaseStream.WriteByte((byte)'U');
						ct.Sleep(10);
						logger.Trace("{0}.Write('U')", port);
						sp.BaseStream.WriteByte((byte)'U');
						ct.Sleep(10);

						const int max_count = 20;
						for (int i = 0; i < max_count; ++i)
						{
							if (i != 0)
							{
								logger.Trace("{0}.Write('U')", port);
								sp.BaseStream.WriteByte((byte)'U');
							}
							try
							{
								if (Rs232Transport.try_read_ready(sp, ct, timeout0: 50, timeout1: 30))
								{
									// i + 2 is the number of 'U' bytes sent so far: READY in round
									// 0 logs "UU".
									logger.Trace("TryOpenAndHandshake('{0}'): получено READY после {1}", port, new String('U', i + 2));
									return sp;
								}
							}
							catch (IOException)
							{
								ct.Sleep(20);
							}
						}
						logger.Trace("TryOpenAndHandshake('{0}'): не получено READY", port);
						sp.Dispose(true);
					}
					catch
					{
						sp.Dispose(true);
					}
					ct.Sleep(3000);
				}
			}
			catch
			{
				return null;
			}
		}

		static IEnumerable<TimeSpan> new_timeout_factory(int delay_first, params int[] delay_next)
		{
			// после задержки delay_first начинает циклически выдавать
			// значения из delay_next, повторя последний элемент
			// если delay_next не задано - повторяется delay_first
			// пример: new_timeout_factory(100, 100, 100, 1000)
			// выдаёт значения: 100, 100, 100, 1000, 1000, 1000, 1000, ...
			yield return TimeSpan.FromMilliseconds(delay_first);
			// For new_timeout_factory(1000, 100) the sequence is 1000, 100, 100, …; for
			// new_timeout_factory(100) it is 100, 100, ….
			foreach (var t in delay_next)
				yield return TimeSpan.FromMilliseconds(t);
			TimeSpan delay_next_last = TimeSpan.FromMilliseconds(delay_next.Any() ? delay_next.Last() : delay_first);
			for (;;)
				yield return delay_next_last;
		}

		/// <summary>
		/// Maps a device name to its target path with a 256-character buffer. It returns null and
		/// logs the Win32 error code when the call returns 0. It is only called on Win32NT.
		/// </summary>
		static string QueryDosDevice(string deviceName)
		{
			StringBuilder buf = new StringBuilder(256);
			if (QueryDosDevice(deviceName, buf, buf.Capacity) > 0)
				return buf.ToString();
			logger.Warn("QueryDosDevice: win32 error {0}", Marshal.GetLastWin32Error());
			return null;
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		/// <summary>
		/// Requires that no link exists and that a port is set. It connects on the calling thread
		/// within MaxConnectTime and throws the last error if that time runs out.
		/// </summary>
		public void Open()
		{
			if (_conn != null)
				throw new InvalidOperationException("Соединение с ЭККА уже установлено");
			if (connection_factory == null)
				throw new InvalidOperationException("Не задан порт или адрес подключения");
			var cts = new CancellationTokenSource();
			this.cts = cts;
			connect(MaxConnectTime, cts.Token);
		}

		/// <summary>
		/// An infinite timeout never expires. A zero timeout reports expiry at once, so connect
		/// makes exactly one attempt. A positive timeout fixes its deadline when the function is
		/// created, so 10 s means now plus 10 s. A negative finite timeout throws.
		/// </summary>
		static Func<bool> is_timeout_reached_func(TimeSpan timeout)
		{
			if (timeout == _infinite_)
			{
				return () => false;	// always false
			}
			else if (timeout == TimeSpan.Zero)
			{
				return () => true;	// always true
			}
			else if (timeout > TimeSpan.Zero)
			{
				var deadline = DateTime.UtcNow + timeout;
				return () => DateTime.UtcNow >= deadline;	// calculates each call
			}
			throw new ArgumentException("timeout");
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		void connect(TimeSpan timeout, CancellationToken ct)
		{
			var is_timeout_reached = is_timeout_reached_func(timeout);

			for (;;)
			{
				// A cancelled token ends the loop quietly and leaves no link.
				if (ct.IsCancellationRequested)
					return;
				// Each attempt builds a new transport from the factory and forwards its request
				// and response events.
				var conn = connection_factory();
				conn.RequestSent += a => SendRequest.InvokeIfNotNull(a);
				conn.ResponseReceived += (a, b) => ReceiveResponse.InvokeIfNotNull(a, b);
				try
				{
					// Steps run in the order open, CONf read, model detection, login. Conf and
					// Model change only after login succeeds. _conn is set before connected so
					// that woken waiters find it.
					conn.Open();
					var conf = Serializer.Unserialize<Data.CONf>(conn.Command("CONf").GetMessageStartsWith("CONf").Text, 4);
					var model = DetectModelByCONf(conf);
					login(conn, Username, Password, model);
					Conf = conf;
					Model = model;
					conn.ConnectionLost += () => reconnect(conn, ct);
					_conn = conn;
					connected.Set();	// connected
					Connected.InvokeIfNotNull();
				}
				catch (Exception e)
				{
					logger.Error("Ошибка подключения: {0}: {1}", e.GetType().Name, e.Message);
					if (conn is IDisposable)
						((IDisposable)conn).Dispose();
					// A device rejection is not retried; a SOFTUPAS reply becomes a wrong-password
					// error. Other errors lead to an immediate retry until the deadline, and with
					// an infinite timeout until the token is cancelled.
					var operation_error = e as EkkrOperationErrorException;
					if (operation_error != null)
					{
						// bad password
						if (operation_error.ContainsMessage("SOFTUPAS"))
						{
							throw new EkkrOperationErrorException("Неверный пароль подключения", operation_error);
						}
						throw;
					}
					if (is_timeout_reached())
						throw;
					continue;
				}
				break;
			}
		}

		/// <summary>
		/// Clears _conn and connected so that callers wait, and disposes the lost transport. It
		/// then waits out the cooldown on a pool thread. A cancellation during the wait makes
		/// WaitOne return true, and the reconnect is abandoned.
		/// </summary>
		void reconnect(Transport c, CancellationToken ct)
		{
			connected.Reset();
			_conn = null;
			dispose(c);
			logger.Warn("Переподключение ЭККА");
			if (ct.IsCancellationRequested)
				return;
			var cooldown_time = cooldown(c);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				if (ct.WaitHandle.WaitOne(cooldown_time))
					return;
				try
				{
					// Retries with no deadline; any error that still escapes is only logged, so no
					// further reconnect is scheduled.
					connect(_infinite_, ct);
				}
				catch (Exception e)
				{
					logger.Fatal(e, "Неизвестная ошибка при попытке переподключения к ЭККА: {0}", e);
				}
			});
		}

		/// <summary>
		/// 3 s for serial links, 0.1 s for TCP and 0.42 s for any other transport type.
		/// </summary>
		static TimeSpan cooldown(Transport c)
		{
			if (c is Rs232Transport)
				return TimeSpan.FromSeconds(3);
			if (c is TcpTransport)
				return TimeSpan.FromSeconds(0.1);
			logger.Warn("Неизвестный тип подключения: {0}", c.GetType().Name);
			return TimeSpan.FromSeconds(0.42);
		}

		static void dispose(Transport c)
		{
			var disposable_connection = c as IDisposable;
			if (disposable_connection != null)
				disposable_connection.Dispose();
		}

		/// <summary>
		/// A username over 9 characters is cut to 9 for the listed models. For other models, a
		/// username of exactly 10 characters gets a trailing space, so "abcdefghij" is sent as
		/// "abcdefghij ", and longer names are sent unchanged. An empty or null name is sent as one
		/// space. A null password falls back to the default, and the password is passed through
		/// ForceLength(10) before "UPAS".
		/// </summary>
		static void login(Transport c, string username, string password, Model model)
		{
			string u = username ?? "";
			if (u.Length > 9)
			{
				switch (model)
				{
				case Model.T1:
				case Model.T2:
				case Model.T3:
				case Model.T3plus:
				case Model.T4:
				case Model.T5:
				case Model.T5plus:
				case Model.T6:
					u = u.Substring(0, 9);
					break;
				default:
					if (u.Length == 10)
						u += " ";
					break;
				}
			}
			if (u == "")
				u = " ";
			string p = (password ?? "1111111111").ForceLength(10);
			string cmd = "UPAS" + p + u;
			var response = c.Command(cmd);
			if (!response.IsSuccessful)
				throw new EkkrOperationErrorException(cmd, response);
		}
	}
}
