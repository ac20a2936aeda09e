/*
 * Holds a terminal transaction's authorization code, RRN and receipt text; ToString leaves out the
 * receipt.
 */
namespace Brivato.Internal.OnlinePayment
{
    class TransactionInfo : ITransactionInfo
    {
        public string AuthCode { get; set; }

        public string RRN { get; set; }

        public string Receipt { get; set; }

        public override string ToString()
        {
            return string.Format("AuthCode:{0}, RRN:{1}", AuthCode, RRN);
        }
    }
}
