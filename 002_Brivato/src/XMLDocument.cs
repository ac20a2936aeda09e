using System;
using System.Xml.Linq;
using Brivato.Internal;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Brivato
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class XMLDocument
    {
        protected readonly XElement DAT;
        public string RawXML { get; private set; }
        /// <summary>
        /// Accepts plain digits only: a sign, whitespace or separators in DI throw, and a missing
        /// DI attribute also throws.
        /// </summary>
        public int Id { get { return int.Parse(DAT.Attribute("DI").Value, NumberStyles.None); } }

        /// <summary>
        /// Null when TS is absent or is not exactly yyyyMMddHHmmss, e.g. "20240131235959".
        /// </summary>
        public DateTime? Timestamp {
            get {
                XElement TS;
                if ((TS = DAT.Element("TS")) != null) {
                    DateTime timestamp;
                    if (DateTime.TryParseExact(TS.Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                        return timestamp; }
                return null; }}

        /// <summary>
        /// The element passed here is where Id and Timestamp look for DI and TS.
        /// </summary>
        internal XMLDocument(string xml, XElement DAT) {
            RawXML = xml;
            this.DAT = DAT; }

        public virtual DocumentType DocumentType { get { return DocumentType.Unknown; }}

        public static XMLDocument Parse(string xml) {
            // Null input gives null rather than an exception.
            if (xml == null)
                return null;
            using (var strings = new StringReader(xml))
            using (var reader = XmlReader.Create(strings, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment })) {
                reader.MoveToContent();
                var DAT = (XElement)XNode.ReadFrom(reader);
                if (DAT.Name != "DAT")
                    throw new EkkrDataException("Получен документ недопустимого формата");
                // A C element takes precedence over Z; C types other than 0, 1 and 2 stay generic.
                var C = DAT.Element("C");
                if (C != null) {
                    switch (C.AttributeValue<string>("T")) {
                        case "0":  // Sales
                        case "1":  // Refund
                            return new FiscalCheck(xml, C);
                        case "2":  // Cash operation
                            return new CashOperationDocument(xml, C);
                        default:
                            return new XMLDocument(xml, C); } }
                var Z = DAT.Element("Z");
                if (Z != null) {
                    return new ZReportDocument(xml, Z); }
                // Neither C nor Z is present, so the document stays generic over DAT itself.
                return new XMLDocument(xml, DAT); }}

        public override string ToString() { return "Неизвестный документ"; }}}
