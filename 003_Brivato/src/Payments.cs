namespace Brivato
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	/// <summary>
	/// Представляет коллекцию сумм оплат для документов.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class Payments : IEnumerable<decimal>
	{
		private readonly Dictionary<int, int> D;

		private Payments(Dictionary<int, int> D)
		{
			this.D = D;
		}

		/// <summary>
		/// Сумма оплаты для указанного типа оплаты. Если оплат этого типа нет, возвращается 0.
		/// </summary>
		/// <param name="type">A <see cref="System.Int32" /> value. Ключ индексатора (тип оплаты).</param>
		public decimal this[int type]
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				int v;
				// When the type has no entry, TryGetValue leaves v at 0, so a missing payment type
				// reads as 0.00 rather than throwing.
				D.TryGetValue(type, out v);
				// Amounts are stored in hundredths of the currency unit, so a stored 12345 is
				// returned as 123.45.
				return v * (decimal)0.01;
			}
		}

		public IEnumerator<decimal> GetEnumerator()
		{
			return D.Values.Select(a => a * (decimal)0.01).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return D.Values.Select(a => a * (decimal)0.01).GetEnumerator();
		}

		internal static Payments FromC(XElement C)
		{
			// All M elements with the same T are merged into one entry that holds the sum of their
			// SM values, so a repeated payment type does not cause a duplicate key.
			return new Payments(C.Elements("M").Select(M => new { M, T = M.AttributeValue<int>("T") })
				.Select(a => new { a, SM = a.M.AttributeValue<int>("SM") })
				.GroupBy(a => a.a.T, a => a.SM)
				.OrderBy(g => g.Key)
				.Select(g => new { T = g.Key, S = g.Sum() })
				.ToDictionary(a => a.T, a => a.S));
		}

		internal static Payments FromZ(XElement Z, string key)
		{
			// M elements without the requested attribute are skipped. A value that is not an
			// integer makes int.Parse throw.
			return new Payments(Z.Elements("M").Select(M => new { M, T = M.AttributeValue<int>("T") })
				.Select(a => new { a, SMxA = a.M.Attribute(key) })
				.Where(a => a.SMxA != null)
				.Select(a => new { a, SM = int.Parse(a.SMxA.Value) })
				.GroupBy(a => a.a.a.T, a => a.SM)
				.OrderBy(g => g.Key)
				.Select(g => new { T = g.Key, S = g.Sum() })
				.ToDictionary(a => a.T, a => a.S));
		}

		public override string ToString()
		{
			// Totals are joined in enumeration order, giving for example "100.00+23.45".
			return string.Join("+", this.Select(a => a.ToString("N2")).ToArray());
		}
	}
}
