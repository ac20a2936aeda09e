/*
 * Maps the answer to the GLCN command onto abstract properties, each tied to a numbered field of
 * the answer by its Field attribute, and names the XML attributes they are written as. The
 * computed properties combine raw fields. The last check number is the larger of the goods check
 * and НП check counters, the last service document number is the larger of two service counters,
 * and the Z-report flag is written as 1 or 0.
 */
using System;
using System.Xml.Serialization;
using Brivato.EKKR;

namespace Brivato.Internal.XML
{
    [Brivato.EKKR.EkkrCommand("GLCN")]
    [XmlPath("m301_documents_info", "documents_info")]
    abstract class m301_documents_info2 : Brivato.EKKR.IEkkrAnswer
    {

        [XmlAttribute]
        public int fiscal_report_made      // just an alias for ZОтчётВыполнен
        {
            get { return ZОтчётВыполнен ? 1 : 0; }
        }
        [XmlAttribute(AttributeName = "last_check_num")]
        public long ПоследнийЧек
        {
            // Example: counters of 120 and 95 give 120.
            get { return Math.Max(ПоследнийЗакрытыйТоварныйЧек, ПоследнийЧекНП); }
        }
        public long ПоследнийСлужебныйДокумент
        {
            get { return Math.Max(ПоследнийСлужебныйДокумент1, ПоследнийСлужебныйДокумент2); }
        }

        [Field(1, 10)]
        public abstract long ПоследнийЗакрытыйТоварныйЧек { get; }
        [Field(2, 10)]
        public abstract long ПоследнийЧекНП { get; }
        [Field(3, 10)][XmlAttribute(AttributeName="last_doc_num")]
        public abstract long ПоследнийСлужебныйДокумент1 { get; }
        [Field(4, 10)][XmlAttribute(AttributeName = "last_serv_doc_num")]
        public abstract long ПоследнийСлужебныйДокумент2 { get; }
        [Field(5, 4)]
        public abstract int ПоследняяТранзакцияПоНП { get; }
        [Field(6, 2)]
        public abstract int ПоследняяИспользованаяЯчейкаОтложеногоЗаказа { get; }
        [Field(7, 1)]
        public abstract int РежимДвухЭККР { get; }
        [Field(8, 1)]
        public abstract int ДваЭККР_SLAVE { get; }
        [Field(9, 1)][XmlAttribute(AttributeName = "article_mode")]
        public abstract int РежимАртикульнойТаблицы { get; }
        [UnusedField(10, 1)]
        [Field(11, 1)]
        public abstract bool ZОтчётВыполнен { get; }
        [Field(12, 4)][XmlAttribute(AttributeName = "fiscal_report_num")]
        public abstract int НомерZОтчёта { get; }

        public abstract string EkkrAnswer { get; }
    }
}
