/*
 * Holds payment sums per type, parsed from M child elements of an XML element, stored as integer
 * hundredths keyed by the T attribute and exposed as decimals. FromC sums the SM attribute of
 * every M, while FromZ sums the attribute named by key and skips any M that lacks it. Both group
 * by T, so repeated types add up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Brivato.Internal;

namespace Brivato
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class Payments : IEnumerable<decimal>
	{
		// Payment.Type, Amount
		readonly Dictionary<int, int> amounts;

		Payments(Dictionary<int, int> amounts)
		{
			this.amounts = amounts;
		}

		public decimal this[int type]
		{
			[return: MarshalAs(UnmanagedType.Currency)]
			get
			{
				int sum;
				// A type that is not in the dictionary leaves sum at 0, so the indexer returns 0
				// instead of throwing. A stored 1250 reads as 12.50.
				amounts.TryGetValue(type, out sum);
				return sum * 0.01m;
			}
		}

		public IEnumerator<decimal> GetEnumerator()
		{
			return amounts.Values.Select(a => a * 0.01m).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return amounts.Values.Select(a => a * 0.01m).GetEnumerator();
		}

		internal static Payments FromC(XElement C)
		{
			return new Payments(
				(from M in C.Elements("M")
				 select new { M, T = M.AttributeValue<int>("T") } into M_T
				 select new { M_T.M, T = M_T.T, SM = M_T.M.AttributeValue<int>("SM") }
				 	into M_T_SM
				 	group M_T_SM.SM by M_T_SM.T
				 into g
				 orderby g.Key
				 select new { T = g.Key, S = g.Sum() })
				.ToDictionary(a => a.T, a => a.S));
		}

		/// <summary>
		/// int.Parse throws on a value that is not an integer, and if no M carries key the result
		/// is empty.
		/// </summary>
		internal static Payments FromZ(XElement Z, string key)
		{
			return new Payments(
				(from M in Z.Elements("M")
				 select new { M, T = M.AttributeValue<int>("T") } into M_T
				 select new { M_T.M, M_T.T, SMxA = M_T.M.Attribute(key) }
				 	into M_TxA_SMxA
				 	where M_TxA_SMxA.SMxA != null
				 	select new { M_TxA_SMxA.T, SM = int.Parse(M_TxA_SMxA.SMxA.Value) }
				 	into M_TxA_SMxA_SM
				 	group M_TxA_SMxA_SM.SM by M_TxA_SMxA_SM.T
				 	into g
				 	orderby g.Key
				 	select new { T = g.Key, S = g.Sum() })
				.ToDictionary(a => a.T, a => a.S));
		}

		public override string ToString()
		{
			// Amounts 12.50 and 3.00 give "12.50+3.00", and N2 may add group separators depending
			// on culture.
			return String.Join("+", this.Select(a => a.ToString("N2")).ToArray());
		}
	}
}
