using Brivato.Internal;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using System;
using System.Globalization;
using System.IO;


namespace Brivato
{
   /// <summary>
   /// Представляет документ, полученный из КСЕФ
   /// </summary>
   [ClassInterface(ClassInterfaceType.AutoDispatch)]
   [ComVisible(true)]
   public class XMLDocument
   {
      /// <summary>
      /// Holds the element the document was built with. Id and Timestamp read from it.
      /// </summary>
      protected readonly XElement DAT;

      /// <summary>
      /// Исходный XML документа
      /// </summary>
      public string RawXML { get; private set; }

      /// <summary>
      /// Идентификатор документа
      /// </summary>
      public int Id
      {
         get
         {
            var str = DAT.Attribute("DI").Value;
            // NumberStyles.None accepts digits only, with no sign or whitespace. A missing DI
            // attribute throws on .Value.
            return int.Parse(str, NumberStyles.None);
         }
      }

      /// <summary>
      /// Дата и время, указанные в документе
      /// </summary>
      /// <remarks>Время указывается по часовому поясу, в котором установлена касса, а возвращаемое значение является значением времени в системном часовом поясе</remarks>
      public DateTime? Timestamp
      {
         get
         {
            var TSE = DAT.Element("TS");
            DateTime t;
            // Null when TS is absent or not exactly yyyyMMddHHmmss. The parsed value is returned
            // as is, with no time zone conversion.
            if (TSE != null && DateTime.TryParseExact(TSE.Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
               return t;
            }
            return null;
         }
      }

      internal XMLDocument(string xml, XElement DAT)
      {
         RawXML = xml; this.DAT = DAT;
      }

      public virtual DocumentType DocumentType
      {
         get
         {
            return DocumentType.Unknown;
         }
      }

      public static XMLDocument Parse(string xml)
      {
         // Null input gives null, which is what XMLCMD returns when there is no data.
         if (xml == null) return null;

         using (var sr = new StringReader(xml))
         using (var reader = XmlReader.Create(sr, new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Fragment }))
         {
            // Only the first element is read, and it must be DAT.
            reader.MoveToContent();
            var DAT = (XElement)XNode.ReadFrom(reader);
            if (DAT.Name != "DAT") throw new EkkrDataException("Получен документ недопустимого формата");

            var C = DAT.Element("C");
            if (C != null)
            {
               // T values 0 and 1 are checks, and 2 is a cash operation. Other values fall back to
               // the base type, holding DAT.
               switch (C.AttributeValue<string>("T"))
               {
                  case "0":
                  case "1":
                     return new FiscalCheck(xml, C);

                  case "2":
                     return new CashOperationDocument(xml, C);

                  default:
                     return new XMLDocument(xml, DAT);
               }
            }

            // Without a C element, a Z element marks a shift report.
            var Z = DAT.Element("Z");
            if (Z != null)
               return new ZReportDocument(xml, Z);

            return new XMLDocument(xml, DAT);
         }
      }

      public override string ToString()
      {
         return "Неизвестный документ";
      }
   }
}
