using System;
using System.Xml.Serialization;
using Brivato.EKKR;

namespace Brivato.Internal.XML
{
    [EkkrCommand("GLCN")]
    [XmlPath("m301_documents_info", "documents_info")]
    abstract class m301_documents_info2 : IEkkrAnswer
    {
        [Field(1, 10)]
        public abstract long ПоследнийЗакрытыйТоварныйЧек { get; }

        [Field(2, 10)]
        public abstract long ПоследнийЧекНП { get; }

        [XmlAttribute(AttributeName = "last_check_num")]
        public long ПоследнийЧек { get { return Math.Max(ПоследнийЗакрытыйТоварныйЧек, ПоследнийЧекНП); } }

        [XmlAttribute(AttributeName = "last_doc_num")]
        [Field(3, 10)]
        public abstract long ПоследнийСлужебныйДокумент1 { get; }

        [XmlAttribute(AttributeName = "last_serv_doc_num")]
        [Field(4, 10)]
        public abstract long ПоследнийСлужебныйДокумент2 { get; }

        public long ПоследнийСлужебныйДокумент { get { return Math.Max(ПоследнийСлужебныйДокумент1, ПоследнийСлужебныйДокумент2); } }

        [Field(5, 4)]
        public abstract int ПоследняяТранзакцияПоНП { get; }

        [Field(6, 2)]
        public abstract int ПоследняяИспользованаяЯчейкаОтложеногоЗаказа { get; }

        [Field(7, 1)]
        public abstract int РежимДвухЭККР { get; }

        [Field(8, 1)]
        public abstract int ДваЭККР_SLAVE { get; }

        /// <summary>
        /// Режим артикульной таблицы.
        /// </summary>
        [XmlAttribute(AttributeName = "article_mode")]
        [Field(9, 1)]
        public abstract int РежимАртикульнойТаблицы { get; }

        /// <summary>
        /// Field 10 is skipped, so the Z-report flag is read from field 11.
        /// </summary>
        [UnusedField(10, 1)]
        [Field(11, 1)]
        public abstract bool ZОтчётВыполнен { get; }

        [XmlAttribute]
        public int fiscal_report_made { get { return ZОтчётВыполнен ? 1 : 0; } }

        [XmlAttribute(AttributeName = "fiscal_report_num")]
        [Field(12, 4)]
        public abstract int НомерZОтчёта { get; }

        public abstract string EkkrAnswer { get; }
    }
}
