/*
 * Defines the bonus-account kind of payment adjustment, which supplies a display string and two
 * four-character command codes for the XPaymentAdjustment base to use.
 */
using Brivato.Internal;

namespace Brivato
{
    [XPaymentAdjustmentType(XPaymentAdjustmentType.Bonus)]
    sealed class BonusAccount : XPaymentAdjustment
    {
        /// <summary>
        /// Internal constructor, so only code in this assembly can create instances.
        /// </summary>
        internal BonusAccount() { }


        public override string ToString()
        {
            return "Бонусный счёт";
        }


        protected override string Команда_для_зачисления
        {
            get { return "BONS"; }
        }


        protected override string Команда_для_оплаты
        {
            get { return "mBNS"; }
        }
    }
}
