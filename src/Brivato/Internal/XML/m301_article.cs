/*
 * Describes one article record for XML output. XmlPath gives the element names, and each abstract
 * property's Field attribute ties it to a numbered field of the raw record.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Brivato.EKKR;

namespace Brivato.Internal.XML
{
    [XmlPath("m301_article", "article")]
    abstract class m301_article
    {
        [Field(1, 4, CustomConverter = typeof(M4CACConverter)), XmlAttribute]
        public abstract int index { get; }
        [Field(2, 24, Trim = true), XmlAttribute]
        public abstract string name { get; }
        [Field(3, 1, CustomConverter = typeof(Brivato.EKKR.Data.ARTD_Делимость_Converter))]
        public abstract bool делимость { get; set; }
        [Field(4, 8)]
        protected abstract string taxes_string { get; }
        [Field(5, 10), XmlAttribute]
        public abstract long soldqty { get; }
        [Field(6, 10), XmlAttribute]
        public abstract long salesum { get; }

        [XmlAttribute()]
        public string taxes
        {
            get
            {
                // Lists the 1-based positions in taxes_string that hold one of the eight tax
                // letters. For example, А at position 0 and В at position 2 give 1,3.
                return taxes_string
                    .Select((c, idx) => "АБВГДЕЖЗ".IndexOf(c) >= 0 ? idx + 1 : 0)
                    .Where(a => a != 0)
                    .Join(",");
            }
        }
        [XmlAttribute()]
        public int dividual
        {
            // Writes the divisibility flag as 1 or 0.
            get { return делимость ? 1 : 0; }
        }
    }
}
