/*
 * Builds the printer configuration XML from the text of one configuration answer and a tax table
 * that is read separately. The constructor parses that same text twice: once through the common
 * class and once through the money interface, each picking its own fields by its Field attributes.
 * ToXML then writes a root element that holds common and money, with the used taxes nested inside
 * money.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Brivato.EKKR;
using Brivato.EKKR.Data;

namespace Brivato.Internal.XML
{
    // Данные для кассового ПО
    // Это _НЕ_ ЕККР команда. Хотя искомая нами информация содержится внутри ответа
    class m301_printer_config : IToXML
    {
        /// <summary>
        /// The date, time and KeyPosition attributes are derived from raw fields rather than read
        /// directly.
        /// </summary>
        internal abstract class common
        {
            [Field(1, 10)][XmlAttribute]
            public abstract string SerialNumber { get; }

            [Field(2, 10, Trim = true)][XmlAttribute]
            public abstract string FiscalNumber { get; }

            [Field(3, 36, Trim = true)][XmlAttribute]
            public abstract string Owner { get; }

            [Field(4, 14)]
            public abstract EkkrDateTime DateTime { get; }

            [XmlAttribute()]
            public string date { get { return DateTime.ToString("MM/dd/yy", CultureInfo.InvariantCulture); } }

            [XmlAttribute()]
            public string time { get { return DateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture); } }

            [Brivato.EKKR.Field(5, 1)]
            protected abstract char _keyPosition { get; }
            [XmlAttribute()]
            public char KeyPosition
            {
                get
                {
                    // Turns the one-character raw position code into a letter. Any code not
                    // listed, such as 3, becomes '?'.
                    switch (_keyPosition)
                    {
                        case '0':
                            return 'O';
                        case '1':
                            return 'R';
                        case '2':
                            return 'X';
                        case '4':
                            return 'Z';
                        case '8':
                            return 'P';
                        default:
                            return '?';
                    }
                }
            }

            // Максимально возможное число артикулов в таблице
            [XmlAttribute()]
            public int? MaxArticles { get; set; }
        }

        internal interface money
        {
            [Format("MM/dd/yy")]
            [Brivato.EKKR.UnusedField(1, 136)]
            [XmlAttribute]
            [Brivato.EKKR.Field(2, 8)]
            Brivato.EKKR.Data.EkkrDate date { get; }

            [Brivato.EKKR.Field(3, 1)]
            [XmlAttribute]
            int DecPointPosition { get; }
            [Brivato.EKKR.Field(4, 3)]
            [XmlAttribute]
            string name { get; }
        }

        readonly common ci;
        readonly money mc;
        readonly m301_taxes taxes;

        public m301_printer_config(string conf, m301_taxes taxes)
        {
            // Both parses read the same string, so conf must hold the fields of both views.
            ci = Serializer.Unserialize<common>(conf);
            mc = Serializer.Unserialize<money>(conf);
            this.taxes = taxes;
        }

        public XDocument ToXML()
        {
            // Only taxes whose index passes Between(1, 8) are written, and the rest of the table
            // is dropped.
            var used_taxes = taxes.taxes.Where(a => a.index.Between(1, 8));

            XDocument doc = new XDocument(
                new XElement("m301_printer_config",
                    new XElement("common", ci.get_attributes().ToArray()),
                    new XElement("money",  mc.get_attributes().ToArray(),
                        new XElement("taxes", used_taxes.Select(t => new XElement("tax", t.get_attributes())).ToArray())
                    )
                )
            );
            return doc;
        }
    }
}
