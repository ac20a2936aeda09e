using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Brivato.Internal.OnlinePayment
{
	/// <summary>
	/// Shows a card payment while it runs: two status lines and a progress bar, a button that cancels
	/// the payment and, once it is done, one that confirms it. Its members may be called from any thread.
	/// </summary>
	class OnlinePaymentForm : Form
	{
		readonly Label status = new Label { Dock = DockStyle.Top, Height = 28 };
		readonly Label status2 = new Label { Dock = DockStyle.Top, Height = 28 };
		readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee };
		readonly Button accept = new Button { Text = "Подтвердить", Visible = false, AutoSize = true };
		readonly Button cancel = new Button { Text = "Отмена", AutoSize = true };
		readonly ManualResetEvent answered = new ManualResetEvent(false);
		volatile bool confirmed;

		public event Action Cancelled;

		public OnlinePaymentForm()
		{
			Text = "Оплата через платёжный терминал";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ClientSize = new Size(380, 130);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
			buttons.Controls.AddRange(new Control[] { cancel, accept });
			Controls.AddRange(new Control[] { buttons, progress, status2, status });
			accept.Click += (o, e) => answer(true);
			// Before the payment is done the button cancels it; afterwards it refuses the result.
			cancel.Click += (o, e) => { if (accept.Visible) answer(false); else Cancelled?.Invoke(); };
			FormClosed += (o, e) => answer(false);
		}

		void answer(bool ok)
		{
			confirmed = ok;
			answered.Set();
		}

		void ui(Action a)
		{
			if (InvokeRequired) Invoke(a); else a();
		}

		public string StatusText { set { ui(() => status.Text = value); } }

		public string StatusText2 { set { ui(() => status2.Text = value); } }

		public bool ProgressBarVisible { set { ui(() => progress.Visible = value); } }

		public bool AcceptButtonVisible { set { ui(() => accept.Visible = value); } }

		/// <summary>
		/// Shows the text with the confirm button and waits for the operator: true when confirmed.
		/// </summary>
		public bool AskUserConfirmation(string text)
		{
			answered.Reset();
			ui(() =>
			{
				status.Text = text;
				progress.Visible = false;
				accept.Visible = true;
				accept.Focus();
			});
			answered.WaitOne();
			return confirmed;
		}

		public new void Dispose(bool disposing) => base.Dispose(disposing);
	}
}
