using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Brivato.Tests
{
	/// <summary>
	/// Receipts opened by OpenCheckEx/OpenReturnCheckEx: paid through the payment terminal emulator,
	/// whose form a task here answers as the operator would, or deferred until the close.
	/// </summary>
	[Collection("Alone")]
	public class PaymentTerminalTests : IClassFixture<Register>
	{
		readonly Register register;
		readonly StringWriter sent = new StringWriter();

		public PaymentTerminalTests(Register register)
		{
			this.register = register;
			register.Device.Log = TextWriter.Synchronized(sent);
		}

		/// <summary>
		/// Makes the call while an operator answers the payment form: whenever a form shows a control
		/// of the given text, the button named by press is clicked, until the call returns, for at
		/// most two minutes.
		/// </summary>
		static int Operate(Func<int> call, Func<Control, bool> when, string press)
		{
			var result = Task.Run(call);
			for (var until = DateTime.Now.AddMinutes(2); !result.Wait(100) && DateTime.Now < until; )
				try
				{
					foreach (var form in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.GetType().Name == "OnlinePaymentForm"))
					{
						var controls = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Concat(new[] { c })).ToArray();
						if (!controls.Any(when))
							continue;
						form.Invoke((Action)((Button)controls.First(c => c.Text == press)).PerformClick);
						Thread.Sleep(1000);
					}
				}
				catch (InvalidOperationException) { }	// a form opened or closed meanwhile
			Assert.True(result.IsCompleted, "Нет ответа на окно оплаты");
			return result.Result;
		}

		[Fact]
		public void A_card_payment_through_the_emulator_closes_the_receipt_with_its_RRN_and_slip()
		{
			var app = register.Connect<M301ManagerApplication>();
			var before = app.LastCheckNumber;
			app.PaymentTerminal = "Emulator";

			Assert.Equal(1, app.OpenCheckEx(null, true));
			Assert.Equal(2500, app.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101));
			Assert.Equal(1, app.AddPayment(2500, 2));
			Assert.Equal(2500, Operate(app.CloseCheck, c => c.Text == "Подтвердить" && c.Visible, "Подтвердить"));

			Assert.Equal(before + 1, int.Parse(app.GetCheckResult().Split(';')[0]));
			var log = sent.ToString();
			// sales 25.00, no returns, 25.00 in payment form 2, then the emulator's RRN
			Assert.Contains("COMP0000002500" + "0000000000" + "0000000000" + "0000002500" + "0000000000" + "0000000000" + "456 ", log);
			// the terminal's slip goes out before the receipt, and its copy after
			Assert.Equal(2, log.Split('\n').Count(l => l.Contains("TEXT000") && l.Contains("Purchase(25.00)")));
			app.Done();
		}

		[Fact]
		public void A_deferred_receipt_reaches_the_register_only_at_the_close()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, app.OpenReturnCheckEx(null, false));
			Assert.Equal(3999, app.FiscalLine("Молоко", 1, 3999, 0, 1, 0, 102));
			Assert.Equal(1, app.AddPayment(3999, 2));
			Assert.DoesNotContain("Молоко", sent.ToString());
			Assert.Equal(3999, app.CloseCheck());

			var result = app.GetCheckResult().Split(';');
			Assert.Equal(3999, int.Parse(result[5]));
			app.Done();
		}

		[Fact]
		public void A_payment_cancelled_on_the_form_leaves_no_closed_receipt()
		{
			var app = register.Connect<M301ManagerApplication>();
			var before = app.LastCheckNumber;
			app.PaymentTerminal = "Emulator";

			Assert.Equal(1, app.OpenCheckEx(null, true));
			Assert.Equal(1250, app.FiscalLine("Хліб", 1, 1250, 0, 1, 0, 101));
			Assert.Equal(1, app.AddPayment(1250, 1));
			Assert.Equal(0, Operate(app.CloseCheck, c => c.Text.StartsWith("[Эмулятор]"), "Отмена"));

			Assert.EndsWith(new OperationCanceledException().Message, app.LastErrorMessage);
			Assert.Equal(before, app.LastCheckNumber);
			Assert.DoesNotContain("COMP", sent.ToString());
			app.Done();
		}

		[Fact]
		public void Without_a_form_a_receipt_that_fails_to_print_voids_the_card_payment_and_gives_the_registers_error()
		{
			var app = register.Connect<M301ManagerApplication>();
			app.OpenCheck();
			app.FiscalLine("Хліб", 1, 1250, 0, 1, 0, 101);
			app.CloseCheck();
			app.PaymentTerminal = "Emulator";

			Assert.Equal(1, app.OpenCheckEx(null, true));
			Assert.Equal(1250, app.FiscalLine("Батон", 1, 1250, 0, 1, 0, 101));	// article 101 is sold as Хліб
			Assert.Equal(1, app.AddPayment(1250, 2));
			var display = Environment.GetEnvironmentVariable("DISPLAY");
			Environment.SetEnvironmentVariable("DISPLAY", null);
			try { Assert.Equal(0, app.CloseCheck()); }
			finally { Environment.SetEnvironmentVariable("DISPLAY", display); }

			Assert.Equal("SOFTDIFART", app.LastErrorCode);	// the register's error comes back once the payment is voided
			app.AbortCheck();
			app.Done();
		}
	}
}
