using System.Linq;
using Xunit;

namespace Brivato.Tests
{
	public class ReceiptTests : IClassFixture<Register>
	{
		readonly Register register;

		public ReceiptTests(Register register) { this.register = register; }

		/// <summary>The CCAS field of that index: 0 start, 1 in, 2 out, 3 received, 4 paid out, 5 rest, 6 card in.</summary>
		static long cash(M301ManagerApplication app, int field) { return long.Parse(app.GetCashInfo().Substring(11 * field, 11)); }

		[Fact]
		public void A_sale_with_discounts_and_two_payment_forms_closes_with_the_registers_totals()
		{
			var app = register.Connect<M301ManagerApplication>();
			var before = app.LastCheckNumber;
			var form7 = app.GetExtendedPaymentTotals(7)[0];

			Assert.Equal(1, app.OpenCheck("Відділ 1"));
			Assert.Equal(2500, app.FiscalLine("Хліб", 2, 1250, 0, 1, 0));
			Assert.Equal(55.00m, app.FiscalLine("Сир твердий", "Сир", 0.5m, 120.00m, 55.00m, 20.00m, "Знижка", null, FiscalLineOptions.Divisible));
			Assert.Equal(2700, app.FiscalLineEx("Пиво", 1, 3000, 0, 1, 6, null, 0, "Знижка", 300));
			Assert.Equal(54, app.LastLineTaxes);
			Assert.Equal(1, app.AddDiscount(200, "На чек", 1));
			Assert.Equal(10500, app.CheckSum);
			Assert.Equal(3, app.FiscalLines);
			Assert.Equal(1, app.AddPayment(3000, 1, 7));

			Assert.Equal(10554, app.CloseCheck());
			var result = app.GetCheckResult().Split(';').Select(int.Parse).ToArray();
			Assert.Equal(new[] { before + 1, 10500, 54 }, result.Take(3));
			Assert.Equal(form7 + 3000, app.GetExtendedPaymentTotals(7)[0]);
			app.Done();
		}

		[Fact]
		public void Returns_close_with_the_returned_total()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, app.SetReturnCheckNumberStr("1,2"));
			Assert.Equal(1, app.OpenCheck());
			Assert.Equal(3999, app.FiscalLine("Молоко", 1, 3999, 0, 1, 0));
			Assert.Equal(1, app.SetCurrentCheckDirection(1));
			Assert.Equal(2500, app.FiscalLine("Хліб", 2, 1250, 0, 1, 0));
			Assert.Equal(2500, app.CheckReturnSum);
			Assert.Equal(1499, app.CloseCheck());
			Assert.Equal(2500, int.Parse(app.GetCheckResult().Split(';')[5]));

