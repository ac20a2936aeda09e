using System;
using System.Xml.Linq;
using Brivato.Internal;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brivato 
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public sealed class FiscalLine
    {
        readonly XElement P;

        internal FiscalLine(XElement P) { this.P = P; }

        /// <summary>
        /// PRC is in hundredths, e.g. 2550 gives 25.50.
        /// </summary>
        public decimal Price { [return: MarshalAs(UnmanagedType.Currency)]get { return 0.01m * P.AttributeValue("PRC", 100); }}

        public string Name { get { return P.AttributeValue<string>("NM", null); }}

        public int Code { get { return P.AttributeValue<int>("C"); }}

        public int Id { get { return P.AttributeValue<int>("N"); }}

        /// <summary>
        /// Q is in thousandths, parsed with the current culture, e.g. "1500" gives 1.5; no Q means
        /// 1.
        /// </summary>
        public decimal Quantity { get { 
            var attribute = P.Attribute("Q");
            if (attribute != null)
                return decimal.Parse(attribute.Value) * 0.001m;
            return decimal.One; }}

        public decimal SumWithoutDiscount { [return: MarshalAs(UnmanagedType.Currency)]get { return P.AttributeValue<int>("SM") * 0.01m; }}

        /// <summary>
        /// Matches D (discount) and S (surcharge) siblings by NI against this line's N, e.g. D 200
        /// and S 50 give 1.50. The result turns negative when surcharges win, and it is rescanned
        /// on every call.
        /// </summary>
        public decimal Discount { [return: MarshalAs(UnmanagedType.Currency)]get {
                var id = this.Id;
                var discounts = from D in P.Parent.Elements("D")
                                where D.AttributeValue<int>("NI") == id
                                select D.AttributeValue<int>("SM");
                var surcharges = from D in P.Parent.Elements("S")
                                 where D.AttributeValue<int>("NI") == id
                                 select D.AttributeValue<int>("SM");
                return (discounts.Sum() - surcharges.Sum()) * 0.01m; }}

        public decimal SumWithDiscount { [return: MarshalAs(UnmanagedType.Currency)]get { return this.SumWithoutDiscount - this.Discount; }}

        public decimal Sum { [return: MarshalAs(UnmanagedType.Currency)]get { return this.SumWithDiscount; }}

        /// <summary>
        /// A positive discount is shown with "-", a net surcharge with "+", and zero gets no
        /// suffix.
        /// </summary>
        public override string ToString() {
            var discount = this.Discount;
            if (discount == decimal.Zero)
                return "'{0}' {1:0.00}x{2:0.###}".FormatWith(Name, Price, Quantity);
            else if (discount > decimal.Zero)
                return "'{0}' {1:0.00}x{2:0.###}-{3:0.00}".FormatWith(Name, Price, Quantity, discount);
            else
                return "'{0}' {1:0.00}x{2:0.###}+{3:0.00}".FormatWith(Name, Price, Quantity, -discount); }}}
