using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brivato.Tests
{
	public class JournalTests : IClassFixture<Register>
	{
		readonly Register register;

		public JournalTests(Register register) { this.register = register; }

		[Fact]
		public void The_journal_reads_back_receipts_cash_and_the_z_report()
		{
			var app = register.Connect<M301ManagerApplication>();
			app.OpenCheck();
			app.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101);
			app.FiscalLine("Молоко", 1, 3999, 0, 1, 0, 102);
			app.CloseCheck();
			app.OpenCheck();
			app.FiscalLine("Сир", 1, 5000, 0, 1, 0, 103);
			app.AddPayment(2000, 1);
			app.CloseCheck();
			Assert.Equal(1, app.MoveCash(0, 10000, "Розмін"));
			Assert.Equal(1, app.ZReport());

			var docs = new List<XMLDocument>();
			for (var d = app.КСЕФ.FindFirst(DateTime.Today); d != null; d = app.Journal.FindNext())
				docs.Add(d);
			docs = docs.Skip(docs.Count - 4).ToList();

			var first = (FiscalCheck)docs[0];
			var second = (FiscalCheck)docs[1];
			Assert.Equal(DocumentType.FiscalCheck, first.DocumentType);
			Assert.Equal(second.Number - 1, first.Number);
			Assert.Equal(2, first.Count);
			Assert.Equal("Молоко", first[2].Name);
			Assert.Equal(25.00m, first[1].Sum);
			Assert.Equal(2m, first[1].Quantity);
			Assert.Equal(64.99m, first.Sum);
			Assert.Equal(64.99m, first.Cash);
			Assert.Equal(30.00m, second.Cash);
			Assert.Equal(20.00m, second.Payments[1]);
			var cash = (CashOperationDocument)docs[2];
			Assert.Equal(DocumentType.CashInDocument, cash.DocumentType);
			Assert.Equal(100.00m, cash.Sum);
			var z = (ZReportDocument)docs[3];
			Assert.Equal(2, z.FiscalCheckCount);
			Assert.Equal(94.99m, z.SaleTotals[0]);
			Assert.Equal(20.00m, z.SaleTotals[1]);
			Assert.True(z.Id > cash.Id && cash.Id > second.Id);
			app.Done();
		}

		[Fact]
		public void No_document_gives_null_a_date_may_be_a_string_and_search_takes_a_range()
		{
			var app = register.Connect<M301ManagerApplication>();
			app.MoveCash(0, 500, null);
			var journal = app.КЛЭФ;

			Assert.Null(journal.FindFirst(DateTime.Today.AddDays(1)));
			Assert.Null(journal.FindFirst("no date"));
			Assert.StartsWith("Ошибка", app.LastErrorMessage);
			Assert.StartsWith("<DAT", journal.FindFirstXML(DateTime.Today.ToString("yyyy-MM-dd")));

			var all = journal.Search(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).ToList();
			Assert.Equal(5.00m, ((CashOperationDocument)all.Last()).Sum);
			Assert.Empty(journal.Search(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), true));
			Assert.Empty(journal.Search(DateTime.Now.AddMinutes(1), DateTime.Today.AddDays(1)));
			app.Done();
		}

		[Fact]
		public void A_document_of_an_unknown_kind_keeps_its_number_and_time_and_a_line_code_may_reach_the_unsigned_maximum()
		{
			var doc = XMLDocument.Parse("<DAT DI=\"42\"><C T=\"5\"/><TS>20240102030405</TS></DAT>");
			var check = (FiscalCheck)XMLDocument.Parse("<DAT DI=\"43\"><C T=\"0\"><P N=\"1\" C=\"4294967295\" NM=\"Хліб\" SM=\"100\"/></C></DAT>");

			Assert.Equal(DocumentType.Unknown, doc.DocumentType);
			Assert.Equal(42, doc.Id);
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), doc.Timestamp);
			Assert.Equal(4294967295L, check[1].Code);
		}
	}
}
