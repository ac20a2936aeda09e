using System;
using System.IO;
using Xunit;

namespace Brivato.Tests
{
	[Collection("Alone")]
	public class ErrorTests : IClassFixture<Register>
	{
		readonly Register register;

		public ErrorTests(Register register) { this.register = register; }

		[Fact]
		public void The_registers_refusal_gives_its_code_and_the_next_success_clears_the_message()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(0, app.PeriodicalFiscalReport(5, 2));
			Assert.Equal("SOFTPARAM", app.LastErrorCode);
			Assert.StartsWith("Ошибка при работе с ЭККА: ", app.LastErrorMessage);
			Assert.Equal(1, app.Feed(1));
			Assert.Null(app.LastErrorMessage);
			app.Done();
		}

		[Fact]
		public void A_bad_argument_is_refused_before_the_register_with_the_calls_signature()
		{
			var app = register.Connect<M301ManagerApplication>();
			app.VerboseErrorMessages = true;
			var sent = new StringWriter();
			register.Device.Log = TextWriter.Synchronized(sent);

			Assert.Equal(0, app.Feed(-1));
			register.Device.Log = null;

			Assert.DoesNotContain("FEED", sent.ToString());
			Assert.Equal("Ошибка при выполнении вызова M301Manager.Application.Feed(-1): "
				+ "Недопустимое значение параметра при вызове метода Feed (LinesToFeed=-1)", app.LastErrorMessage);
			app.Done();
		}

		[Fact]
		public void ThrowExceptionsOnError_hands_the_exception_to_the_caller()
		{
			var app = register.Connect<M304ManagerApplication>();
			app.ThrowExceptionsOnError = true;

			Assert.Throws<InvalidOperationException>(() => app.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101));
			app.Done();
		}

		[Fact]
		public void LogFile_leaves_the_runs_calls_in_the_file()
		{
			var path = Path.GetTempFileName();
			var app = new M301ManagerApplication { ShowErrorMessages = 0, LogFile = path };
			app.Init(register.Address);
			app.PeriodicalFiscalReport(5, 2);
			app.Done();
			app.LogFile = null;

			var log = File.ReadAllText(path);
			File.Delete(path);
			Assert.Matches(@"(?m)^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d\d\|Debug\|вызов: Init\(", log);
			Assert.Contains("|Error|Ошибка при выполнении вызова M301Manager.Application.PeriodicalFiscalReport(5, 2)", log);
			Assert.Contains("|Debug|вызов отработан: Done() = 1", log);
		}
	}
}