			Assert.Equal(1, app.SetReturnCheckNumber(1));
			Assert.Equal(1, app.OpenReturnCheck());
			Assert.Equal(1250, app.FiscalLine("Хліб", 1, 1250, 0, 1, 0));
			Assert.Equal(0, app.CheckSum);
			Assert.Equal(12.50m, app.CloseCheck(0, 12.50m));
			app.Done();
		}

		[Fact]
		public void An_advance_is_taken_then_settled_then_refunded()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, app.ОткрытьЧекАвансовогоПлатежа());
			Assert.Equal(1, app.AdvanceLine("Торт", 50000, 2));
			Assert.Equal(1, app.СтрокаАвансовогоПлатежа("Свічки", 1999, 1.5m));
			Assert.Equal(1, app.ПечатьИтоговойСуммыЗаказа("Замовлення 17"));
			Assert.Equal(1, app.УчётПлатежа(30000, app.Аванс, "Аванс", 1));
			Assert.Equal(30000, app.CloseCheck());

			Assert.Equal(1, app.OpenAdvanceCompletionCheck());
			Assert.Equal(100000, app.FiscalLine("Торт", 2, 50000, 0, 1, 0));
			Assert.Equal(1, app.AdjustTotals(-30000, app.Advance, "Аванс", 1));
			Assert.Equal(70000, app.CloseCheck());

			Assert.Equal(1, app.OpenAdvanceReturnCheck());
			Assert.Equal(1, app.AdjustTotals(10000, app.Advance, "Повернення авансу", 1));
			Assert.Equal(10000, app.CloseCheck());
			Assert.Equal(10000, int.Parse(app.GetCheckResult().Split(';')[5]));
			app.Done();
		}

		[Fact]
		public void A_transfer_receipt_is_printed_by_the_register()
		{
			var app = register.Connect<M301ManagerApplication>();
			var before = app.LastCheckNumber;

			Assert.Equal(OperationResult.Success, app.OpenTransferReceipt(TransferReceiptDirection.Send, "Переказ коштів"));
			Assert.Equal(OperationResult.Success, app.SetTransferSender("Іваненко Іван", "1234567890", "ПриватБанк", "305299", "UA213223130000026007233566001"));
			Assert.Equal(OperationResult.Success, app.SetTransferReceiver("ТОВ Ромашка", "12345678"));
			Assert.Equal(OperationResult.Success, app.SetTransferAmount(100000, 0));
			Assert.Equal(OperationResult.Success, app.SetTransferFee(1500, 1));
			Assert.Equal(OperationResult.Success, app.SetTransferPayment(0, "Система", "TX-42"));
			Assert.Equal(1, app.FreeTextLine(0, 0, 0, "Комісія 1,5%"));
			app.FreeTextLine("Дякуємо!");
			Assert.Null(app.LastErrorMessage);
			Assert.Equal(1, app.ClearFreeTextLines());
			Assert.Equal(OperationResult.Success, app.CloseTransferReceipt(true));

			Assert.Equal(before + 1, app.LastCheckNumber);
			app.Done();
		}

		[Fact]
		public void Cash_goes_in_and_out_but_not_beyond_what_the_drawer_holds()
		{
			var app = register.Connect<M301ManagerApplication>();
			long into = cash(app, 1), out_ = cash(app, 2);

			Assert.Equal(1, app.MoveCash(0, 50000, "Розмін"));
			Assert.Equal(1, app.MoveCash(1, 20000, "Інкасація"));
			Assert.Equal(new[] { into + 50000, out_ + 20000 }, new[] { cash(app, 1), cash(app, 2) });
			app.Done();
		}

		[Fact]
		public void Arguments_outside_their_declared_ranges_are_refused()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(0, app.FiscalLine("Хліб", 1, -100, 0, 1, 0));
			Assert.Contains("Price=-100", app.LastErrorMessage);
			Assert.Equal(0, app.MoveCash(2, 100));
			Assert.Contains("MoveDirection=2", app.LastErrorMessage);
			Assert.Equal(OperationResult.Error, app.SetTransferAmount(1000, 9));
			Assert.Contains("tax1=9", app.LastErrorMessage);
			Assert.Equal(0, app.AddDiscount(0));
			Assert.Contains("sum=0", app.LastErrorMessage);
			Assert.Equal(0, app.SetVirtualPrinterKeyPosition(5));
			Assert.Contains("p=5", app.LastErrorMessage);

			app.OpenCheck();
			Assert.Equal(0, app.FiscalLine("Хліб", 1, 100, 0, 9, 0));
			Assert.Equal("INVALIDTAX", app.LastErrorCode);
			Assert.Equal(0, app.SetCurrentCheckDirection(2));
			Assert.Equal(0, app.AdjustTotals(100, 7));
			Assert.Equal(0, app.CheckSum);
			app.AbortCheck();
			app.Done();
		}

		[Fact]
		public void A_second_receipt_does_not_open_while_one_is_open()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, app.OpenCheck());
			Assert.Equal(0, app.OpenCheck());
			Assert.Contains("не закрыт предыдущий", app.LastErrorMessage);
			Assert.Equal(OperationResult.Error, app.OpenTransferReceipt(TransferReceiptDirection.Receive, "Переказ"));

			Assert.Equal(1, app.AbortCheck());
			Assert.Equal(1, app.OpenCheck());
			app.AbortCheck();
			app.Done();
		}

		[Fact]
		public void Cashless_amounts_go_to_the_slots_the_code_documents()
		{
			var app = register.Connect<M301ManagerApplication>();
			var card = cash(app, 6);

			// CloseCheckEx(cash, безнал2, безнал1, безнал3): безнал1 is slot 1, the card slot
			app.OpenCheck();
			app.FiscalLine("Хліб", 1, 1250, 0, 1, 0);
			Assert.Equal(1250, app.CloseCheckEx(0, 300, 200, 0));
			Assert.Equal(card + 200, cash(app, 6));

			// CloseCheck(cash, безнал1, безнал2): the same slot
			app.OpenCheck();
			app.FiscalLine("Хліб", 1, 1250, 0, 1, 0);
			Assert.Equal(12.50m, app.CloseCheck(0, 2.00m, 3.00m));
			Assert.Equal(card + 400, cash(app, 6));

			// one slot carries one extended form at a time
			app.OpenCheck();
			app.FiscalLine("Хліб", 1, 1250, 0, 1, 0);
			Assert.Equal(1, app.AddPayment(100, 1, 12));
			Assert.Equal(0, app.AddPayment(100, 1, 13));
			Assert.Contains("Недопустимая комбинация форм оплаты", app.LastErrorMessage);
			app.AbortCheck();
			app.Done();
		}
	}
}
