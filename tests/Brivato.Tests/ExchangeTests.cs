using System;
using System.Linq;
using Xunit;

namespace Brivato.Tests
{
	public class ExchangeTests : IClassFixture<Register>
	{
		readonly Register register;

		public ExchangeTests(Register register) { this.register = register; }

		[Fact]
		public void Currencies_rates_a_buy_a_sale_a_summary_and_a_service_operation_go_through_the_register()
		{
			var fx = register.Connect<ForeignExchange>();
			Assert.Equal(OperationResult.Success, fx.SetCurrencies(new Currency(CurrencyCode.USD), new Currency(978, "EUR", "Євро")));
			Assert.Equal(new[] { "USD", "EUR" }, fx.GetCurrencies().Select(c => c.LiteralCode));
			Assert.Equal(OperationResult.Success, fx.SetExchangeRate(CurrencyCode.USD, 41.2m, 41.8m, 41.5m));
			Assert.Equal(OperationResult.Success, fx.УстановитьКурс(CurrencyCode.EUR, 44.1m, 44.95m, 44.5m));
			var eur = fx.ПолучитьКурс(CurrencyCode.EUR);
			Assert.Equal(new[] { 44.1m, 44.95m, 44.5m }, new[] { eur.Buy, eur.Sell, eur.Reg });
			var before = fx.LastCheckNumber;

			// the register takes the national sum only at its own rate: buy 41.2, sell 44.95
			Assert.Equal(OperationResult.Success, fx.Покупка(100m, CurrencyCode.USD, 4120m));
			Assert.Equal(OperationResult.Success, fx.RegisterExchange(OperationType.Sale, 50m, CurrencyCode.EUR, 2247.5m));
			Assert.Equal(before + 2, fx.LastCheckNumber);

			Assert.Equal(OperationResult.Success, fx.OpenSummary());
			Assert.Equal(OperationResult.Success, fx.AddSummaryItem(OperationType.Buy, 100m, CurrencyCode.USD, 4120m, 41.2m, DateTime.Today, 3));
			Assert.Equal(OperationResult.Success, fx.CloseSummary());
			Assert.Equal(OperationResult.Success, fx.OpenServiceOperation(ServiceOperationType.Incass));
			Assert.Equal(OperationResult.Success, fx.AddServiceOperationItem(1000m));
			Assert.Equal(OperationResult.Success, fx.AddServiceOperationItem(50m, CurrencyCode.USD));
			Assert.Equal(OperationResult.Success, fx.CloseServiceOperation());
			fx.Done();
		}

		[Fact]
		public void An_unknown_currency_gives_the_registers_error()
		{
			var fx = register.Connect<ForeignExchange>();
			Assert.Equal(OperationResult.Success, fx.SetCurrencies(CurrencyCode.USD));

			Assert.Equal(OperationResult.Error, fx.Продажа(10m, CurrencyCode.GBP, 520m));
			Assert.Equal("SOFTNOTAV", fx.LastErrorCode);
			fx.ThrowExceptionsOnError = true;
			Assert.Throws<InvalidCurrencyException>(() => fx.GetExchangeRates(CurrencyCode.GBP));
			fx.Done();
		}
	}
}
