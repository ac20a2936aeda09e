// Foreign exchange (003 maria_internal, ForeignExchange, Currency) and settlement (MDMD, 002 maria_internal,
// TLV): the currency list, rates, exchange operations, the summary and service documents, exchange taxes,
// and the queue of documents not yet sent to the tax office.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EkkrDevice
{
	sealed class Currency
	{
		public int Code;
		public string Letters, Name;
	}

	sealed partial class Register
	{
		SortedDictionary<int, Currency> currencies = new SortedDictionary<int, Currency>(), edit;
		readonly Dictionary<int, long[]> rates = new Dictionary<int, long[]>();	// buy, sell, registration; ×10^8
		readonly Dictionary<int, long> cross = new Dictionary<int, long>();	// c1 * 1000 + c2
		readonly Dictionary<int, long> fx = new Dictionary<int, long>();	// cash by currency, 0 national
		readonly long[] feeRate = new long[4];
		readonly string[] feeName = new string[4];
		List<string> summary;
		int svo;	// open service operation: 1 advance, 2 reinforcement, 3 collection
		readonly List<KeyValuePair<int, long>> svoItems = new List<KeyValuePair<int, long>>();
		int sent, autoSettle = 999999;

		void exchange(string k, string a, List<string> r)
		{
			Currency cur;
			switch (k)
			{
				// VCPB … VCPC, VCPS{slot D2}{code D3}{letters 3}{name} … VCPE edits the list; VCPG{slot} reads it
				case "VCPB": idle(); edit = new SortedDictionary<int, Currency>(currencies); return;
				case "VCPC": editing().Clear(); return;
				case "VCPS":
					if (a.Length < 8) throw new Soft("SOFTPARAM");
					editing()[slot(a)] = new Currency { Code = (int)N(a, 2, 3), Letters = a.Substring(5, 3), Name = a.Substring(8).TrimEnd() };
					return;
				case "VCPE": currencies = editing(); edit = null; return;
				case "VCPG":
					if (!currencies.TryGetValue(slot(a), out cur)) throw new Soft("SOFTNOTAV");
					r.Add("VCPG" + a.Substring(0, 2) + D(cur.Code, 3) + F(cur.Letters, 3) + cur.Name);
					return;

				// CVLP1{ccc}{buy}{sell}{reg}, CVLP2{c1}{c2}{rate}; CVLG1{ccc}, CVLG2{c1}{c2} answer with the rates after the request
				case "CVLP":
					if (a.StartsWith("1") && a.Length == 40)
						rates[known(a, 1)] = new[] { N(a, 4, 12), N(a, 16, 12), N(a, 28, 12) };
					else if (a.StartsWith("2") && a.Length == 19)
						cross[known(a, 1) * 1000 + known(a, 4)] = N(a, 7, 12);
					else
						throw new Soft("SOFTPARAM");
					return;
				case "CVLG":
					long[] v;
					long x;
					if (a.StartsWith("1") && a.Length == 4)
						r.Add("CVLG" + a + string.Concat((rates.TryGetValue(known(a, 1), out v) ? v : new long[3]).Select(y => D(y, 12))));
					else if (a.StartsWith("2") && a.Length == 7)
					{
						if (!cross.TryGetValue(known(a, 1) * 1000 + known(a, 4), out x)) throw new Soft("SOFTNOTAV");
						r.Add("CVLG" + a + D(x, 12));
					}
					else
						throw new Soft("SOFTPARAM");
					return;
				case "VLOP": operation(a); return;

				// the summary document: RESB, RESP{op}{ccc}{rate D12}{yyyyMMddHHmm}{documents D4}{sums…}, RESE
				case "RESB": idle(); summary = new List<string>(); return;
				case "RESP":
					if (summary == null) throw new Soft("SOFTPROTOC");
					int op = (int)N(a, 0, 1);
					if (op < 1 || op > 8 || a.Length != 32 + (op <= 4 ? 50 : op == 5 || op == 7 ? 20 : 33)) throw new Soft("SOFTPARAM");
					known(a, 1);
					N(a, 4, 12); DateTime.ParseExact(a.Substring(16, 12), "yyyyMMddHHmm", Inv); N(a, 28, 4);
					if (a.Skip(32).Any(y => y < '0' || y > '9')) throw new Soft("SOFTPARAM");
					if (op == 6 || op == 8) known(a, 32);
					summary.Add(a);
					return;
				case "RESE":
					if (summary == null) throw new Soft("SOFTPROTOC");
					summary = null;
					doc(true);
					return;

				// service operations: SVOB{1-3}, SVOP{ccc, 000 national}{sum D10}…, SVOE
				case "SVOB":
					idle();
					if (a.Length != 1 || a[0] < '1' || a[0] > '3') throw new Soft("SOFTPARAM");
					svo = a[0] - '0';
					svoItems.Clear();
					return;
				case "SVOP":
					if (svo == 0) throw new Soft("SOFTPROTOC");
					int cc = (int)N(a, 0, 3);
					long s = N(a, 3, 10);
					if (a.Length != 13 || s == 0) throw new Soft("SOFTPARAM");
					if (cc != 0) known(a, 0);
					svoItems.Add(new KeyValuePair<int, long>(cc, s));
					return;
				case "SVOE":
					if (svo == 0) throw new Soft("SOFTPROTOC");
					foreach (var i in svoItems)
						add(i.Key, svo == 3 ? -i.Value : i.Value);
					svo = 0;
					doc(true);
					return;

				// PADF{1-3}{rate D4}{name ≤ 19}: the exchange taxes that VLOP's flags select
				case "PADF":
					int t = (int)N(a, 0, 1);
					if (t < 1 || t > 3 || a.Length > 24) throw new Soft("SOFTPARAM");
					feeRate[t] = N(a, 1, 4);
					feeName[t] = a.Substring(5);
					return;
			}
		}

		SortedDictionary<int, Currency> editing()
		{
			if (edit == null)
				throw new Soft("SOFTPROTOC");
			return edit;
		}

		static int slot(string a)
		{
			int i = (int)N(a, 0, 2);
			if (i < 1 || i > 33)
				throw new Soft("SOFTPARAM");
			return i;
		}

		/// <summary>The 3-digit currency code at pos; one not in the list is SOFTNOTAV.</summary>
		int known(string a, int pos)
		{
			int c = (int)N(a, pos, 3);
			if (!currencies.Values.Any(x => x.Code == c))
				throw new Soft("SOFTNOTAV");
			return c;
		}

		void add(int currency, long sum)
		{
			long v;
			fx.TryGetValue(currency, out v);
			fx[currency] = v + sum;
		}

		/// <summary>
		/// VLOP{op}{ccc}…: 1 buy, 2 buy reversal, 3 sale, 4 sale reversal (with 3 tax flags; 2 and 4 with the
		/// rate), 5/7 unused national currency and reversal (with the rate), 6/8 conversion and reversal
		/// ({c2}{s1}{s2}{fee}, 8 with the rate); all end with the client as LLLV. Each is a receipt; its second
		/// sum must be the first at the rate given, or else at the register's buy, sell or cross rate.
		/// </summary>
		void operation(string a)
		{
			idle();
			work();
			int op = (int)N(a, 0, 1), c1 = known(a, 1), c2 = 0, p;
			long s1, s2, fee = 0, rate;
			long[] v;
			if (op == 6 || op == 8)
			{
				c2 = known(a, 4); s1 = N(a, 7, 10); s2 = N(a, 17, 10); fee = N(a, 27, 10);
				p = 37;
			}
			else if (op >= 1 && op <= 7)
			{
				s1 = N(a, 4, 10); s2 = N(a, 14, 10);
				p = 24;
				if (op <= 4)
				{
					if (a.Substring(24, 3).Any(y => y != '0' && y != '1'))
						throw new Soft("SOFTPARAM");
					p = 27;
				}
			}
			else
				throw new Soft("SOFTPARAM");
			if (op != 1 && op != 3 && op != 6)
			{
				rate = N(a, p, 12);	// the rate of the operation reversed or of the national currency
				p += 12;
			}
			else if (op == 6)
				cross.TryGetValue(c1 * 1000 + c2, out rate);
			else
				rate = rates.TryGetValue(c1, out v) ? v[op / 2] : 0;	// the buy rate on 1, the sell rate on 3
			lv(a, ref p, 3);
			if (s1 == 0 || s2 == 0 || p != a.Length)
				throw new Soft("SOFTPARAM");
			if (s2 != round(s1 * (decimal)rate / 100000000))
				throw new Soft("SOFTCHECK");	// the second sum is the first at the rate
			shift();
			// foreign currency comes in on a buy, a sale reversal, a reversal of 5 and a conversion
			int g = op == 1 || op == 4 || op == 7 || op == 6 ? 1 : -1;
			add(c1, g * s1);
			if (c2 != 0)
			{
				add(c2, -g * s2);
				add(0, g * fee);
			}
			else
				add(0, -g * s2);
			receiptNo++;
			doc(false);
		}

		/// <summary>
		/// MDMD{tag}{length}{value}, all hex. 27 → 47 (46 bytes: 0–3 queued, 4–7 auto-settlement minutes,
		/// 42–45 minutes to the lock); 28 → 48 (22 bytes: 0–3 queued, 18–21 minutes to the lock);
		/// 23 sends up to 10 documents, 24 sets the auto-settlement minutes; both → 42 01 01.
		/// </summary>
		string mdmd(string a)
		{
			int tag = Convert.ToInt32(a.Substring(0, 2), 16), len = Convert.ToInt32(a.Substring(2, 2), 16);
			if (a.Length != 4 + 2 * len)
				throw new Soft("SOFTPARAM");
			var value = Enumerable.Range(0, len).Select(i => Convert.ToByte(a.Substring(4 + 2 * i, 2), 16)).ToArray();
			int queued = docs.Count - sent;
			int to_lock = queued == 0 ? 4320 : Math.Max(0, 4320 - (int)(Now - docs[sent].Time).TotalMinutes);
			switch (tag)
			{
				case 0x27: return tlv(0x47, new byte[46], 0, queued, 4, autoSettle, 42, to_lock);
				case 0x28: return tlv(0x48, new byte[22], 0, queued, 18, to_lock);
				case 0x23: sent += Math.Min(queued, 10); return tlv(0x42, new byte[] { 1 });
				case 0x24:
					if (len != 4) throw new Soft("SOFTPARAM");
					autoSettle = BitConverter.ToInt32(value, 0);
					return tlv(0x42, new byte[] { 1 });
				default: throw new Soft("SOFTPARAM");
			}
		}

		/// <summary>The answer: int32 values (little-endian) put at the given offsets of value.</summary>
		static string tlv(int tag, byte[] value, params int[] at_value)
		{
			for (int i = 0; i < at_value.Length; i += 2)
				BitConverter.GetBytes(at_value[i + 1]).CopyTo(value, at_value[i]);
			return "MDMD" + tag.ToString("X2") + value.Length.ToString("X2") + BitConverter.ToString(value).Replace("-", "");
		}
	}
}
