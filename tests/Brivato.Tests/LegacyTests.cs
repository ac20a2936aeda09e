using System;
using System.IO;
using System.Reflection;
using Castle.DynamicProxy;
using Xunit;

namespace Brivato.Tests
{
	public class LegacyTests : IClassFixture<Register>
	{
		readonly Register register;

		public LegacyTests(Register register) { this.register = register; }

		/// <summary>
		/// The old Init takes only a port number ("COMn", serial): the maria_internal behind the class's
		/// proxy is connected to the stand-in by address instead; every later call goes through the class.
		/// </summary>
		dynamic connected(object maria301)
		{
			var proxy = (IProxyTargetAccessor)maria301.GetType().GetField("proxy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(maria301);
			var target = typeof(Internal.proxy_interceptor).GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);
			((Internal.maria_internal)target.GetValue(proxy.GetInterceptors()[0])).Init(register.Address, "Касир", null, false, "Tests");
			return maria301;
		}

		[Theory]
		[InlineData(typeof(Obsolete.M301Manager.Maria301))]
		[InlineData(typeof(Obsolete.M301ManagerPlus.Maria301))]
		public void Each_Maria301_sells_and_closes_a_cash_receipt(Type type)
		{
			var m = connected(Activator.CreateInstance(type));
			m.SetShowErrorMessages(0);

			m.OpenCheck("1");
			Assert.Equal(2500, m.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101));
			Assert.Equal(2500, m.GetCheckSum());
			Assert.Equal(2500, m.CloseCheck());
			Assert.Equal(2500, int.Parse(m.GetCheckResult().Split(';')[1]));
			m.Done();
		}

		[Fact]
		public void The_obsolete_interfaces_move_cash_and_close_with_payments()
		{
			var app = register.Connect<M301ManagerApplication>();

			Assert.Equal(1, ((Obsolete.M301Manager.IM301Manager)app).MoveCash(0, 10000));
			app.OpenCheck();
			app.FiscalLine("Хліб", 2, 1250, 0, 1, 0, 101);
			Assert.Equal(2500, ((Obsolete.M301ManagerPlus.IM301Manager)app).CloseCheckEx(2000, 500, 0, 0));
			Assert.Equal(2500, int.Parse(app.GetCheckResult().Split(';')[1]));
			app.Done();
		}

		[Fact]
		public void A_call_with_fewer_arguments_gets_the_rest_as_defaults_and_errors_as_exceptions()
		{
			var log = new StringWriter();
			register.Device.Log = log;
			var m = new Obsolete.M301Manager.Maria301();
			connected(m);
			m.SetShowErrorMessages(0);

			m.MoveCash(0, 1500);
			Assert.Contains("CAIOO0000001500 =>", log.ToString());
			m.OpenCheck("1");
			m.FiscalLine("Хліб", 1, 1000, 0, 1, 0, 101);
			Assert.Equal(1000, m.CloseCheckEx(1000, 0, 0, 0));

			var e = Assert.ThrowsAny<ArgumentException>(() => m.MoveCash(0, -1));
			Assert.Equal("Ошибка при работе с ЭККА: " + e.Message, m.GetLastErrorMessage());
			register.Device.Log = null;
			m.Done();
		}
	}
}
