/*
 * Prints a fiscal receipt whose non-cash part is paid through a card terminal. Each added line and
 * the final close check that the receipt holds only sales or only returns. On close the non-cash
 * amount is checked against the receipt total, charged or refunded through an OnlinePaymentContext
 * tied to a detected parent window, and then the fiscal receipt is closed. If printing fails, the
 * user may retry after the register gets CANC, or abort, which voids the card transaction and
 * rethrows. VFTransactionInfo adds cheque, amount and session fields to the terminal result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Activator = System.Activator;
using Convert = System.Convert;
using Exception = System.Exception;
using InvalidOperationException = System.InvalidOperationException;
using NotSupportedException = System.NotSupportedException;
using OperationCanceledException = System.OperationCanceledException;
using Type = System.Type;
// ReSharper disable InconsistentNaming

using Brivato.EKKR;

namespace Brivato.Internal.OnlinePayment
{
	using NLog;

	class VFTransactionInfo : TransactionInfo
	{
		public string Cheque_No { get; set; }

		public string Amount { get; set; }

		public string SessionNo { get; set; }
	}

	class fiscal_check_with_online_payment : fiscal_check_deferred
	{
		readonly IPaymentTerminal terminal;

		readonly IntPtr parent_window;

		readonly POSPrinter printer;

		[DllImport("user32.dll")]
		static extern IntPtr GetForegroundWindow();

		[StructLayout(LayoutKind.Sequential)]
		public struct GUITHREADINFO
		{
			public int cbSize;
			public int flags;
			public IntPtr hwndActive;
			public IntPtr hwndFocus;
			public IntPtr hwndCapture;
			public IntPtr hwndMenuOwner;
			public IntPtr hwndMoveSize;
			public IntPtr hwndCaret;
			public Rectangle rcCaret;
		}

		[DllImport("user32.dll")]
		static extern Boolean GetGUIThreadInfo(uint idThread, out GUITHREADINFO lpgui);

		[DllImport("user32.dll")]
		static extern IntPtr GetActiveWindow();

		public fiscal_check_with_online_payment(Connection ekkr, IEkkrConfig config, IPaymentTerminal terminal, POSPrinter printer, string DepartmentName, IntPtr parent_window_handle, ref string return_check_number)
			: base(ekkr, config, DepartmentName, ref return_check_number)
		{
			this.terminal = terminal;
			this.printer = printer;
			this.parent_window = parent_window_handle;
		}

		/// <summary>
		/// Yields candidates lazily: the given handles, the foreground window, the foreground
		/// thread's active and focus windows, then the process main window. The caller stops at the
		/// first non-zero handle, so later Win32 calls run only when earlier candidates are zero.
		/// </summary>
		static IEnumerable<IntPtr> detect_parent_window(params IntPtr[] head)
		{
			foreach (var hwnd in head)
				yield return hwnd;

			// user32 is there only on Windows; elsewhere the given handles are all there is.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				yield break;

			yield return GetForegroundWindow();
			
			// cbSize must hold the structure size before the call; thread id 0 asks about the
			// foreground thread.
			var gtinfo = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
			GetGUIThreadInfo(0, out gtinfo);
			
			yield return gtinfo.hwndActive;
			yield return gtinfo.hwndFocus;
			yield return Process.GetCurrentProcess().MainWindowHandle;
		}

		protected override int add_fiscal_line(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
		{
			// Passing true counts the line being added, so the check fails before a line of the
			// opposite direction enters the receipt.
			throwIfMultipleDirections(true);
			return base.add_fiscal_line(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
		}

		protected override void close_check_internal()
		{
			throwIfMultipleDirections(false);

			// With no non-cash payment the receipt closes normally and the terminal is not used.
			if (payments[2] == 0 && payments[1] == 0 && payments[3] == 0)
			{
				logger.Warn("Чек для оплаты через платёжный терминал почему-то содержит нулевую сумму безналичной оплаты. Закрытие чека без терминала");
				base.close_check_internal();
				return;
			}

			if (new[] { payments[1], payments[2], payments[3] }.Count(p => p != 0) > 1)
				throw new InvalidOperationException("Не допускается указание более одной безналичной формы оплаты в чеке с оплатой через платёжный терминал");

			// An RRN is accepted only on a return, where Refund uses it to name the original card
			// transaction.
			if (позиций_реализации != 0 && !string.IsNullOrEmpty(RRN))
				throw new InvalidOperationException("Нельзя задать RRN при оплате через терминал");

			var purchase = позиций_реализации > 0;

			// Payments are in hundredths: payments[2] = 15050 gives 150.50. The checks above leave
			// at most one of the three non-zero.
			var noncash_pay = (decimal)(payments[1] + payments[2] + payments[3]) * 0.01m;
		
			// Taxes charged on top are added to the sale or return sum, so the card payment may
			// cover them too.
			var total = (purchase) ?
				this.Sum + (decimal)СуммаНаложеныхНалоговРеализации * 0.01m :
				this.SumReturn + (decimal)СуммаНаложеныхНалоговВозврата * 0.01m;
			
			if (noncash_pay > total)
				throw new InvalidOperationException("Cумма оплаты через терминал безналичной оплаты превышает общую сумму чека");

			// FirstOrDefault gives IntPtr.Zero when every candidate is zero.
			var hwnd = detect_parent_window(parent_window).FirstOrDefault(b => b != IntPtr.Zero);

			using (var op_ctx = new OnlinePaymentContext(terminal, printer, (Win32Window)hwnd))
			{
				var payment_info = purchase ?
					op_ctx.Purchase(noncash_pay) :
					op_ctx.Refund(noncash_pay, RRN);

				// The receipt closes with the RRN of the card transaction that paid it; the
				// caller's RRN (a refund's original) comes back when it does not close.
				var caller_rrn = RRN;
				RRN = payment_info.RRN;

				// The card is already charged, so a printing failure does not simply throw: Retry
				// sends the register CANC and closes again, while any other answer voids the card
				// transaction and rethrows the printing error with its stack.
				for(;;)
				{
					try
					{
						base.close_check_internal();
						break;
					}
					catch (Exception ex)
					{
						var action = op_ctx.RetryAbort("Ошибка при печати чека на ЭККА: " + ex.Message);
						switch (action)
						{
							case DialogResult.Retry:
								ekkr.FailSafeCommand("CANC");
								continue;
							default:
								RRN = caller_rrn;
								op_ctx.Void(payment_info);
								throw;
						}
					}
				}
			}
		}

		void throwIfMultipleDirections(bool add_current_direction)
		{
			// Two sale lines present and a return line being added give sale_count 2 and
			// return_count 1, which throws.
			var sale_count = позиций_реализации + (add_current_direction && ТекущееНаправлениеЧека == НаправлениеЧека.Реализация ? 1 : 0);
			var return_count = позиций_возврата + (add_current_direction && ТекущееНаправлениеЧека == НаправлениеЧека.Возврат ? 1 : 0);

			if (sale_count != 0 && return_count != 0)
				throw new NotSupportedException("Не поддерживается печать чеков с квитанцией платёжного терминала, в котором одновременно присутствует реализация и возврат");
		}
	}
}
