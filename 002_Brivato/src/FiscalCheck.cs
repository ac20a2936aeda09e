using System;
using Brivato.Internal;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brivato.Internal.NLog;
using System.Runtime.InteropServices;

namespace Brivato
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public sealed class FiscalCheck : XMLDocument, IEnumerable<FiscalLine>
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Lazy<FiscalLine[]> _lines;  // Wrap to allow lazy loading, because most API calls do not require items
        private readonly Lazy<Payments> _payments;
        readonly XElement C, E;
        private FiscalLine[] lines { get { return _lines.Value; }}
      
        internal FiscalCheck(string xml, XElement C)
            : base(xml, C.Parent) {
            this.C = C;
            E = C.Element("E");
            // Lines keep document order of the P elements, and the array is built once on first
            // access.
            _lines = new Lazy<FiscalLine[]>(()=>C.Elements("P").Select(P => new FiscalLine(P)).ToArray());
            _payments = new Lazy<Payments>(()=>Payments.FromC(C));}

        public override DocumentType DocumentType {
            get {
                // Unknown T values log a warning on every call, including each ToString.
                switch (C.AttributeValue<string>("T")) {
                    case "0":
                        return DocumentType.FiscalCheck;
                    case "1":
                        return DocumentType.FiscalCheck_Return;
                    default:
                        logger.Warn("Обнаружен фискальный чек неизвестного типа: " + C.AttributeValue<string>("T"));
                        return DocumentType.Unknown; }}}

        /// <summary>
        /// One-based: 1 is the first line, and out-of-range numbers return null instead of
        /// throwing.
        /// </summary>
        public FiscalLine this[int number] {
            get {
                if ((number < 1) || (number > lines.Length))
                    return null;
                return lines[number - 1]; }}

        public int Number { get { return E.AttributeValue<int>("NO"); }}

        public int Count { get { return lines.Length; }}

        public string ReferencedCheckNumbers { get { return E.AttributeValue<string>("RNO", null); }}

        /// <summary>
        /// SM is in hundredths, e.g. "12345" gives 123.45; Currency marshalling keeps COM clients
        /// on a fixed-point type.
        /// </summary>
        public decimal Sum { [return: MarshalAs(UnmanagedType.Currency)]get { return E.AttributeValue<int>("SM") * 0.01m; }}

        /// <summary>
        /// Both enumerators walk the same cached array as the indexer.
        /// </summary>
        IEnumerator<FiscalLine> IEnumerable<FiscalLine>.GetEnumerator() { return ((IEnumerable<FiscalLine>)lines).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return lines.GetEnumerator(); }

        public override string ToString() {
            switch (this.DocumentType) { 
                default:
                    return "Фискальный чек №" + this.Number;
                case DocumentType.FiscalCheck:
                    return "Фискальный чек №{0} (реализация)".FormatWith(this.Number);
                case DocumentType.FiscalCheck_Return:
                    var numbers = ReferencedCheckNumbers;
                    return (numbers != null)
                         ? "Фискальный чек №{0} (возврат по {1})".FormatWith(this.Number, numbers)
                         : "Фискальный чек №{0} (возврат)".FormatWith(this.Number); }}

        /// <summary>
        /// Cash is whatever Payments holds at index 0.
        /// </summary>
        public decimal Cash { [return: MarshalAs(UnmanagedType.Currency)]get { return this.Payments[0]; }}

        public Payments Payments { get { return _payments.Value; }}}}
