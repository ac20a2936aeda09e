using System.Collections.ObjectModel;
using System.Xml.Schema;
using Brivato.Internal.Properties;

namespace Brivato.Internal
{
    // Общий класс для трех типов переводов денег - разфинансирования
    // 1 - приход из вне (переносим на кассу)
    // 2 - расход из кассы (переносим на другую кассу)
    // 3 - расход из кассы (сдаем в инкассацию)
    // ('Income', 'Transfer' и 'Collection')
    internal class transfer_receipt : IReceipt
    {
        readonly TransferReceiptDirection dir;
        public string Description { get; internal set; }
        public AmountWithTaxes Amount { get; internal set; }
        public AmountWithTaxes Fee { get; internal set; }
        public TaxCombiningMode TaxCombiningMode { get; internal set; }
        public int PaymentFormNumber { get; internal set; }
        public string PaymentSystemName { get; internal set; }
        public string TransactionId { get; internal set; }

        /// <summary>
        /// The direction is fixed here. The other properties can only be set from inside this
        /// assembly, so outside code sees them read-only.
        /// </summary>
        public transfer_receipt(TransferReceiptDirection dir)
        {
            this.dir = dir;
        }
    }
}
