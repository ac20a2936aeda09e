/*
 * Presents a Z element of parsed XML as a Z-report: its number, fiscal check count, and sale and
 * return payment totals. The base class receives the element's parent, and the totals are built
 * from the element's "SMI" and "SMO" data.
 */
namespace Brivato
{
	using Brivato.Internal;
	using System;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	/// <summary>Представляет Z-отчет.</summary>
	/// <see href="http://mfr.ru/files/373-ru.pdf#page=41">Z-ОТЧЕТ. стр. 41.</see>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class ZReportDocument : XMLDocument
	{
		private readonly XElement Z;

		public override DocumentType DocumentType
		{
			get
			{
				return DocumentType.ZReportDocument;
			}
		}

		internal ZReportDocument(string xml, XElement Z) : base(xml, Z.Parent)
		{
			this.Z = Z;

			// Each Lazy builds its Payments on first read and then returns the same object every
			// time.
			_saleTotals = new Lazy<Payments>(() => Payments.FromZ(Z, "SMI"));
			_returnTotals = new Lazy<Payments>(() => Payments.FromZ(Z, "SMO"));
		}

		public int Number
		{
			get
			{
				return Z.AttributeValue<int>("NO");
			}
		}

		public int FiscalCheckCount
		{
			get
			{
				var NC = Z.Element("NC");
				// Adds the NI and NO attributes of NC, with a missing attribute counting as 0. For
				// example, NI=5 and NO=2 give 7, and a missing NC gives 0.
				return NC != null ? NC.AttributeValue("NI", 0) + NC.AttributeValue("NO", 0) : 0;
			}
		}

		public override string ToString()
		{
			return "Z-отчёт №" + Number;
		}

		private readonly Lazy<Payments> _saleTotals;
		private readonly Lazy<Payments> _returnTotals;

		public Payments SaleTotals
		{
			get
			{
				return _saleTotals.Value;
			}
		}

		public Payments ReturnTotals
		{
			get
			{
				return _returnTotals.Value;
			}
		}
	}
}
