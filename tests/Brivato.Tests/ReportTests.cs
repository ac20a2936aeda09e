/*
 * Tests the reports, the shifts, the business day, settlement and non-fiscal printing against one
 * shared register. Each test gets an application from `register.Connect`, drives it and ends with
 * `Done`. `sell` makes a one-line cash receipt that several tests need first. `wait` polls the
 * asynchronous operations until they finish. `queued` reads the register's count of unsent
 * documents.
 */
using System;
using System.Threading;
using Xunit;

namespace Brivato.Tests
{
	/// <summary>
	/// xUnit creates one `Register` for the whole class and passes it to every test, so register
	/// state carries over from test to test.
	/// </summary>
	public class ReportTests : IClassFixture<Register>
	{
		readonly Register register;

		public ReportTests(Register register) { this.register = register; }

		static void sell(M301ManagerApplication app)
		{
			Assert.Equal(1, app.OpenCheck());
			// `FiscalLine` returns the line's amount: quantity 1 × price 1250 = 1250, which is
			// also the receipt total that `CloseCheck` returns.
			Assert.Equal(1250, app.FiscalLine("Хліб", 1, 1250, 0, 1, 0, 101));
			Assert.Equal(1250, app.CloseCheck());
		}

		static void wait(Func<bool> done)
		{
			// Polls at most 100 times at 50 ms, about five seconds, then asserts once more, so a
			// timeout fails the test rather than passing silently.
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(50);
			Assert.True(done());
		}

		/// <summary>The documents not yet sent to the tax office, as the register counts them.</summary>
		static int queued(M301ManagerApplication app)
		{
			// Parses the passthrough reply as a TLV and reads the first four bytes of its value as
			// an `Int32` in machine byte order.
			return BitConverter.ToInt32(new Internal.TLV(app.PassthroughGetValue("MDMD270100")).Value, 0);
		}

		[Fact]
		public void The_reports_print_and_the_async_Z_report_finishes_in_the_background()
		{
			var app = register.Connect<M301ManagerApplication>();
			sell(app);
			Assert.Equal(1, app.XReport());
			Assert.Equal(1, app.PeriodicalFiscalReport(1, 1));
			Assert.Equal(1, app.PeriodicalFiscalReportDate(DateTime.Today.AddDays(-1), DateTime.Today));
			Assert.Equal(1, app.PeriodicalFiscalReportEx(1, 1, false));
			Assert.Equal(1, app.PeriodicalFiscalReportDateEx(DateTime.Today, DateTime.Today, true));
			Assert.Equal(1, app.ArticleReport());
			Assert.Equal(1, app.DiscountReport());
			Assert.Equal(OperationResult.Success, app.PrintExtendedPaymentsReport());
			Assert.Equal(1, app.XReportAsync());
			Assert.Equal(1, app.ZReportAsync());
			// The Z report runs in the background, so the test polls until the day shows as
			// closed.
			wait(() => app.GetBusinessDayState() == BusinessDayState.Closed);
			Assert.Equal(1, app.PrintZeroZReport());
			// A zero Z report leaves the business day opened.
			Assert.Equal(BusinessDayState.Opened, app.GetBusinessDayState());
			app.Done();
		}

		[Fact]
		public void A_Z_report_closes_the_shift_and_the_next_receipt_opens_the_next()
		{
			var app = register.Connect<M301ManagerApplication>();
			sell(app);
			// Captured before the Z report; the Z report raises it by one, and the next receipt
			// leaves it unchanged.
			var z = app.NextZNumber;

			Assert.Equal(1, app.ZReport());
			Assert.Equal(BusinessDayState.Closed, app.GetBusinessDayState());
			Assert.Equal(z + 1, app.NextZNumber);
			sell(app);
			Assert.Equal(BusinessDayState.Opened, app.GetBusinessDayState());
			Assert.Equal(z + 1, app.NextZNumber);
			app.Done();
		}

		[Fact]
		public void The_business_day_opens_closes_and_settles()
		{
			var app = register.Connect<M301ManagerApplication>();
			// The register is shared, so an earlier test may have left the day open; closing it
			// first makes the next open a real transition.
			if (app.GetBusinessDayState() == BusinessDayState.Opened)
				Assert.Equal(1, app.CloseBusinessDay());
			Assert.Equal(1, app.OpenBusinessDay());
			// Opening a day that is already open still returns 1.
			Assert.Equal(1, app.OpenBusinessDay());
			Assert.Equal(BusinessDayState.Opened, app.GetBusinessDayState());
			Assert.Equal(1, app.ConfigureAutoSettlement(30));
			Assert.True(app.GetTimeToPendingLock() > 0);
			// With no settlement running, abort just reports `Idle`.
			Assert.Equal(SettlementState.Idle, app.AbortSettlementAsync());
			Assert.Equal(1, app.CloseBusinessDayAsync());
			wait(() => app.GetBusinessDayState() == BusinessDayState.Closed);

			Assert.Equal(1, app.SettlementAsync());
			wait(() => app.SettlementState != SettlementState.Running);
			// After the wait, abort reports the finished outcome instead of stopping anything.
			Assert.Equal(SettlementState.CompletedSuccessfully, app.AbortSettlementAsync(true));
			Assert.Equal(1, app.Settlement());
			app.Done();
		}

		[Fact]
		public void Settlement_empties_the_registers_queue_in_rounds()
		{
			var app = register.Connect<M301ManagerApplication>();
			// Eleven null checks push the queue past ten, so one `Settlement` call must empty more
			// than that.
			for (int i = 0; i < 11; i++)
				Assert.Equal(1, app.NullCheck());
			Assert.True(queued(app) > 10);

			Assert.Equal(1, app.Settlement());
			Assert.Equal(0, queued(app));
			app.Done();
		}

		[Fact]
		public void Non_fiscal_documents_print_and_count()
		{
			var app = register.Connect<M301ManagerApplication>();
			sell(app);
			var before = app.LastDocumentNumber;

			Assert.Equal(1, app.OpenTextDocument());
			Assert.Equal(1, app.FreeTextLine(0, 0, 1, "Рядок"));
			app.FreeTextLine("Широкий", true);
			Assert.Equal(1, app.CloseTextDocument(0));
			Assert.Equal(1, app.ClearFreeTextLines());
			Assert.Equal(1, app.PrintSlip("Слип\r\n\r\nКінець"));
			Assert.Equal(1, app.NullCheck());
			Assert.Equal(1, app.CheckCopy());
			Assert.Equal(1, app.Feed(2));
			Assert.Equal(1, app.CutAndBeep(1, 1));
			Assert.Equal(1, app.OpenCashBox());
			// The test expects exactly four of the calls above to raise the document number.
			Assert.Equal(before + 4, app.LastDocumentNumber);
			app.Done();
		}

		[Fact]
		public void Out_of_range_arguments_and_a_slip_in_a_receipt_are_refused()
		{
			var app = register.Connect<M301ManagerApplication>();

			// Refused arguments return 0 rather than throwing.
			Assert.Equal(0, app.CutAndBeep(1, 2));
			Assert.Equal(0, app.PeriodicalFiscalReport(0, 1));
			Assert.Equal(0, app.ConfigureAutoSettlement(-1));
			Assert.Contains("minutes", app.LastErrorMessage);

			Assert.Equal(1, app.OpenCheck());
			Assert.Equal(0, app.PrintSlip("Слип"));
			// Aborting the receipt keeps an open check from reaching later tests.
			Assert.Equal(1, app.AbortCheck());
			app.Done();
		}
	}
}
