namespace Brivato
{
	using Brivato.Internal;
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	/// <summary>Формат<br />
	///   123.456,78<br />
	///   'NNNNNNN'<br />
	///   999x999.999<br />
	///   999x999.999-99.99<br />
	/// </summary>
	/// <see href="http://mfr.ru/files/373-ru.pdf#page=45">СПРАВОЧНИК КОДОВ И ТЕКСТОВЫХ СООБЩЕНИЙ. стр. 45.</see>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class FiscalLine
	{
		private readonly XElement P;

		internal FiscalLine(XElement P)
		{
			this.P = P;
		}

		/// <summary>Цена.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal Price
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				// PRC is in hundredths. When it is missing, the default of 100 gives a price of
				// 1.00.
				return (0.01m * P.AttributeValue("PRC", 100));
			}
		}

		/// <summary>Наименование товара или услуги.</summary>
		/// <value>Returns a <see cref="System.String" /> value.</value>
		public string Name
		{
			get
			{
				return P.AttributeValue("NM", null as string);
			}
		}

		/// <summary>Код. Целое положительное число от 0 (1 для ФЗ-54) до 4294967295. Код по классификатору товаров ОКП.</summary>
		/// <value>Returns a <see cref="System.Int64" /> value.</value>
		public long Code
		{
			get
			{
				return P.AttributeValue<long>("C");
			}
		}

		/// <summary>Номер.</summary>
		/// <value>Returns a <see cref="System.Int32" /> value.</value>
		public int Id
		{
			get
			{
				return P.AttributeValue<int>("N");
			}
		}

		/// <summary>Количество. Целое положительное число от 1 до 999999.999. Дробная часть числа передается с точностью до 3 знака после десятичной точки (опциональный параметр, по умолчанию = 1).</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal Quantity
		{
			get
			{
				var q = P.Attribute("Q");
				// Q is in thousandths, so 1500 means 1.5. When Q is missing, the quantity is one
				// unit.
				return q != null ? decimal.Parse(q.Value) * 0.001m : decimal.One;
			}
		}

		/// <summary>Сумма без скидок или надбавок.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal SumWithoutDiscount
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				return 0.01m * P.AttributeValue<int>("SM");
			}
		}

		/// <summary>Сумма скидки или надбавки. Если это значение больше нуля, то оно рассматривается как скидка, если меньше нуля — как надбавка.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal Discount
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				var id = Id;
				// Discounts (D) and surcharges (S) are sibling elements of this line. Each is tied
				// to the line by NI equal to the line's N attribute.
				var discounts = P.Parent.Elements("D").Where(D => D.AttributeValue<int>("NI") == id).Select(D => D.AttributeValue<int>("SM"));
				var surcharges = P.Parent.Elements("S").Where(S => S.AttributeValue<int>("NI") == id).Select(S => S.AttributeValue<int>("SM"));
				// D totals minus S totals, so a positive value is a discount and a negative value
				// is a surcharge. For example, D 500 and S 200 give 3.00.
				return 0.01m * (discounts.Sum() - surcharges.Sum());
			}
		}

		/// <summary>Сумма с учетом скидки.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal SumWithDiscount
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				// A surcharge is a negative Discount, so subtracting it raises the sum.
				return SumWithoutDiscount - Discount;
			}
		}

		/// <summary>Сумма.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal Sum
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				return SumWithDiscount;
			}
		}

		public override string ToString()
		{
			decimal d = Discount;
			// For a surcharge, the negated amount is printed after "+", so the text never shows
			// "+-".
			return d == decimal.Zero
				? "'{0}' {1:0.00}x{2:0.###}".FormatWith(Name, Price, Quantity)
				: d > decimal.Zero
					? "'{0}' {1:0.00}x{2:0.###}-{3:0.00}".FormatWith(Name, Price, Quantity, d)
					: "'{0}' {1:0.00}x{2:0.###}+{3:0.00}".FormatWith(Name, Price, Quantity, -d);
		}
	}
}
