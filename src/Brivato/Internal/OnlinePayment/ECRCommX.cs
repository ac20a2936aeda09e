/*
 * Drives a card payment terminal through the late-bound ECRCommX.BPOS1Lib COM server, and offers
 * an emulator that fakes the same IPaymentTerminal. The COM object is created on first use.
 * Purchase, Refund and Void each start a driver command, then poll LastResult in wait until it
 * finishes or fails, raising StatusChanged as progress text changes. Purchase and Refund then send
 * Confirm, and all three fetch the receipt. Open, Close, Dispose and transactions lock the
 * instance, but Cancel does not, so another thread can set a flag that turns the driver's
 * resulting error into OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceModel.Configuration;
using System.Threading;
// ReSharper disable InconsistentNaming

using Activator = System.Activator;
using Convert = System.Convert;
using InvalidOperationException = System.InvalidOperationException;
using NotSupportedException = System.NotSupportedException;
using OperationCanceledException = System.OperationCanceledException;
using Type = System.Type;


namespace Brivato.Internal.OnlinePayment
{
	using System.Reflection;

	using NLog;

	class ECRCommX : IDisposable, IPaymentTerminal
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Shared by every instance, so the ProgID is resolved once; volatile makes a type resolved
		/// on one thread visible to others.
		/// </summary>
		private static volatile Type type;

		public string Port { get; set; }

		public int Bitrate { get; set; }

		public int Merchant_id { get; set; }

	    /// <summary>
	    /// ExecutionAndPublication lets only one thread run the factory. A factory-based Lazy
	    /// caches a thrown exception, so once the server is missing every later access on this
	    /// instance throws again.
	    /// </summary>
	    private readonly Lazy<comobject> lazy_com_obj = new Lazy<comobject>(
	        () =>
	        {
	            if (ECRCommX.type == null)
	                ECRCommX.type = Type.GetTypeFromProgID("ECRCommX.BPOS1Lib");

	            if (ECRCommX.type == null)
	                throw new COMException("СОМ-сервер ECRCommX.BPOS1Lib недоступен (вероятно, в системе не установлен компонент для работы с терминалом)");

	            return new comobject(Activator.CreateInstance(type));
	        },
	        LazyThreadSafetyMode.ExecutionAndPublication);

	    private object rcw { get { return this.lazy_com_obj.Value.rcw; } }

		private IComMethod method { get { return this.lazy_com_obj.Value; } }

		private IComProperty property { get { return this.lazy_com_obj.Value; } }

		public ECRCommX()
		{
			this.Merchant_id = 1;
			this.Bitrate = 115200;
		}

		public ECRCommX(TerminalConfig pt)
			: this()
		{
			this.Port = pt.Port;
			if (pt.Bitrate.HasValue)
				Bitrate = pt.Bitrate.Value;
		}

		/// <summary>
		/// Turns "COM3" into 3. The prefix check is case-sensitive, so "com3" throws
		/// InvalidOperationException, while "COM" or "COMx" reach int.Parse and throw
		/// FormatException.
		/// </summary>
		private static int get_port_number(string port)
		{
			if (port.StartsWith("COM"))
				return int.Parse(port.Substring(3));

			throw new InvalidOperationException("Недопустимый порт");
		}

		public bool IsOpen { get; private set; }

		public void Open()
		{
			lock (this)
			{
				method["SetErrorLang"].Invoke(2);

				// With no port configured the driver searches for the terminal itself at the
				// configured bit rate.
				if (string.IsNullOrEmpty(Port))
					method["CommOpenAuto"].Invoke(Bitrate);
				else
					method["CommOpen"].Invoke(get_port_number(Port), Bitrate);

				IsOpen = true;
			}
		}
		
		public void Close()
		{
			lock (this)
			{
				// On an instance that is not open the driver call is skipped, so Close can be
				// called twice.
				if (IsOpen)
					method["CommClose"].Invoke();

				IsOpen = false;
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				// The IsValueCreated check keeps Dispose from creating the COM object just to
				// release it; Close runs first so the port shuts before the wrapper goes.
				if (this.lazy_com_obj.IsValueCreated)
				{
                    this.Close();
                    this.lazy_com_obj.Value.Dispose();
				}
			}
		}

		int _aborting_internal;

		bool aborting
		{
			// Reading swaps in 0, so each read both tests and clears the flag and a Cancel is seen
			// once.
			get { return Interlocked.Exchange(ref _aborting_internal, 0) == 1; }
			set { Interlocked.Exchange(ref _aborting_internal, value ? 1 : 0); }
		}

		/// <summary>
		/// Returns true on completion; on error throws ECRCommXException, or
		/// OperationCanceledException after a Cancel, unless throw_on_error is false, when it
		/// returns false without reading the cancel flag. No time limit applies: the loop ends only
		/// on LastResult 0 or 1.
		/// </summary>
		bool wait(bool throw_on_error = true)
		{
			string last_msg = null;
			Stopwatch sw = Stopwatch.StartNew();

			try
			{
				for (int i = 1;; i++)
				{
					int res = Convert.ToInt32(this.property["LastResult"]);
					logger.Trace("{1}. last_result={0}", res, i);

					switch (res)
					{
						case 0: // Выполнение команды завершено. 
							return true;
						case 1: // Ошибка выполнения команды (LastErrorCode - код ошибки). 
							if (!throw_on_error)
								return false;

							int code = Convert.ToInt32(this.property["LastErrorCode"]);

							if (aborting)
								throw new OperationCanceledException();

							// Code 4 carries a host response code, so the message reports that
							// instead of the driver description; ResponseCode is set only here.
							if (code == 4)
							{
								// Если ответ не получен, то LastResponseCode = 10 (Reversal processed successfully), если транзакция была проведена успешно
								var response_code = (ISO8583_ResponseCode)Convert.ToInt32(this.property["ResponseCode"]);

								throw new ECRCommXException("Ошибка при работе с терминалом: " + response_code) { ErrorCode = code, ResponseCode = response_code };
							}
							else
							{
								var error_description = (string)this.property["LastErrorDescription"];
								throw new ECRCommXException("Ошибка при работе с терминалом: " + error_description) { ErrorCode = code };
							}
						case 2: // Выполнение команды продолжается. LastErrorCode – код оповещения о статусе. Для получения текста некоторых сообщений см. п.5.3. 
							var cur_msg = (string)this.property["LastStatMsgDescription"];
							// StatusChanged fires once per distinct non-empty message,
							// synchronously on the polling thread.
							if (last_msg != cur_msg)
							{
								last_msg = cur_msg;

								var h = StatusChanged;
								if (h != null && cur_msg != null && cur_msg != "")
									h(cur_msg);
							}
							// Polls every 20 ms while the command runs; unknown states below are
							// polled again without a pause.
							Thread.Sleep(20);
							break;
						default:
							logger.Warn("Неизвестное состояние терминала: LastResult = {0}", res);
							break;
					}
				}
			}
			finally
			{
				logger.Trace("time: {0}", sw.Elapsed);
			}
		}

		public event Action<string> StatusChanged;

		/// <summary>
		/// Runs a driver command and confirms it; run_unconfirmed below runs one without confirmation, as used
		/// for Void.
		/// </summary>
		ECRCommXTransactionInfo run_transaction(string memberName, params object[] args)
		{
			// Invokes the named driver method on the live COM object by late binding and runs it
			// with confirmation.
			var rcw = this.rcw;
			var type = rcw.GetType();
		
			Action cmd = () => type.InvokeMember(memberName, BindingFlags.InvokeMethod, null, rcw, args);
		
			return run_transaction(cmd, true);
		}

		// ReSharper disable once InconsistentNaming
		ECRCommXTransactionInfo run_unconfirmed(string memberName, params object[] args)
		{
			var rcw = this.rcw;
			var type = rcw.GetType();
		
			Action cmd = () => type.InvokeMember(memberName, BindingFlags.InvokeMethod, null, rcw, args);
		
			return run_transaction(cmd, false);
		}

		ECRCommXTransactionInfo run_transaction(Action cmd, bool confirm = true)
		{
			lock (this)
			{
				// Clears a Cancel left from an earlier command so it cannot turn this command's
				// failure into a cancellation.
				aborting = false;

				cmd();
				wait();

				// Read after the command finishes and before Confirm; the unboxing cast needs
				// InvoiceNum to arrive as a boxed uint.
				var payment_info = new ECRCommXTransactionInfo
				{
					InvoiceNumber = (uint)property["InvoiceNum"],
					AuthCode = (string)property["AuthCode"],
					RRN = (string)property["RRN"],
				};

				if (confirm)
				{
					logger.Debug("Confirm()");
					method["Confirm"].Invoke();
					wait();
				}

				payment_info.Receipt = get_receipt();

				return payment_info;
			}
		}

		string get_receipt()
		{
			method["ReqCurrReceipt"].Invoke();
			// A failed receipt request yields null instead of throwing, since the payment itself
			// already went through.
			if (wait(false))
			{
				var receipt = (string)property["Receipt"];
				if (receipt != null && receipt != "")
					return receipt;
			}

			return null;
		}

		public void Cancel()
		{
			logger.Debug("Cancel()");

			// Set before the driver Cancel so that wait already reads the resulting error as a
			// cancellation.
			aborting = true;
			method["Cancel"].Invoke();
		}

		TransactionInfo IPaymentTerminal.Purchase(decimal amount)
		{
			return this.Purchase(amount);
		}

		public TransactionInfo Purchase(decimal amount, decimal add_amount = 0)
		{
			logger.Debug("Purchase({0}, {1})", amount, add_amount);
			// Amounts go in kopecks, e.g. 125.40 becomes 12540; a sub-kopeck amount throws before
			// the driver is called.
			return run_transaction("Purchase", convert.to_коп(amount), convert.to_коп(add_amount), Merchant_id);
		}

		public TransactionInfo Refund(decimal amount, string RRN)
		{
			logger.Debug("Refunc({0}, '{1}')", amount, RRN);

			return run_transaction("Refund", convert.to_коп(amount), 0, Merchant_id, RRN);
		}

		public TransactionInfo Void(TransactionInfo orig)
		{
			logger.Debug("Void({0})", orig);
			// Sends only the original invoice number, unconfirmed; orig must come from this class
			// or the cast throws.
			return run_unconfirmed("Void", ((ECRCommXTransactionInfo)orig).InvoiceNumber, Merchant_id);
		}

		public void CheckConnection()
		{
			logger.Debug("CheckConnection()");
			method["CheckConnection"].Invoke(Merchant_id);
			wait(true);
		}
	}

	class ECRCommXException : Exception
	{
		public ECRCommXException(string error_message)
			: base(error_message)
		{ }

		public int ErrorCode { get; internal set; }

		/// <summary>
		/// Meaningful only when ErrorCode is 4; otherwise it keeps the default, code 0.
		/// </summary>
		public ISO8583_ResponseCode ResponseCode { get; internal set; }
	}

	// debug
	class Emulator : IPaymentTerminal
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		CancellationTokenSource cts;

		public TransactionInfo Purchase(decimal amount)
		{
			logger.Debug("Purchase({0:N2})", amount);

			emulate(1000, "Раздупляюсь", "Устанавливаю связь", "Снимаю бабло", "Отключаюсь");

			var ti = new TransactionInfo();

			ti.AuthCode = "123";
			ti.Receipt = "Purchase({0:N2})\r\nslip line 1".FormatWith(amount);
			ti.RRN = "456";

			return ti;
		}

		/// <summary>
		/// Each call makes a new token source, so Cancel reaches only the latest operation; a
		/// cancelled wait throws OperationCanceledException. Four statuses at 1000 ms make Purchase
		/// take about four seconds.
		/// </summary>
		void emulate(int delay, params string[] statuses)
		{
			this.cts = new CancellationTokenSource();

			foreach (var s in statuses)
			{
				logger.Debug("Emulator.Status: {0}", s);

				OnStatusChanged("[Эмулятор] " + s);

				if (this.cts.Token.WaitHandle.WaitOne(delay))
					throw new OperationCanceledException();
			}
		}

		private void OnStatusChanged(string s)
		{
			StatusChanged.InvokeIfNotNull(s);
		}

		public TransactionInfo Refund(decimal amount, string RRN)
		{
			logger.Debug("Refund({0:N2}, '{1}')", amount, RRN);

			emulate(1000, "Раздупляюсь", "Устанавливаю связь", "Возвращаю бабло", "Отключаюсь");
			
			var ti = new TransactionInfo();

			ti.AuthCode = "123";
			ti.Receipt = "Refund({0:N2})\r\nslip line 1\r\n orig RRN={1}".FormatWith(amount, RRN);
			ti.RRN = "456";

			return ti;
		}

		public event Action<string> StatusChanged;
		
		public TransactionInfo Void(TransactionInfo orig)
		{
			logger.Debug("Void({0})", orig);
			
			emulate(100, "Раздупляюсь", "Устанавливаю связь", "Отменяю транзакцию", "Отключаюсь");
			
			var ti = new TransactionInfo();

			ti.AuthCode = "123";
			ti.Receipt = "Void({0})\r\nslip line 1\r\n".FormatWith("???");
			ti.RRN = "456";

			return ti;
		}

		public void Cancel()
		{
			logger.Debug("Cancel()");

			// Before any operation has run cts is null and nothing is cancelled.
			Thread.Sleep(500);

			var cts = this.cts;
			if (cts != null)
				cts.Cancel();
		}

		public bool IsOpen { get; private set; }

		public void Open()
		{
			logger.Debug("Open()");
			OnStatusChanged("Opening...");
			Thread.Sleep(1000);
			IsOpen = true;
		}

		public void Close()
		{
			logger.Debug("Close()");
			IsOpen = false;
		}

		public void CheckConnection()
		{ }
	}
}
