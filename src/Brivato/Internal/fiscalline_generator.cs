using System;
using Brivato.EKKR;

namespace Brivato.Internal
{
	class fiscalline
	{
		public string Command { get; set; }
		public decimal Sum { get; set; }

		public static implicit operator string(fiscalline fl)
		{
			if (fl == null)
				return null;
			return fl.Command;
		}

		public override string ToString()
		{
			return Command;
		}
	}

	abstract class fiscalline_generator
	{
		private readonly IEkkrConfig config;
		public fiscalline_generator(IEkkrConfig config)
		{
			this.config = config;
		}

		protected abstract string generate(НаправлениеЧека dir, string GoodsName, decimal sum, decimal price, int Qty, bool делимость
			                      , int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue);

		protected taxes_config taxes_config { get { return config.Taxes; } }

		public fiscalline Generate(
			  НаправлениеЧека dir // возврат или продажа
			, string GoodsName // название товара
			, int Qty // количество
			, int Price // цена - мил
			, int GoodsDividual // штучно или весовой
			, int Tax1Index // первая ставка
			, int Tax2Index // вторая ставка
			, int Article // номер отдела
			, int DiscountDirection = -1 // -1 - без скидки, 0 - скидка, 1 - наценка
			, string DiscountName = null // название скидки
			, int DiscountValue = 0 // значение скидки
		)
		{
			//validate taxes
			if ((Tax1Index != 0 && !taxes_config.IsDefined(Tax1Index)) || (Tax2Index != 0 && !taxes_config.IsDefined(Tax2Index)))
			{
				throw new CustomErrorCodeException("INVALIDTAX", "Недопустимая налоговая ставка для артикула '" + GoodsName + "'");
			}

			bool code_гд = GoodsDividual != 0;
			// A nonzero Qty counts thousandths for divisible goods (1500 means 1.5) and whole
			// units otherwise; zero Qty is taken as one unit.
			var quantity = Qty != 0 // если кол-во не ноль то
				? code_гд // выбираем что у нас: делимый или нет
				  ? Qty * .001m
				  : Qty
				: 1m; // если кол-во нулевое то равно единице (очевидно!)
			// Price is in hundredths, so 1999 gives 19.99.
			var price = Price * .01m; // переводим цену в копейки из мил 

			// важно округлить до копейки, чтобы сумма была корректная на чеке
			var sum = Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
			// A line that rounds to zero, such as 0.001 times 0.01, is rejected before any command
			// is built.
			if (sum == 0)
			{
				// пресекаю заранее, незачем ехать на ккр с нулевой суммой
				throw new InvalidOperationException("Сумма по товарной позиции не может быть нулевой: '{0}'"
					.FormatWith(GoodsName));
			}


			// A negative discount value is rejected only when a discount or markup is actually
			// requested.
			if (DiscountValue < 0)
			{
				if (DiscountDirection.In(0, 1))
					throw new ArgumentOutOfRangeException("Недопустимая сумма скидки");
			}

			/** выполняем полезную работу */
			var cmd = generate(dir, GoodsName, sum, price, Qty, code_гд, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
			return new fiscalline { Command = cmd, Sum = sum, };
		}

		protected static string fmt(string fmt, params object[] parameters)
		{
			return string.Format(EkkrFormatProvider.Instance, fmt, parameters);
		}
	}
}
