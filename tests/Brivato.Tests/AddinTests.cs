/*
 * Drives the AddIn.FR add-in as a host would, looking methods up by name and calling them with
 * argument arrays whose out slots the add-in fills. One test runs a whole session against this
 * class's own Register fixture and checks the result through M301ManagerApplication. The other
 * checks name lookup, return values and the kept error.
 */
using System.Reflection;
using Microsoft.VisualBasic;
using Xunit;

namespace Brivato.Tests
{
	public class AddinTests : IClassFixture<Register>
	{
		readonly Register register;

		public AddinTests(Register register) { this.register = register; }

		/// <summary>As the host calls the add-in: the method's number by its name, then Call; out values come back in P.</summary>
		static object call(Internal.Wrapper fr, string name, params object[] P)
		{
			// Passing an object[] variable as P hands that same array to Call, so the values Call
			// writes back are visible to the caller.
			return fr.Call(fr.FindMethod(name), P);
		}

		[Fact]
		public void The_add_in_opens_sells_closes_reports_and_disconnects()
		{
			var fr = (Internal.Wrapper)Interaction.CreateObject("AddIn.FR");
			// The null slot receives the connection id that every later call passes first.
			var open = new object[] { "port=" + register.Address + ";operator=Касир;password=1111111111", null };

			Assert.Equal(true, call(fr, "Open", open));
			var id = open[1];
			var check = new object[] { id, true, false, false, null, null };
			Assert.Equal(true, call(fr, "OpenCheck", check));
			Assert.Equal(true, call(fr, "PrintFiscalString", id, "Хліб", 2.0, 12.5, 25.0, 0, 20.0));
			Assert.Equal(true, call(fr, "CloseCheck", id, 25.0, 0.0, 0.0));
			Assert.Equal(true, call(fr, "PrintXReport", id));
			Assert.Equal(true, call(fr, "CashInOutcome", id, 19.99));
			Assert.Equal(true, call(fr, "CashInOutcome", id, -4.35));
			var text = new object[] { id, false, false, false, null, null };
			Assert.Equal(true, call(fr, "OpenCheck", text));
			Assert.Equal(true, call(fr, "PrintNonFiscalString", id, "Дякуємо"));
			Assert.Equal(true, call(fr, "CloseCheck", id, 0.0, 0.0, 0.0));
			Assert.Equal(true, call(fr, "Close", id));

			var app = register.Connect<M301ManagerApplication>();
			Assert.Equal(check[4], app.LastCheckNumber);
			Assert.Equal(text[4], app.LastDocumentNumber);
			// 19.99 and 4.35 appear in hundredths as two 11-digit fields, at offsets 11 and 22 of
			// the cash info.
			Assert.Equal("00000001999" + "00000000435", app.GetCashInfo().Substring(11, 22));	// cash in, cash out
			app.Done();
		}

		[Fact]
		public void Methods_are_found_by_either_name_void_ones_answer_true_and_a_failure_is_kept_for_GetLastError()
		{
			var fr = new Internal.Wrapper();
			var error = new object[] { null };

			// Lookup accepts either name in any case, and GetMethodName with 2 gives the Russian
			// name back.
			Assert.Equal(fr.FindMethod("CloseCheck"), fr.FindMethod("ЗакрытьЧек"));
			Assert.Equal("ЗакрытьЧек", fr.GetMethodName(fr.FindMethod("closecheck"), 2));
			var length = new object[] { "", null };
			Assert.True(fr.HasRetVal(fr.FindMethod("GetLineLength")));
			Assert.Equal(true, call(fr, "GetLineLength", length));
			Assert.Equal(43, length[1]);
			Assert.Equal(0, call(fr, "GetLastError", error));

			// The id "closed" names no connection, so the call throws and the failure is kept for
			// GetLastError, which answered 0 before it.
			Assert.Throws<TargetInvocationException>(() => call(fr, "PrintXReport", "closed"));
			Assert.Equal(1, call(fr, "ПолучитьОшибку", error));
			Assert.Equal("Нет соединения с устройством", error[0]);
		}
	}
}
