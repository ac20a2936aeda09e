namespace Brivato
{
	using Brivato.Internal;
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	/// <summary>Представляет кассовый документ.</summary>
	/// <see href="http://mfr.ru/files/373-ru.pdf#page=40">КАССОВЫЙ ДОКУМЕНТ. стр. 40.</see>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class CashOperationDocument : XMLDocument
	{
		private readonly XElement C;
		private DocumentType _documentType;

		internal CashOperationDocument(string xml, XElement C) : base(xml, C.Parent)
		{
			this.C = C;

			var incomes = C.Elements("I").Select(I => I.AttributeValue<int>("SM"));
			var expenses = C.Elements("O").Select(O => O.AttributeValue<int>("SM"));
			var inSum = incomes.Sum();
			var outSum = expenses.Sum();
			// Equal totals count as a deposit with Sum 0; for example, I SM=15000 and O SM=5000
			// give CashInDocument with Sum 100.00.
			if (inSum >= outSum)
			{
				_documentType = DocumentType.CashInDocument;
				Sum = (inSum - outSum) * 0.01m;
			}
			else
			{
				_documentType = DocumentType.CashOutDocument;
				Sum = (outSum - inSum) * 0.01m;
			}
		}

		/// <summary>Тип документа.</summary>
		/// <value>Returns a <see cref="Brivato.DocumentType" /> value.</value>
		public override DocumentType DocumentType
		{
			get
			{
				return _documentType;
			}
		}

		/// <summary>Cумма.</summary>
		/// <value>Returns a <see cref="System.Decimal" /> value.</value>
		public decimal Sum
		{
			// COM clients receive Sum as a Currency value.
			[return: MarshalAs(UnmanagedType.Currency)]
			get;
			private set;
		}

		public override string ToString()
		{
			switch (this.DocumentType)
			{
				case DocumentType.CashInDocument:
					return "Служебное внесение: {0:N2}".FormatWith(Sum);
				case DocumentType.CashOutDocument:
					return "Служебное изъятие: {0:N2}".FormatWith(Sum);
				default:
					return base.ToString();
			}
		}
	}
}
