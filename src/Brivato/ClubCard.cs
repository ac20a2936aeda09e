using Brivato.Internal;

namespace Brivato
{
    /// <summary>
    /// Defines the club-card kind of payment adjustment, which supplies a display string and two
    /// four-character command codes for the XPaymentAdjustment base to use.
    /// </summary>
    [XPaymentAdjustmentType(XPaymentAdjustmentType.ClubCard)]
    sealed class ClubCard : XPaymentAdjustment
    {
        /// <summary>
        /// Internal constructor, so only code in this assembly can create instances.
        /// </summary>
        internal ClubCard() { }


        public override string ToString()
        {
            return "Клубная карта";
        }


        protected override string Команда_для_зачисления
        {
            get { return "CLCR"; }
        }


        protected override string Команда_для_оплаты
        {
            get { return "mCLC"; }
        }
    }
}
