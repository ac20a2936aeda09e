using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Brivato.EKKR;
using Brivato.Internal;
using NLog = Brivato.Internal.NLog;

namespace Brivato
{
	/// <summary>
	/// Журнал кассовых документов.
	/// </summary>
	[ComVisible(true)]
	[Guid("074D3010-FC88-4645-91D8-3B66E803A42B")]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	public class JournalImpl : Internal.IRROJournal
	{
		static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		readonly EKKR.Connection ekkr;

		internal JournalImpl(Connection ekkr)
		{
			this.ekkr = ekkr;
		}

		/// <summary>
		/// Ищет самый первый после указанной даты документ.
		/// </summary>
		/// <param name="date">Дата создания документа для поиска.</param>
		/// <returns>XML документ.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public virtual
		string FindFirstXML(object date)
		{
			if (date == null)
				throw new ArgumentNullException("date");

			if (date is DateTime)
				return FindFirstXML((DateTime)date);

			if (date is string)
			{
				// Parsing uses the current culture, so the accepted string format depends on the
				// caller's locale.
				var d = DateTime.Parse((string)date);
				return FindFirstXML(d);
			}

			throw new NotSupportedException("Недопустимый тип параметра 'date'");
		}

		/// <summary>
		/// Ищет самый первый после указанной даты документ.
		/// </summary>
		/// <param name="date">Дата создания документа для поиска.</param>
		/// <returns>XML документ.</returns>
		[ComVisible(false)]
		public string FindFirstXML(DateTime date)
		{
			return XMLCMD("XMLS{0:yyyyMMdd}".FormatWith(date));
		}

		/// <summary>
		/// Ищет следующий документ.
		/// </summary>
		/// <returns>XML документ.</returns>
		public virtual
		string FindNextXML()
		{
			return XMLCMD("XMLX");
		}

		/// <summary>
		/// Ищет следующий документ.
		/// </summary>
		/// <returns>XML документ.</returns>
		public virtual
		XMLDocument FindNext()
		{
			return XMLDocument.Parse(FindNextXML());
		}

		/// <summary>
		/// Ищет самый первый после указанной даты документ.
		/// </summary>
		/// <param name="date">Дата создания документа для поиска.</param>
		/// <returns>XML документ.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public virtual
		XMLDocument FindFirst(object date)
		{
			if (date == null)
				throw new ArgumentNullException("date");

			if (date is DateTime)
				return FindFirst((DateTime)date);

			if (date is string)
			{
				var d = DateTime.Parse((string)date);
				return FindFirst(d);
			}

			throw new NotSupportedException("Недопустимый тип параметра 'date'");
		}

		/// <summary>
		/// Ищет самый первый после указанной даты документ.
		/// </summary>
		/// <param name="date">Дата создания документа для поиска.</param>
		/// <returns>XML документ.</returns>
		[ComVisible(false)]
		public virtual
		XMLDocument FindFirst(DateTime date)
		{
			return XMLDocument.Parse(FindFirstXML(date));
		}

		/// <summary>
		/// Создаёт "перечисляемый" объект для указанного периода.
		/// </summary>
		/// <param name="from">Дата начала.</param>
		/// <param name="to">Дата окончания.</param>
		/// <param name="fast">
		/// Если true, не ищет документы в последующих днях,
		/// когда на дату начала документ не найден.
		/// </param>
		/// <returns>Объект для перечисления XML документов.</returns>
		[ComVisible(false)]
		public IEnumerable<XMLDocument> Search(DateTime from, DateTime to, bool fast = false)
		{
			XMLDocument doc;
			// The lock covers only the positioning phase; the FindNext calls in the yield loop
			// below run unlocked, so concurrent use of the journal cursor can interleave there.
			lock (this)
			{
				doc = FindFirst(from);
				if (doc == null && fast)
					yield break;

				if (doc == null)
				{
					// Without fast, every later day before 'to' is probed in turn until one
					// returns a document; if none does, doc stays null and nothing is yielded.
					for (DateTime d = from.Date.AddDays(1); d < to; d += TimeSpan.FromDays(1))
					{
						if ((doc = FindFirst(d)) != null)
							break;
					}
				}
				else
				{
					// The device may return a document from earlier on the start day, so skip
					// forward until the timestamp reaches 'from'.
					while (doc.Timestamp < from)
					{
						if ((doc = FindNext()) == null)
							yield break;
					}
				}
			}

			// Documents are yielded until the first one at or after 'to'; 'to' is exclusive.
			while (doc != null && doc.Timestamp < to)
			{
				yield return doc;
				doc = FindNext();
			}
		}

		/// <summary>
		/// Only messages carrying xdata count; none is an error, and with several only the first is
		/// used after a warning.
		/// </summary>
		static string extract_xml(ResponseMessageList response)
		{
			var documents = response.Where(a => a.xdata != null).ToArray();
			switch (documents.Length)
			{
				case 0:
					throw new EkkrDataException("Получен некорректный ответ на команду");
				case 1:
					return extract_xml(documents[0]);
				default:
					logger.Warn(String.Format("Ответ на команду содержит несколько документов ({0})", documents.Length));
					return extract_xml(documents[0]);
			}
		}

		static readonly System.Text.Encoding cp1251 =
			System.Text.Encoding.GetEncoding(1251);

		/// <summary>
		/// The payload is decoded as Windows-1251 and must be wrapped as =XMLFILE=...=EOFXMLFILE=;
		/// the markers are stripped and a missing end marker is an error.
		/// </summary>
		static string extract_xml(ResponseMessage msg)
		{
			var xstr = cp1251.GetString(msg.xdata);
			if (xstr.StartsWith("=XMLFILE="))
			{
				var pos = xstr.IndexOf("=EOFXMLFILE=");
				if (pos != -1)
					return xstr.Substring("=XMLFILE=".Length, pos - "=XMLFILE=".Length);
			}

			throw new EkkrDataException("Получен некорректный документ");
		}

		string XMLCMD(string cmd)
		{
			ResponseMessageList response;
			try
			{
				response = ekkr.Command(cmd);
			}
			catch (EkkrOperationErrorException ex)
			{
				// A SOFTpNODATA reply means no document exists, reported as null; FindFirst and
				// FindNext therefore also return null, which Search relies on to stop.
				if (ex.Response != null && ex.Response.ContainsMessage("SOFTpNODATA"))
					return null;

				throw;
			}

			return extract_xml(response);
		}

		public override string ToString()
		{
			return "<КСЕФ object>";
		}
	}
}
