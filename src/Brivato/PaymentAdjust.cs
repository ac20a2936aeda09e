/*
 * Two sealed payment adjustment kinds, each marked with its XPaymentAdjustmentType value, supply
 * the base class XPaymentAdjustment with command strings through two overridden properties, and
 * only this assembly can create them.
 */
using Brivato.EKKR;
using Brivato.Internal;

namespace Brivato
{
	[XPaymentAdjustmentType(XPaymentAdjustmentType.Discount)]
	sealed class Discount : XPaymentAdjustment
	{
		internal Discount() { }

		public override string ToString()
		{
			return "Скидка";
		}

		protected override string Команда_для_зачисления
		{
			// Discount has no command for Команда_для_зачисления, so reading this property throws
			// NotSupportedException.
			get { throw new System.NotSupportedException(); }
		}

		protected override string Команда_для_оплаты
		{
			get { return "mDIS"; }
		}
	}

	[XPaymentAdjustmentType(XPaymentAdjustmentType.GiftCertificate)]
	sealed class GiftCertificate : XPaymentAdjustment
	{
		internal GiftCertificate() { }

		public override string ToString()
		{
			return "Подарочный сертификат";
		}

		protected override string Команда_для_зачисления
		{
			get { return "SERT"; }
		}

		protected override string Команда_для_оплаты
		{
			get { return "mSRT"; }
		}
	}
}
