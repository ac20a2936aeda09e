/*
 * Declares read-only record shapes for replies to device commands named by four-letter codes. Each
 * property is tied by a Field attribute to a numbered position and by an XmlSerializer attribute
 * to an XML attribute or element name. The command code (EkkrCommand) and XmlPath attributes sit
 * on each interface, and the per-value Field attributes sit on each property. The interfaces
 * declare only getters, so the values come from whatever implements them. The CNAL taxes reply
 * nests an array of tax records, and CustomConverter hands their parsing to tax_parser.
 */
using System.Collections.Concurrent;
using System.Linq;
using Tasks = System.Threading.Tasks;
using System.Transactions;
using System.Runtime.Serialization.Json;
using System.IO.Ports;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


using Brivato.EKKR;
using Brivato.Internal.OnlinePayment;
using Brivato.Internal.XML;

namespace Brivato.Internal.XML
{
    /// <summary>
    /// Unlike the attribute-mapped interfaces below, this contract has the implementer build the
    /// whole XDocument itself through ToXML.
    /// </summary>
    interface IToXML
    {
        System.Xml.Linq.XDocument ToXML();
    }

    /// <summary>
    /// cash_info from CCAS
    /// </summary>
    [EkkrCommand("CCAS")]
    [XmlPath("m301_cash_info", "cash_info")]
    interface m301_cash_info
    {
        /// <summary>
        /// Field ordinals here run 1 to 8 in declaration order, and the second argument is 11 on
        /// every property of this record.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [Field(1, 11)]
        long rest { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(2, 11)]
        long income { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(3, 11)]
        long outcome { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(4, 11)]
        long sales { get; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "return")]
        [Field(5, 11)]
        long @return { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(6, 11)]
        long total { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(7, 11)]
        long check_income { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(8, 11)]
        long check_outcome { get; }

    }

    /// <summary>
    /// check_info
    /// </summary>
    [XmlPath("m301_check_info", "check_info")]
    interface m301_check_info
    {
        /// <summary>
        /// In this record the second Field argument is 10 for all nine values, against 11 in
        /// cash_info and 12 in fiscal_info.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [Field(1, 10)]
        long check_number { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(2, 10)]
        long total { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(3, 10)]
        long onsale_taxes { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(4, 10)]
        long included_taxes { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(5, 10)]
        long saleincluded_taxes { get; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "return")]
        [Field(6, 10)]
        long @return { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(7, 10)]
        long return_onsale_taxes { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(8, 10)]
        long return_included_taxes { get; }

        [System.Xml.Serialization.XmlAttribute]
        [Field(9, 10)]
        long return_saleincluded_taxes { get; }
    }

    /// <summary>
    /// documents_info from GLCN
    /// </summary>
    [EkkrCommand("GLCN")]
    [XmlPath("m301_documents_info", "documents_info")]
    interface m301_documents_info
    {
        [Field(1, 10)]
        [System.Xml.Serialization.XmlAttribute]
        long last_check_num { get; }

        [Field(2, 10)]
        [System.Xml.Serialization.XmlAttribute]
        long last_doc_num { get; }

        [Field(3, 10)]
        [System.Xml.Serialization.XmlAttribute]
        long last_serv_doc_num { get; }

        /// <summary>
        /// From here the second Field argument drops from 10 to 1, and it is 4 for
        /// fiscal_report_num, so it varies within this record.
        /// </summary>
        [Field(4, 1)]
        [System.Xml.Serialization.XmlAttribute]
        int article_mode { get; }

        /// <summary>
        /// Position 5 is declared with UnusedField on this property and the Field ordinal jumps to
        /// 6, so no property reads position 5.
        /// </summary>
        [UnusedField(5, 1)]
        [Field(6, 1)]
        [System.Xml.Serialization.XmlAttribute]
        int fiscal_report_made { get; }

        [Field(7, 4)]
        [System.Xml.Serialization.XmlAttribute]
        int fiscal_report_num { get; }
    }


    /// <summary>
    /// fiscal_info from CFIS
    /// </summary>
    [EkkrCommand("CFIS")]
    [XmlPath("m301_fiscal_info", "fiscal_info")]
    interface m301_fiscal_info
    {


        /// <summary>
        /// All twenty values use 12 as the second argument; ordinals 1 to 10 are totals and 11 to
        /// 20 the matching returns in the same tax order.
        /// </summary>
        [Field(1, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long total { get; }

        [Field(2, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax1_total { get; }

        [Field(3, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax2_total { get; }

        [Field(4, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax3_total { get; }

        [Field(5, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax4_total { get; }

        [Field(6, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax5_total { get; }

        [Field(7, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax6_total { get; }

        [Field(8, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax7_total { get; }

        [Field(9, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax8_total { get; }

        [Field(10, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long untaxed_total { get; }

        [Field(11, 12)]
        [System.Xml.Serialization.XmlAttribute(AttributeName = "return")]
        long @return { get; }

        [Field(12, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax1_return { get; }

        [Field(13, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax2_return { get; }

        [Field(14, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax3_return { get; }

        [Field(15, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax4_return { get; }

        [Field(16, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax5_return { get; }

        [Field(17, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax6_return { get; }

        [Field(18, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax7_return { get; }

        [Field(19, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long tax8_return { get; }

        [Field(20, 12)]
        [System.Xml.Serialization.XmlAttribute]
        long untaxed_return { get; }
    }

    /// <summary>
    /// taxes from CNAL
    /// </summary>

    [EkkrCommand("CNAL")]
    interface m301_taxes
    {
        /// <summary>
        /// Fields takes three numbers where Field takes two, and it backs an array. XmlElement with
        /// ElementName taxes makes XmlSerializer write each tax item as its own taxes element, with
        /// no wrapping element.
        /// </summary>
        [Fields(1, 8, 14)]
        [System.Xml.Serialization.XmlElement(ElementName = "taxes")]
        tax[] taxes { get; }
    }

    /// <summary>
    /// The ordinals below are listed out of declaration order: date is position 1 and index is
    /// position 2.
    /// </summary>
    [CustomConverter(typeof(tax_parser))]
    interface tax
    {
        [Field(2, 1)]
        [System.Xml.Serialization.XmlAttribute]
        int index { get; }

        /// <summary>
        /// Format gives the pattern MM/dd/yy: month, day, then a two-digit year, slash-separated.
        /// </summary>
        [Field(1, 8)]
        [System.Xml.Serialization.XmlAttribute]
        [Format("MM/dd/yy")]
        Brivato.EKKR.Data.EkkrDate date { get; }

        [Field(3, 1)]
        [System.Xml.Serialization.XmlAttribute]
        int type { get; }

        /// <summary>
        /// Only this field carries a third Field argument, 2, and it is the sole decimal in the
        /// file; every other value is long, int or EkkrDate.
        /// </summary>
        [Field(4, 4, 2)]
        [System.Xml.Serialization.XmlAttribute]
        decimal value { get; }
    }
}
