/*
 * Runs a purchase or refund on a payment terminal, optionally showing a progress form on its own
 * STA thread. The transaction runs in a worker delegate under a lock on the instance while the
 * caller blocks for its result. With a form, the operator must confirm the result, and a refusal
 * voids it. Dispose closes the terminal and form and prints the kept receipt as a second slip.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brivato.Internal.OnlinePayment {
	class OnlinePaymentContext: IDisposable {

		readonly IWin32Window parent_window;
		readonly IPaymentTerminal terminal;
		OnlinePaymentForm form;
		readonly POSPrinter printer;
		/// <summary>
		/// Receipt of the last completed purchase, refund or void; Dispose prints and clears it,
		/// and it stays null after a failed operation.
		/// </summary>
		string receipt=null;

		Thread gui_thread;

		static NLog.Logger logger=NLog.LogManager.GetCurrentClassLogger();

		[DllImport("user32.dll")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId=default(IntPtr));
		[DllImport("kernel32.dll")]
		static extern uint GetCurrentThreadId();

		[DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll", EntryPoint="SetWindowLong")]
		static extern void SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll", EntryPoint="SetWindowLongPtr")]
		static extern void SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		public OnlinePaymentContext(IPaymentTerminal terminal, POSPrinter printer, IWin32Window parent_window) {
			this.parent_window=parent_window;
			this.terminal=terminal;
			this.printer=printer;
		}

		static string GetWindowText(IWin32Window w) {
			var b=new StringBuilder(4000);
			GetWindowText(w.Handle, b, b.Capacity);
			return b.ToString();
		}

		/// <summary>
		/// Index -8 sets the owner window so the form stays above the parent; SetWindowLongPtr is
		/// only exported by 64-bit user32, hence the pointer-size check.
		/// </summary>
		static void SetParentWindow(IWin32Window w, IWin32Window parent) {

			const int GWL_HWNDPARENT=-8;

			if(IntPtr.Size==8) {
				SetWindowLongPtr64(w.Handle, GWL_HWNDPARENT, parent.Handle);
			} else {
				SetWindowLong32(w.Handle, GWL_HWNDPARENT, parent.Handle);
			}
		}

		public TransactionInfo Purchase(decimal amount) {
			return perform_online_transaction(() => terminal.Purchase(amount));
		}

		public TransactionInfo Refund(decimal amount, string RRN) {
			return perform_online_transaction(() => terminal.Refund(amount, RRN));
		}

		static void start_async(Action A) {
			Task.Factory.StartNew(A);
		}

		TransactionInfo perform_online_transaction(Func<TransactionInfo> operation) {

			// Signalled once the form's window handle exists; stays null when no form is built,
			// and every later UI step is then skipped.
			ManualResetEvent handle_created=null;

			// HACK: Не показываем окно оплаты при работе через GBS-сервер
			// Mono answers UserInteractive false always; there a display stands for an operator.
			if(Environment.UserInteractive || Environment.OSVersion.Platform==PlatformID.Unix && Environment.GetEnvironmentVariable("DISPLAY")!=null) {

				form=new OnlinePaymentForm();
				form.StartPosition=parent_window==null? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

				// Cancel runs on a task so the form's thread is not blocked while the terminal
				// handles it.
				form.Cancelled+=() => start_async(terminal.Cancel);

				terminal.StatusChanged += status => {
					this.form.StatusText2=status;
				};

				handle_created=new ManualResetEvent(false);
				form.HandleCreated+=(o, e) => handle_created.Set();
			}

			Func<TransactionInfo> perform=() => {
				lock(this) {
					this.receipt=null;
					if(form!=null) {
						// Waits for the handle so the status setters run only after the GUI thread
						// has created the window.
						handle_created.WaitOne();
						form.StatusText="Оплата через терминал...";
					}

					if(!terminal.IsOpen) {
						if(form!=null) form.StatusText2="Подключение к терминалу...";
						terminal.Open();
					}
					if(form!=null) form.StatusText2="";

					// The slip opened here is closed with the receipt on success, or aborted on
					// any failure before the exception goes up.
					printer.OpenSlip();

					TransactionInfo transaction;
					try {
						transaction=operation();
						this.receipt=transaction.Receipt;
						printer.CloseSlip(transaction.Receipt);
					} catch {
						printer.AbortSlip();
						throw;
					} finally {
						if(form!=null) form.StatusText2="";
					}

					// On refusal the transaction is voided and the void's receipt kept for
					// Dispose; a failed void clears the receipt before rethrowing.
					if(form!=null && !form.AskUserConfirmation("Оплата через терминал завершена."+Environment.NewLine+"Требуется подтверждение оператора")) {
						try {
							Void(transaction);
						} catch {
							this.receipt=null;
							throw ;
						}
						throw new OperationCanceledException();
					}

					return transaction;
				}
			};

			// Runs perform on a worker so this thread can start the GUI loop; EndInvoke then
			// blocks and rethrows any exception from perform.
			var ar=perform.BeginInvoke(null, null);

			if(form!=null) {
				gui_thread=new Thread(delegate() {
					try_enable_visual_styles();
					if(parent_window!=null) SetParentWindow(form, parent_window);
					Application.Run(form);
				});

				gui_thread.SetApartmentState(ApartmentState.STA);
				gui_thread.Start();
			}

			return perform.EndInvoke(ar);
		}

		static void try_enable_visual_styles() {
			try {
				// Visual styles must be set before the thread creates windows; the catch swallows
				// the exception raised when it is too late.
				if(Application.MessageLoop) return;

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
			} catch {

			}
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		public TransactionInfo Void(TransactionInfo tr) {
			if(form!=null) {
				form.StatusText="Отмена транзакции...";
				form.ProgressBarVisible=true;
				form.AcceptButtonVisible=false;
			}

			// The void's receipt replaces the earlier one, so Dispose prints the void slip
			// instead.
			var result=terminal.Void(tr);
			this.receipt=result.Receipt;
			return result;
		}

		public void Dispose() {
			lock(this) {
				terminal.Close();

				if(form!=null) {
					try {
						// If closing through InvokeAction throws, the form is disposed directly.
						form.InvokeAction(delegate { form.Close(); });
					} catch {
						form.Dispose(true);
					}

				}

				// 'if' не излишний: объект может быть заново использован после Dispose
				if(this.receipt!=null) {
					try {
						printer.PrintSlip(this.receipt);
					} catch(Exception e) {
						logger.Error("Ошибка при печати slip#2: {0}", e);
					}
					this.receipt=null;
				}

				// Waits up to one second for the form's message loop to end, then only logs.
				if(gui_thread!=null && !gui_thread.Join(1000)) {
					logger.Warn("Фоновый поток с окном индикации почему-то до сих пор выполняется");
				}

			}
		}

		public DialogResult RetryAbort(string text) {

			// With no form on screen nobody can answer: the print error stands, as after Cancel.
			if(form==null)
				return DialogResult.Cancel;

			// Re-enters itself through InvokeFunc so the message box is shown on the form's thread
			// and owned by the form.
			if(form.InvokeRequired) {
				return form.InvokeFunc(delegate {
					return RetryAbort(text);
				});
			}

			form.Activate();
			return MessageBox.Show(form, text, "Сообщение", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question);
		}
	}
}
