/*
 * Tests connecting through both start classes, a password the register rejects, and a two-line
 * receipt total. One test starts and stops a local test device to show that an `Open` and the
 * commands waiting on an unreachable link all finish once a device listens on that port.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Brivato.Tests
{
	public class StartTests : IClassFixture<Register>
	{
		readonly Register register;

		public StartTests(Register register) { this.register = register; }

		[Fact]
		public void Both_start_classes_connect_and_disconnect()
		{
			var m301 = new M301ManagerApplication { ShowErrorMessages = 0 };
			Assert.Equal(1, m301.Init(register.Address));
			// Connecting through `M301ManagerApplication` still reports `M304` hardware.
			Assert.Equal(Hardware.M304, m301.Hardware);
			Assert.Equal(1, m301.Done());

			var m304 = new M304ManagerApplication { ShowErrorMessages = 0 };
			Assert.Equal(1, m304.InitEx(register.Address, "Касир", "1111111111"));
			Assert.True(m304.GetPrinterSerialNumber().Length > 0);
			Assert.Equal(1, m304.Disconnect());

			var opened = new M301ManagerApplication { ShowErrorMessages = 0 };
			Assert.True(opened.Open(register.Address));
			opened.Close();
		}

		[Fact]
		public async Task Every_command_waiting_for_the_link_goes_on_once_it_is_up()
		{
			// Starting and then stopping a device yields a port that nothing is listening on yet.
			var device = new EkkrDevice.Device();
			device.Start();
			var port = device.Port;
			device.Stop();
			var conn = new EKKR.Connection { Port = "127.0.0.1:" + port, MaxConnectTime = TimeSpan.FromSeconds(30) };
			// `Open` blocks until it connects or `MaxConnectTime` runs out, so it runs on its own
			// long-running thread.
			var open = Task.Factory.StartNew(conn.Open, TaskCreationOptions.LongRunning);
			// The pauses let `Open` and all three commands be waiting before the device comes up.
			Thread.Sleep(500);
			var commands = Enumerable.Range(0, 3).Select(_ => Task.Factory.StartNew(() => conn.Command("GLCN"), TaskCreationOptions.LongRunning)).ToArray();
			Thread.Sleep(500);

			device = new EkkrDevice.Device(port);
			device.Start();
			var all = Task.WhenAll(commands.Append(open));
			// Racing against a ten-second delay makes a hang fail the test instead of blocking it.
			Assert.Same(all, await Task.WhenAny(all, Task.Delay(10000)));
			await all;
			conn.Close();
			device.Stop();
		}

		[Fact]
		public void A_wrong_password_gives_the_registers_error()
		{
			var app = new M301ManagerApplication { ShowErrorMessages = 0 };

			// The rejected password makes `Init` return 0 and leaves the register's code in
			// `LastErrorCode`.
			Assert.Equal(0, app.Init(register.Address, null, "2222222222"));
			Assert.Equal("SOFTUPAS", app.LastErrorCode);
		}

		[Fact]
		public void A_cash_receipt_of_two_lines_closes_with_the_registers_total()
		{
			var app = register.Connect<M301ManagerApplication>();
			var before = app.LastCheckNumber;

			Assert.Equal(1, app.OpenCheck());
			// 2 × 1250 = 2500, and 2500 + 3999 = 6499 for `CheckSum`.
			Assert.Equal(2500, app.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101));
			Assert.Equal(3999, app.FiscalLine("Молоко", 1, 3999, 0, 1, 0, 102));
			Assert.Equal(6499, app.CheckSum);
			var total = app.CloseCheck();

			Assert.Equal(6499, total);
			// Field 0 is the new check number, `before` + 1, and field 1 is the total.
			var result = app.GetCheckResult().Split(';');
			Assert.Equal(before + 1, int.Parse(result[0]));
			Assert.Equal(6499, int.Parse(result[1]));
			Assert.Contains("total=\"6499\"", app.GetCheckResultXML());
			app.Done();
		}
	}
}
