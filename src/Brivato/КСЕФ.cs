/*
 * Reads stored documents from the device by sending text commands over EKKR.Connection. "XMLS"
 * followed by a date finds the first document, and "XMLX" fetches the next. XMLCMD turns a "no
 * data" error into null and pulls the XML out of the reply text. The Find methods return that text
 * either raw or parsed by XMLDocument.Parse. Search chains FindFirst and FindNext into a lazy
 * sequence bounded by a time range.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Brivato.EKKR;
using System.Collections.Generic;
using Brivato.Internal;
using System;


namespace Brivato
{
   /// <summary>
   /// Обеспечивает поиск, чтение и разбор документов, хранящихся в КСЕФ
   /// </summary>
   [ClassInterface(ClassInterfaceType.AutoDispatch)]
   [ComVisible(true)]
   [Guid("074D3010-FC88-4645-91D8-3B66E803A42B")]
   public class КСЕФ : IКСЕФ
   {
      private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
      /// <summary>
      /// Reply payloads are decoded as code page 1251.
      /// </summary>
      static readonly Encoding cp1251 = Encoding.GetEncoding(1251);
      private readonly EKKR.Connection ekkr;

      internal КСЕФ(EKKR.Connection ekkr)
      {
         this.ekkr = ekkr;
      }

      /// <summary>
      /// This overload accepts a DateTime or a string for COM callers and throws for any other
      /// type.
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      public virtual string FindFirstXML(object date)
      {
         if (date == null) throw new ArgumentNullException("date");

         if (date is DateTime)
         {
            return FindFirstXML((DateTime)date);
         }
         else if (date is string)
         {
            // The string is parsed with the current culture and throws FormatException if it is
            // not a valid date.
            DateTime d = DateTime.Parse((string)date);
            return FindFirstXML(d);
         }
         else
            throw new NotSupportedException("Недопустимый тип параметра 'date'");
      }

      [ComVisible(false)]
      public string FindFirstXML(DateTime date)
      {
         // Only the date part, as eight yyyyMMdd digits, is sent, so the time of day is ignored.
         var cmd = "XMLS{0:yyyyMMdd}".FormatWith(date);
         return XMLCMD(cmd);
      }

      public virtual string FindNextXML()
      {
         // XMLX carries no argument, so the document it returns depends on earlier commands on
         // this connection.
         return XMLCMD("XMLX");
      }

      public virtual XMLDocument FindNext()
      {
         return XMLDocument.Parse(FindNextXML());
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      public virtual XMLDocument FindFirst(object date)
      {
         if (date == null) throw new ArgumentNullException("date");

         if (date is DateTime)
         {
            return FindFirst((DateTime)date);
         }
         else if (date is string)
         {
            DateTime d = DateTime.Parse((string)date);
            return FindFirst(d);
         }
         else
            throw new NotSupportedException("Недопустимый тип параметра 'date'");
      }

      [ComVisible(false)]
      public virtual XMLDocument FindFirst(DateTime date)
      {
         return XMLDocument.Parse(FindFirstXML(date));
      }

      [ComVisible(false)]
      public IEnumerable<XMLDocument> Search(DateTime from, DateTime to, bool fast = false)
      {
         XMLDocument xdoc;
         // The lock covers only the search for the first document in range, and later FindNext
         // calls run outside it.
         lock (this)
         {
            xdoc = FindFirst(from);

            // In fast mode, a missing document on the start date ends the search without trying
            // later days.
            if (xdoc == null && fast) yield break;

            if (xdoc == null)
            {
               var start = from.Date;
               // Tries each later midnight strictly before to. If from is at 10:00 on day N and to
               // is at midnight of day N+2, only day N+1 is tried.
               for (var d = start.AddDays(1); d < to; d += TimeSpan.FromDays(1))
               {
                  xdoc = FindFirst(d);
                  if (xdoc != null) break;
               }
            }
            else
            {
               // Skips documents earlier than from. A document with a null Timestamp compares as
               // false and stops the skipping.
               while (xdoc.Timestamp < from)
               {
                  xdoc = FindNext();
                  if (xdoc == null) yield break;
               }
            }
         }

         // Stops at the first document at or after to, at the first null, or at a document with a
         // null Timestamp.
         while (xdoc != null && xdoc.Timestamp < to)
         {
            yield return xdoc;
            xdoc = FindNext();
         }
      }

      private static string extract_xml(ResponseMessageList response)
      {
         var done = response.GetMessageStartsWith("DONE");
         if (done.xdata != null)
         {
            var xml = cp1251.GetString(done.xdata);
            if (xml.StartsWith("=XMLFILE="))
            {
               var i = xml.IndexOf("=EOFXMLFILE=");
               if (i != -1)
               {
                  // 9 is the length of "=XMLFILE=", so "=XMLFILE=<DAT/>=EOFXMLFILE=" yields
                  // "<DAT/>".
                  return xml.Substring(9, i - 9);
               }
            }
         }
         throw new EkkrDataException("Получен некорректный ответ на команду XMLS");
      }

      private string XMLCMD(string cmd)
      {
         ResponseMessageList response;
         try
         {
            response = this.ekkr.Command(cmd);
         }
         catch (EkkrOperationErrorException ex)
         {
            // A SOFTpNODATA reply means there is no document, and the Find methods return null;
            // any other error is rethrown unchanged.
            if ((ex.Response != null) && ex.Response.ContainsMessage("SOFTpNODATA"))
            {
               return null;
            }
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
