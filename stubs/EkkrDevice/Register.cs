// The register's state and its answers to the commands the library's code sends: status and counters,
// receipts, cash, reports and settings. Foreign exchange and settlement are in Exchange.cs, the journal
// in Journal.cs. Widths and offsets are those the driver reads (003 EKKR/Data, both maria_internal).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EkkrDevice
{
	/// <summary>One client connection: who logged in (UPAS) and where it stands in the journal.</summary>
	sealed class Login
	{
		public string User;
		public int Cursor = -1;
		public byte[] Raw;
	}

	/// <summary>A refusal: the answer is WAIT, the codes, READY, and the state is left as it was.</summary>
	sealed class Soft : Exception
	{
		public readonly string[] Codes;
		public Soft(params string[] codes) { Codes = codes; }
	}

	sealed class Line
	{
		public int N;
		public long Code, Sum, Qty, Price, Disc;	// Qty in thousandths; Disc: − discount, + markup
		public string Name;
	}

	sealed class Receipt
	{
		public string Kind, Refs, LongName;
		public bool Return;	// direction of the last line; a return from the start in PRBA and PPRE1
		public int Groups;
		public readonly List<Line> Lines = new List<Line>();
		public readonly List<long> Adj = new List<long>();
		public readonly long[] S = new long[10], R = new long[10];	// total, groups А–З, untaxed
		public readonly long[] Tax = new long[6];	// added-on, included, subtracted: sales 0–2, returns 3–5
		public readonly int[] Fopl = new int[20];
	}

	sealed class Article
	{
		public int Index;
		public long Code, Qty, Sum;	// Qty in 1/10000
		public string Name, Taxes;
		public char Div;
	}

	sealed partial class Register
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		const string Letters = "АБВГДЕЖЗ";
		static readonly HashSet<string> Free = new HashSet<string> { "CSIN", "CONf", "UPAS", "GETD" };
		static readonly string[] Credit = { "BONS", "SERT", "CLCR", "AVNS", "BAAV" };

		public string Password = "1111111111";
		readonly string firmware;	// date and version tail, as Hardware and DetectModelByCONf read them
		readonly DateTime made = DateTime.Now;
		TimeSpan clock;
		DateTime Now { get { return DateTime.Now + clock; } }

		long receiptNo, docNo, servNo;
		int zNo, nSale, nRet, artMode = 2, maxRound;
		bool shiftOpen, textDoc;
		char key = '1';
		string lastCmd = "    ", refs;
		Receipt rc;
		readonly List<string> texts = new List<string>();
		readonly Dictionary<string, string> settings = new Dictionary<string, string>();

		// day totals (CFIS, CCAS) and payments of the shift by form and direction
		readonly long[] sales = new long[10], returns = new long[10];
		long cashStart, cashIn, cashOut, received, paidOut, cardIn, cardOut;
		long CashNow { get { return cashStart + cashIn - cashOut + received - paidOut; } }
		readonly long[,] shiftPay = new long[20, 2];

		// taxes А–З (index 1–8): type 0 included, 1 added on, 2 subtracted; rate in hundredths of a percent
		readonly int[] taxType = { 0, 0, 0, 0, 0, 1, 1, 2, 0 };
		readonly long[] taxRate = { 0, 2000, 700, 0, 1400, 500, 200, 100, 1000 };
		readonly string[] taxName = { "", "ПДВ 20%", "ПДВ 7%", "ПДВ 0%", "ПДВ 14%", "Акциз 5%", "Збiр 2%", "Вiдрахування 1%", "ПДВ 10%" };

		readonly Dictionary<long, Article> arts = new Dictionary<long, Article>();
		readonly string[] payNames = new string[51];
		long[,] payTot = new long[51, 2], payClosed = new long[51, 2];
		readonly HashSet<int> logoRows = new HashSet<int>();
		int logoHeight, imgBytes, imgRows;

		public Register(string model)
		{
			switch (model)
			{
				case "M304": firmware = "20050208T11_20121001"; break;
				case "M301": firmware = "20050208T10+20100831"; break;
				default: throw new ArgumentException("model: M301 or M304");
			}
		}

		/// <summary>Runs one command: WAIT, data frames, DONE (raw data before it), READY; or WAIT, error, READY.</summary>
		public List<string> Execute(Login s, string cmd, out byte[] raw)
		{
			var r = new List<string> { "WAIT" };
			raw = null;
			lock (this)
				try
				{
					s.Raw = null;
					var data = new List<string>();
					run(s, cmd, data);
					r.AddRange(data);
					raw = s.Raw;
					r.Add("DONE");
					lastCmd = cmd.Substring(0, 4);
				}
				catch (Soft e)
				{
					r.AddRange(e.Codes);
				}
				catch (Exception)
				{
					// a field that does not parse (too short, not a number, out of range)
					r.Add("SOFTPARAM");
				}
			r.Add("READY");
			return r;
		}

		void run(Login s, string c, List<string> r)
		{
			if (c.Length < 4)
				throw new Soft("SOFTCOMMAN");
			string k = c.Substring(0, 4), a = c.Substring(4);
			if (s.User == null && !Free.Contains(k))
				throw new Soft("SOFTUPAS");
			switch (k)
			{
				// connection and status
				case "CSIN": return;
				case "UPAS":
					if (a.Length < 10) throw new Soft("SOFTPARAM");
					if (a.Substring(0, 10) != Password) throw new Soft("SOFTUPAS");
					s.User = a.Substring(10).Trim();
					return;
				case "CONf": r.Add("CONf" + conf(s)); return;
				case "GETD": r.Add("GETD" + Now.ToString("yyyyMMddHHmmss", Inv)); return;
				case "GLCN":
					r.Add("GLCN" + D(receiptNo, 10) + D(0, 10) + D(docNo, 10) + D(servNo, 10) + "0000" + "00" + "0" + "0"
						+ artMode + "0" + (shiftOpen || zNo == 0 ? "0" : "1") + D(shiftOpen ? zNo - 1 : zNo, 4));
					return;
				case "CCAS":
					r.Add("CCAS" + string.Concat(new[] { cashStart, cashIn, cashOut, received, paidOut, CashNow, cardIn, cardOut }.Select(v => D(v, 11))));
					return;
				case "CFIS": r.Add("CFIS" + string.Concat(sales.Concat(returns).Select(v => D(v, 12)))); return;
				case "CNAL":
					r.Add("CNAL" + string.Concat(Enumerable.Range(1, 8).Select(i => made.ToString("yyyyMMdd", Inv) + i + taxType[i] + D(taxRate[i], 4))));
					if (a == "+")
						r.Add("CNAM" + string.Concat(Enumerable.Range(1, 8).Select(i => F(taxName[i], 16))));
					return;
				case "ARTD":
					Article t;
					if (!arts.TryGetValue(N(a, 0, a.Length), out t)) throw new Soft("SOFTBADART");
					r.Add("ARTD" + D(t.Index, 4) + F(t.Name, 24) + t.Div + t.Taxes + D(t.Qty, 10) + D(t.Sum, 10) + D(t.Code, 9));
					return;
				case "ARMO":
					int mode = (int)N(a, 0, 1);
					if (a.Length != 1 || mode > 2) throw new Soft("SOFTPARAM");
					if (shiftOpen) throw new Soft("SOFTNREP", "SOFTPROTOC");
					artMode = mode;
					return;
				case "SVSL":
					if ("01248".IndexOf(a[0]) < 0) throw new Soft("SOFTPARAM");
					key = a[0];
					return;

				// receipts
				case "BCHN": idle(); refs = a.Trim(); return;
				case "PREP": case "PRAV": case "CLAV": case "PRBA": case "PPRE": open(k, a); return;
				case "FICD": case "BFCD": case "FISC": case "BFIS": r.Add("FISC" + D(sell(k, c), 10)); return;
				case "BONS": case "SERT": case "CLCR": case "AVNS": case "BAAV":
				case "mDIS": case "mBNS": case "mSRT": case "mCLC": case "mAVN": case "BAAR":
					adjust(k, a);
					return;
				case "FINF": receipt().LongName = a.Trim() == "" ? null : a.TrimEnd(); return;
				case "NLPR": receipt(); letter(a[0]); letter(a[1]); return;
				case "GRBG": receipt().Groups++; return;
				case "GREN":
					if (receipt().Groups == 0) throw new Soft("SOFTPROTOC");
					rc.Groups--;
					return;
				case "SZKR": receipt(); if (a != "0" && a != "1") throw new Soft("SOFTPARAM"); return;
				case "AVLS": case "CAVL":
					if (receipt().Kind != "PRAV" && rc.Kind != "PRBA") throw new Soft("SOFTPROTOC");
					if (k == "AVLS") { N(a, 0, 16); if (a[15] != '0' && a[15] != '1') throw new Soft("SOFTPARAM"); }
					else N(a, 0, 9);
					return;
				case "FOPL":
					receipt();
					if (a.Length % 2 != 0 || a.Length > 40) throw new Soft("SOFTPARAM");
					var map = new int[20];
					for (int i = 0; i < a.Length / 2; i++)
						if ((map[i] = (int)N(a, 2 * i, 2)) > 50) throw new Soft("SOFTPARAM");
					map.CopyTo(rc.Fopl, 0);
					return;
				case "COMP": case "comp": r.Add(comp(k, a)); return;
				case "PSPR": case "PRPR":
					if (!receipt().Kind.StartsWith("PPRE")) throw new Soft("SOFTPROTOC");
					int p = 0;
					for (int i = 0; i < 5; i++) lv(a, ref p, 2);
					if (p != a.Length) throw new Soft("SOFTPARAM");
					return;
				case "PSUM": transfer(a); return;
				case "CANC": rc = null; textDoc = false; summary = null; svo = 0; return;
				case "NULL":
					idle(); work(); shift();
					receiptNo++; nSale++; doc(false);
					write(X("C", A("T", 0), X("E", A("NO", receiptNo), A("SM", 0))));
					return;
				case "COPY": if (receiptNo == 0) throw new Soft("SOFTPROTOC"); idle(); doc(false); return;

				// free text, text documents and slips
				case "TEXT": N(a, 0, 3); texts.Add(a.Substring(3)); return;
				case "PCOD":
					N(a, 0, 2);
					if (a[2] == 'E' ? a.Length != 16 || N(a, 3, 13) < 0 : a[2] != '0') throw new Soft("SOFTPARAM");	// EAN-13 or Code 128
					texts.Add(a);
					return;
				case "CTXT": texts.Clear(); return;
				case "DBEG": case "SLPB": idle(); textDoc = true; doc(false); return;
				case "PRTX": if (!textDoc) throw new Soft("SOFTPROTOC"); textDoc = false; texts.Clear(); return;

				// cash and reports
				case "CAIO": cash(a); return;
				case "ZREP": case "ARTZ": case "DIZV": case "PFOP":
					idle();
					if (k == "ARTZ")
						foreach (var x in arts.Values) x.Qty = x.Sum = 0;
					doc(true);
					return;
				case "FIRN": case "IREN":
					if (a.Length != 8 || N(a, 0, 4) > N(a, 4, 4) || N(a, 0, 4) == 0) throw new Soft("SOFTPARAM");
					idle(); doc(true);
					return;
				case "FIRP": case "IREP":
					if (a.Length != 16 || date(a.Substring(0, 8)) > date(a.Substring(8))) throw new Soft("SOFTPARAM");
					idle(); doc(true);
					return;
				case "NREP": zreport(); return;
				case "nrep":
					idle();
					if (shiftOpen) throw new Soft("SOFTPROTOC");
					work(); shift(); doc(true);
					return;

				// settings, printer and display
				case "CTIM": clock = Now.Date + DateTime.ParseExact(a, "HHmmss", Inv).TimeOfDay - DateTime.Now; return;
				case "KASS": return;
				case "FEED": N(a, 0, a.Length); return;
				case "CUTR": if (a.Length < 2 || a.Length > 3 || a.Any(x => x != '0' && x != '1')) throw new Soft("SOFTPARAM"); return;
				case "HEAD": case "BOTM": case "BOTm": case "TMOD": case "NCDC": case "STFL": case "PPOD":
				case "TABL": case "DEPT": case "NPDI": case "ZDNM": case "DISp": case "DIsp":
					settings[k == "BOTm" && a != "" ? k + a[0] : k] = a;
					return;
				case "NFOP":
					int ix = (int)N(a, 0, 2);
					if (ix < 1 || ix > 50 || a.Length > 52) throw new Soft("SOFTPARAM");
					payNames[ix] = a.Substring(2);
					return;
				case "CFOP":
					int fi = (int)N(a, 1, 2);
					if (a.Length != 3 || a[0] != '0' && a[0] != '1' || fi < 1 || fi > 50) throw new Soft("SOFTPARAM");
					var tot = a[0] == '1' ? payClosed : payTot;
					r.Add("CFOP" + a + D(tot[fi, 0], 11) + D(tot[fi, 1], 11));
					return;
				case "PZKR":
					if (a == "") r.Add("PZKR" + D(maxRound, 3));
					else if (a.Length == 3) maxRound = (int)N(a, 0, 3);
					else throw new Soft("SOFTPARAM");
					return;
				case "LUPC":
					int row = (int)N(a, 0, 3);
					if (row == 0 || a.Length != 111 || !hex(a.Substring(3))) throw new Soft("SOFTPARAM");
					logoRows.Add(row);
					return;
				case "AUPC":
					int h = (int)N(a, 0, 3);
					if (Enumerable.Range(1, h).Any(y => !logoRows.Contains(y))) throw new Soft("SOFTPROTOC");
					logoHeight = h;
					logoRows.Clear();
					return;
				case "GCSZ":
					N(a, 0, 10);
					if (a.Length != 10 || (imgBytes = (int)N(a, 0, 2)) == 0) throw new Soft("SOFTPARAM");
					imgRows = 0;
					return;
				case "GCLN":
					if (imgBytes == 0) throw new Soft("SOFTPROTOC");
					if (a.Length != 2 * imgBytes || !hex(a)) throw new Soft("SOFTPARAM");
					imgRows++;
					return;
				case "GCPR":
					if (a.Length != 3 || a[0] != '0' && a[0] != '1') throw new Soft("SOFTPARAM");
					if (imgRows == 0) throw new Soft("SOFTPROTOC");
					return;

				case "MDMD": r.Add(mdmd(a)); return;
				case "XMLS": case "XMLX": journal(s, k, a); return;
				case "VCPB": case "VCPC": case "VCPS": case "VCPE": case "VCPG": case "CVLP": case "CVLG": case "VLOP":
				case "RESB": case "RESP": case "RESE": case "SVOB": case "SVOP": case "SVOE": case "PADF":
					exchange(k, a, r);
					return;
				default:
					throw new Soft("SOFTCOMMAN");
			}
		}

		/// <summary>CONf: 148 fixed characters and the firmware version tail (003 EKKR/Data/CONf.cs).</summary>
		string conf(Login s)
		{
			char expected = rc != null ? '<' : textDoc ? '`' : '#';	// FISC|COMP|BFIS|MSEt, MSEt|DEND, PREP|DBEG|MSEt
			return F("TS00000001", 10) + F("0000000001", 10) + F("ТОВ \"Стенд\" (заміна каси)", 36) + Now.ToString("yyyyMMddHHmmss", Inv)
				+ key + expected + (s.User != null ? "Y" : "N") + F(s.User ?? "", 4) + (shiftOpen ? "N" : "Y") + D(zNo, 12)
				+ D(rc != null ? receiptNo + 1 : receiptNo, 12) + F(lastCmd, 4) + "0001" + firmware.Substring(0, 8)
				+ F("Стенд", 18) + made.ToString("yyyyMMdd", Inv) + "2" + "грн" + firmware.Substring(8);
		}

		void idle()
		{
			if (rc != null || textDoc || summary != null || svo != 0)
				throw new Soft("SOFTPROTOC");
		}

		void work()
		{
			if (key != '1')
				throw new Soft("SOFTSLWORK");
		}

		/// <summary>The first receipt, cash operation or nrep of a closed shift opens the next one.</summary>
		void shift()
		{
			if (!shiftOpen)
			{
				zNo++;
				shiftOpen = true;
			}
		}

		/// <summary>A printed document; service documents (cash, reports) also set the service counter.</summary>
		void doc(bool service)
		{
			docNo++;
			if (service)
				servNo = docNo;
		}

		Receipt receipt()
		{
			if (rc == null)
				throw new Soft("SOFTPROTOC");
			return rc;
		}

		void open(string k, string a)
		{
			idle();
			work();
			if (k == "PPRE" && a != "" && a != "1" || a.Length > 15)
				throw new Soft("SOFTPARAM");
			shift();
			rc = new Receipt { Kind = k == "PPRE" ? k + a : k, Refs = refs, Return = k == "PRBA" || k == "PPRE" && a == "1" };
			refs = null;
		}

		/// <summary>
		/// A goods line: FICD/BFCD (article mode 2, 24-character name, 9-digit article) or FISC/BFIS
		/// (modes 0 and 1, 12-character name, taxes as eight 6-character fields, 4-digit article).
		/// Returns the line's added-on tax, which the driver reads from the FISC answer.
		/// </summary>
		long sell(string k, string c)
		{
			var o = receipt();
			if (o.Kind.StartsWith("PPRE"))
				throw new Soft("SOFTPROTOC");
			bool nine = k[2] == 'C', ret = k[0] == 'B';
			if (nine != (artMode == 2))
				throw new Soft("SOFTARTMODE");
			string name, tail;
			long sum, price, q, code, disc;
			char div, sign;
			int t1, t2;
			if (nine)
			{
				name = c.Substring(4, 24); sum = N(c, 28, 9); price = N(c, 37, 9); q = N(c, 46, 6); div = c[52];
				t1 = letter(c[54]); t2 = letter(c[55]); code = N(c, 56, 9); sign = c[65]; disc = N(c, 79, 9); tail = c.Substring(88);
			}
			else
			{
				name = c.Substring(4, 12); sum = N(c, 16, 9); price = N(c, 25, 9); q = N(c, 34, 5); div = c[39];
				var ts = Enumerable.Range(1, 8).Where(i => c.Substring(35 + 6 * i, 6) != "000000").ToList();
				if (ts.Count > 2)
					throw new Soft("SOFTPARAM");
				t1 = ts.Count > 0 ? ts[0] : 0; t2 = ts.Count > 1 ? ts[1] : 0;
				code = N(c, 89, 4); sign = c[93]; disc = N(c, 107, 9); tail = c.Substring(116);
			}
			if (div != '0' && div != '1' || c[nine ? 53 : 40] != '0' || "0-+".IndexOf(sign) < 0)
				throw new Soft("SOFTPARAM");
			long th = q == 0 ? 1000 : div == '0' ? q : q * 1000;	// quantity in thousandths; 0 means one
			if (sum == 0 || sum != round(th * price / 1000m))
				throw new Soft("SOFTCHECK");
			long d = sign == '-' ? -disc : sign == '+' ? disc : 0;
			if (-d > sum)
				throw new Soft("SOFTBADDIS");
			Article art = null;
			string taxes = new string(Enumerable.Range(1, 8).Select(i => i == t1 || i == t2 ? Letters[i - 1] : '0').ToArray());
			if (code > 0 && !ret)
			{
				// an article is registered on its first sale; a changed one only while nothing is sold
				if (arts.TryGetValue(code, out art) && (art.Name != F(name, 24) || art.Div != div || art.Taxes != taxes) && (art.Qty != 0 || art.Sum != 0))
					throw new Soft("SOFTDIFART");
				if (art == null && artMode == 1)
					throw new Soft("SOFTBADART");
				if (art == null)
					arts[code] = art = new Article { Index = arts.Count + 1, Code = code };
				art.Name = F(name, 24); art.Div = div; art.Taxes = taxes;
				art.Qty += th * 10;
				art.Sum += sum + d;
			}
			o.Lines.Add(new Line { N = o.Lines.Count + 1, Code = code, Name = o.LongName ?? (tail.Length > 0 ? name + tail : name.TrimEnd()), Sum = sum, Qty = th, Price = price, Disc = d });
			o.LongName = null;
			o.Return = ret;
			return book(o, ret, sum + d, t1, t2);
		}

		/// <summary>Adds an amount to a direction of the receipt: turnover by tax group and the taxes on it.</summary>
		long book(Receipt o, bool ret, long x, int t1, int t2)
		{
			var g = ret ? o.R : o.S;
			int at = ret ? 3 : 0;
			long added = 0;
			g[0] += x;
			if (t1 == 0 && t2 == 0)
				g[9] += x;
			foreach (var t in new[] { t1, t2 }.Where(t => t > 0).Distinct())
			{
				g[t] += x;
				switch (taxType[t])
				{
					case 0: o.Tax[at + 1] += round(x * taxRate[t] / (10000m + taxRate[t])); break;
					case 1: var v = round(x * taxRate[t] / 10000m); o.Tax[at] += v; added += v; break;
					default: o.Tax[at + 2] += round(x * taxRate[t] / 10000m); break;
				}
			}
			return added;
		}

		/// <summary>{cmd}{sum D9}{tax1}{tax2}{description}: credits raise the total, payments lower it.</summary>
		void adjust(string k, string a)
		{
			var o = receipt();
			long s = N(a, 0, 9);
			int t1 = letter(a[9]), t2 = letter(a[10]);
			if (s == 0)
				throw new Soft("SOFTPARAM");
			bool credit = Credit.Contains(k);
			if (!credit && s > (o.Return ? o.R : o.S)[0])
				throw new Soft("SOFTBADDIS");
			o.Adj.Add(credit ? s : -s);
			book(o, o.Return, credit ? s : -s, t1, t2);
		}

		/// <summary>
		/// COMP{sales}{returns}{p3}{p2}{p1}{p0}{rrn} or comp{sales}{returns}({form D2}{sum D10})…[TR{len}{rrn}].
		/// The totals must be those of the lines and adjustments; the answer is COMP and nine 10-digit fields.
		/// </summary>
		string comp(string k, string a)
		{
			var o = receipt();
			if (o.Kind.StartsWith("PPRE"))
				throw new Soft("SOFTPROTOC");
			long s = N(a, 0, 10), rs = N(a, 10, 10);
			var pay = new long[20];
			if (k == "COMP")
			{
				for (int i = 0; i < 4; i++)
					pay[3 - i] = N(a, 20 + 10 * i, 10);
			}
			else
			{
				int p = 20;
				for (; p + 12 <= a.Length && !a.Substring(p).StartsWith("TR"); p += 12)
					pay[N(a, p, 2)] += N(a, p + 2, 10);
				if (p < a.Length && (!a.Substring(p).StartsWith("TR") || a.Length != p + 4 + N(a, p + 2, 2)))
					throw new Soft("SOFTPARAM");
			}
			if (o.Lines.Count == 0 && o.Adj.Count == 0)
				throw new Soft("SOFTPROTOC");
			if (s != o.S[0] || rs != o.R[0])
				throw new Soft("SOFTCHECK");
			close(o, pay, 0);
			return "COMP" + D(receiptNo, 10) + D(o.S[0], 10) + D(o.Tax[0], 10) + D(o.Tax[1], 10) + D(o.Tax[2], 10)
				+ D(o.R[0], 10) + D(o.Tax[3], 10) + D(o.Tax[4], 10) + D(o.Tax[5], 10);
		}

		/// <summary>
		/// Closes a receipt: what is due (totals with added-on taxes) is paid by the forms given, the rest
		/// in cash (form 0); a return paid out in cash needs the cash. Then counters, totals and the journal.
		/// </summary>
		void close(Receipt o, long[] pay, int form)
		{
			long net = o.S[0] + o.Tax[0] - o.Tax[2] - (o.R[0] + o.Tax[3] - o.Tax[5]), due = Math.Abs(net);
			bool back = net < 0;
			if (form > 0)
				pay[form] = due;
			long other = pay.Sum() - pay[0];
			if (other > due || pay[0] != 0 && pay[0] + other < due)
				throw new Soft("SOFTCHECK");
			pay[0] = due - other;
			if (back && pay[0] > CashNow)
				throw new Soft("SOFTNEED");
			if (back) { paidOut += pay[0]; cardOut += pay[1]; }
			else { received += pay[0]; cardIn += pay[1]; }
			int dir = back ? 1 : 0;
			for (int i = 0; i < 20; i++)
			{
				shiftPay[i, dir] += pay[i];
				if (o.Fopl[i] > 0)
					payTot[o.Fopl[i], dir] += pay[i];
			}
			for (int i = 0; i < 10; i++)
			{
				sales[i] += o.S[i];
				returns[i] += o.R[i];
			}
			if (back) nRet++; else nSale++;
			receiptNo++;
			doc(false);
			write(receipt_xml(o, pay, back, due));
			rc = null;
			texts.Clear();
		}

		/// <summary>PSUM{amount}{fee}{form D1}{print D1}{LLLV description}{LLV system}{LLV transaction}; amounts {D9}{mode}{tax}{tax}.</summary>
		void transfer(string a)
		{
			var o = receipt();
			if (!o.Kind.StartsWith("PPRE"))
				throw new Soft("SOFTPROTOC");
			long am = N(a, 0, 9), fee = N(a, 12, 9);
			int form = (int)N(a, 24, 1), p = 26;
			N(a, 9, 1); N(a, 21, 1); N(a, 25, 1);
			string what = lv(a, ref p, 3);
			lv(a, ref p, 2); lv(a, ref p, 2);
			if (am == 0 || p != a.Length)
				throw new Soft("SOFTPARAM");
			// booked on a copy, so a refused close leaves the open transfer receipt as it was
			var n = new Receipt { Kind = o.Kind, Refs = o.Refs, Return = o.Return };
			n.Lines.Add(new Line { N = 1, Name = what, Sum = am, Qty = 1000, Price = am });
			book(n, n.Return, am, letter(a[10]), letter(a[11]));
			if (fee > 0)
			{
				n.Lines.Add(new Line { N = 2, Name = "Комісія", Sum = fee, Qty = 1000, Price = fee });
				book(n, n.Return, fee, letter(a[22]), letter(a[23]));
			}
			close(n, new long[20], form);
		}

		/// <summary>CAIOO{sum D10}{text} puts cash in (MoveCash 0), CAIOI takes it out (MoveCash 1).</summary>
		void cash(string a)
		{
			idle();
			work();
			if (a == "" || a[0] != 'O' && a[0] != 'I')
				throw new Soft("SOFTCOMMAN");
			bool into = a[0] == 'O';
			long s = N(a, 1, 10);
			if (s == 0)
				throw new Soft("SOFTPARAM");
			if (!into && s > CashNow)
				throw new Soft("SOFTNEED");
			shift();
			if (into) cashIn += s; else cashOut += s;
			doc(true);
			write(X("C", A("T", 2), X(into ? "I" : "O", A("SM", s))));
		}

		/// <summary>NREP: the Z report of the open shift (of an empty one if it is closed); day totals start anew.</summary>
		void zreport()
		{
			idle();
			if (!shiftOpen)
				zNo++;
			var z = X("Z", A("NO", zNo));
			for (int i = 0; i < 20; i++)
				if (i == 0 || shiftPay[i, 0] != 0 || shiftPay[i, 1] != 0)
					z.Add(X("M", A("T", i), A("SMI", shiftPay[i, 0]), A("SMO", shiftPay[i, 1])));
			z.Add(X("NC", A("NI", nSale), A("NO", nRet)));
			doc(true);
			write(z);
			shiftOpen = false;
			cashStart = CashNow;
			cashIn = cashOut = received = paidOut = cardIn = cardOut = 0;
			Array.Clear(sales, 0, 10);
			Array.Clear(returns, 0, 10);
			Array.Clear(shiftPay, 0, shiftPay.Length);
			nSale = nRet = 0;
			payClosed = payTot;
			payTot = new long[51, 2];
		}

		// fields: fixed-width numbers and text, parsed strictly
		static string D(long v, int width)
		{
			long max = (long)Math.Pow(10, width) - 1;
			return Math.Max(0, Math.Min(v, max)).ToString("D" + width, Inv);
		}

		static string F(string s, int width) { return (s ?? "").PadRight(width).Substring(0, width); }

		static long N(string s, int pos, int len)
		{
			var t = s.Substring(pos, len);
			if (t.Length == 0 || t.Any(x => x < '0' || x > '9'))
				throw new Soft("SOFTPARAM");
			return long.Parse(t, Inv);
		}

		static int letter(char c)
		{
			int i = Letters.IndexOf(c) + 1;
			if (i == 0 && c != '0')
				throw new Soft("SOFTPARAM");
			return i;
		}

		/// <summary>LLV/LLLV: a length of 2 or 3 digits, then that many characters.</summary>
		static string lv(string a, ref int p, int w)
		{
			int n = (int)N(a, p, w);
			var s = a.Substring(p + w, n);
			p += w + n;
			return s;
		}

		static bool hex(string s) { return s.All(Uri.IsHexDigit); }

		static DateTime date(string s) { return DateTime.ParseExact(s, "yyyyMMdd", Inv); }

		static long round(decimal v) { return (long)Math.Round(v, MidpointRounding.AwayFromZero); }
	}
}
