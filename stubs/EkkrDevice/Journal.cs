// The electronic journal (КСЕФ): one XML document for each receipt, cash operation and Z report,
// read back with XMLS{yyyyMMdd} (the first of that day) and XMLX (the next one). The shapes
// are those 003 XMLDocument, FiscalCheck, FiscalLine, CashOperationDocument and ZReportDocument read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace EkkrDevice
{
	sealed class Doc
	{
		public DateTime Time;
		public string Xml;
	}

	sealed partial class Register
	{
		readonly List<Doc> docs = new List<Doc>();

		static XElement X(string name, params object[] content) { return new XElement(name, content); }

		/// <summary>An attribute; control characters would not make valid XML, so they become spaces.</summary>
		static XAttribute A(string name, object value)
		{
			return new XAttribute(name, new string(Convert.ToString(value, Inv).Select(c => c < ' ' ? ' ' : c).ToArray()));
		}

		/// <summary>
		/// DAT DI=document number, the body, TS. Characters past ASCII are written as character
		/// references, so the cp1251 bytes never hold FD or FE, which the driver would take for framing.
		/// </summary>
		void write(XElement body)
		{
			var xml = X("DAT", A("DI", docNo), body, X("TS", Now.ToString("yyyyMMddHHmmss", Inv))).ToString(SaveOptions.DisableFormatting);
			var b = new StringBuilder();
			foreach (var c in xml)
				if (c < 127) b.Append(c); else b.Append("&#").Append((int)c).Append(';');
			docs.Add(new Doc { Time = Now, Xml = b.ToString() });
		}

		/// <summary>C T=0 sale / 1 return: P lines with their D (discount) or S (markup), receipt adjustments (NI=0), M payments, E.</summary>
		XElement receipt_xml(Receipt o, long[] pay, bool back, long due)
		{
			var c = X("C", A("T", back ? 1 : 0));
			foreach (var l in o.Lines)
			{
				c.Add(X("P", A("N", l.N), A("C", l.Code), A("NM", l.Name), A("SM", l.Sum), A("Q", l.Qty), A("PRC", l.Price)));
				if (l.Disc != 0)
					c.Add(X(l.Disc < 0 ? "D" : "S", A("NI", l.N), A("SM", Math.Abs(l.Disc))));
			}
			foreach (var x in o.Adj)
				c.Add(X(x < 0 ? "D" : "S", A("NI", 0), A("SM", Math.Abs(x))));
			for (int i = 0; i < pay.Length; i++)
				if (pay[i] != 0)
					c.Add(X("M", A("T", i), A("SM", pay[i])));
			var e = X("E", A("NO", receiptNo), A("SM", due));
			if (!string.IsNullOrEmpty(o.Refs))
				e.Add(A("RNO", o.Refs));
			c.Add(e);
			return c;
		}

		/// <summary>The document as raw bytes between WAIT and DONE: =XMLFILE=xml=EOFXMLFILE=; none: SOFTpNODATA.</summary>
		void journal(Login s, string k, string a)
		{
			if (k == "XMLS")
			{
				var day = date(a);
				s.Cursor = docs.FindIndex(d => d.Time.Date == day);
			}
			else if (a != "")
				throw new Soft("SOFTPARAM");
			else if (s.Cursor >= 0 && s.Cursor + 1 < docs.Count)
				s.Cursor++;
			else
				throw new Soft("SOFTpNODATA");
			if (s.Cursor < 0)
				throw new Soft("SOFTpNODATA");
			s.Raw = Encoding.ASCII.GetBytes("=XMLFILE=" + docs[s.Cursor].Xml + "=EOFXMLFILE=");
		}
	}
}
