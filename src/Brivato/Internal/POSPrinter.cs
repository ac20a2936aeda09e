/*
 * Drives slip printing on the register over a Connection. OpenSlip cancels any open text document
 * and starts a slip with SLPB. print_slip sends each receipt line as a TEXT000 command and then
 * prints with PRTX. PrintSlip opens the slip itself, while CloseSlip expects OpenSlip to have been
 * called first. PrinterMessageQueue collects the responses to one request and hands them out with
 * a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Brivato.EKKR;

namespace Brivato.Internal
{
	internal sealed class POSPrinter
	{
		private readonly Connection ekkr;
		public POSPrinter(Connection ekkr)
		{
			this.ekkr = ekkr;
		}

		/// <summary>
		/// Opens, fills and prints the slip in one call.
		/// </summary>
		public void PrintSlip(string receipt)
		{
			print_slip(receipt, false);
		}

		public void AbortSlip()
		{
			ekkr.FailSafeCommand("CANC");
		}

		public void OpenSlip()
		{
			ekkr.FailSafeCommand("CTXT");
			ekkr.Command("SLPB");
		}
		/// <summary>
		/// Requires an earlier OpenSlip, because the slip is not opened here.
		/// </summary>
		public void CloseSlip(string receipt)
		{
			print_slip(receipt, true);
		}

		private void print_slip(string receipt, bool do_not_open_document = false)
		{
			if(receipt != null)
			{
				// Splitting on '\r' and '\n' with RemoveEmptyEntries drops every blank line, so
				// blank lines in the receipt are not printed.
				string[] lines = receipt.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				if (!do_not_open_document)
					OpenSlip();
				try
				{
					if (lines.Any())
					{
						int longest_line = lines.Max(a => a.Length);
						// Centring example: with a limit of 40 and a longest line of 30, padding
						// is 10, so every line gets 5 leading spaces. A line at or over the limit
						// gets no padding.
						int padding = Consts.MaxLineLength - longest_line;
						string pad = new string(' ', padding > 0 ? padding / 2 : 0);
						foreach (string s in lines)
							ekkr.Command("TEXT000" + pad + s);
					}
				}
				catch (EkkrConnectionException)
				{
					// On a connection failure, the half-built slip is cancelled and the error is
					// rethrown, so PRTX is not sent. Other exceptions skip this cancel.
					ekkr.FailSafeCommand("CANC");
					throw;
				}


				// Sent even when the receipt had no non-empty lines.
				ekkr.Command("PRTX");

			}
			else
				throw new ArgumentNullException("Нельзя распечатать пустой чек");
		}

		internal void PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode)
		{
			string command = CommandBuilder.PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, Barcode);
			ekkr.Command(command);
		}

		internal void FreeTextLine(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage)
		{
			string command = CommandBuilder.FreeTextLine(PlaceBeforeFiscalPart, PrintOnJornal, UseBoldStyle, TextMessage);
			ekkr.Command(command);
		}
	}

	/// <summary>
	/// One instance per request. Enqueue is fed from the response side, and DequeueOrNull is read
	/// by the caller.
	/// </summary>
	internal class PrinterMessageQueue
	{
		private readonly ConcurrentQueue<ResponseMessage> responses = new ConcurrentQueue<ResponseMessage>();
		private readonly AutoResetEvent wh = new AutoResetEvent(false);
		/// <summary>
		/// Once a READY response has arrived, DequeueOrNull stops waiting and returns only what is
		/// already queued.
		/// </summary>
		private volatile bool got_READY;
		public readonly string Request;
		public PrinterMessageQueue(string request)
		{
			Request = request;
		}

		public void Enqueue(ResponseMessage rs)
		{
			responses.Enqueue(rs);
			if (rs.Text == "READY")
				got_READY = true;
			wh.Set();
		}

		public string DequeueOrNull(int TimeoutMilliseconds)
		{
			ResponseMessage rs;
			if (responses.TryDequeue(out rs))
				return rs.Text;

			// READY may have been enqueued after the first look, so the queue is looked at once more.
			if (got_READY)
				return responses.TryDequeue(out rs) ? rs.Text : null;

			// The event auto-resets and is set once per Enqueue, so after a wake-up the queue is
			// re-checked; a wake-up left by a response already read waits again.
			while (wh.WaitOne(TimeoutMilliseconds))
				if (responses.TryDequeue(out rs))
					return rs.Text;

			// Returns null when the queue is empty after a timeout.
			return null;
		}
	}
}
