/*
 * Transaction info that adds an unsigned invoice number to the base TransactionInfo.
 */
namespace Brivato.Internal.OnlinePayment
{
    internal class ECRCommXTransactionInfo : TransactionInfo
    {
        public uint InvoiceNumber { get; set; }

    }
}
