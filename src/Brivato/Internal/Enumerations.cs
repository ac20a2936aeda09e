namespace Brivato.Internal
{
	/// <summary>
	/// Kinds of total adjustment; M301ManagerApplication casts the caller's number to it.
	/// </summary>
	internal enum XPaymentAdjustmentType
	{
		Discount = 1,
		Bonus = 2,
		GiftCertificate = 3,
		ClubCard = 4,
		Advance = 5,
		GoodsSold = 6,
	}

	internal enum НаправлениеЧека
	{
		Реализация = 0,
		Возврат = 1,
	}
}
