/*
 * Declares the second proxy's calls, most of which answer OperationResult where the first
 * interface answers int. A receipt can carry payments, discounts and total adjustments, each with
 * two tax indexes, as well as an RRN or an external transaction number. Advance and transfer
 * receipts each have their own open, line or setting, and close calls.
 */
namespace Brivato.Internal
{
	/// <summary>
	/// The calls M301ManagerApplication and ApplicationBase make through proxy2: the journal, payments,
	/// adjustments, advance and transfer receipts, extended payment forms, rounding and images.
	/// </summary>
	internal interface IM301Manager2014
	{
		КСЕФ КСЕФ { get; }
		int FiscalLines { get; }

		/// <summary>
		/// xpayment_id is nullable, and AddPayment answers int unlike its neighbours.
		/// </summary>
		int AddPayment(int sum, int paymentType, int? xpayment_id);
		OperationResult AddDiscount(int sum, string description, int vat1, int vat2);
		OperationResult AdjustTotals(int sum, XPaymentAdjustmentType type, string description, int vat1, int vat2);
		OperationResult SetCheckTotals(long сумма_реализации, long сумма_возврата);
		OperationResult SetRRN(string rrn);
		OperationResult SetExternalTransactionNumber(string number);

		OperationResult OpenAdvanceCheck(string отдел);
		OperationResult OpenAdvanceCompletionCheck(string отдел);
		OperationResult OpenAdvanceReturnCheck(string отдел);
		OperationResult AdvanceLine(string name, int price, decimal amount);
		OperationResult PrintAdvanceTotals(string текст);

		OperationResult OpenTransferReceipt(TransferReceiptDirection direction, string description);
		OperationResult SetTransferSender(string name, string id, string bank, string bankcode, string accountNumber);
		OperationResult SetTransferReceiver(string name, string id, string bank, string bankcode, string accountNumber);
		/// <summary>
		/// Amount and fee each take two tax indexes combined by a TaxCombiningMode;
		/// CloseTransferReceipt's flag chooses whether the form is printed.
		/// </summary>
		OperationResult SetTransferAmount(int amount, int tax1, int tax2, TaxCombiningMode mode);
		OperationResult SetTransferFee(int amount, int tax1, int tax2, TaxCombiningMode mode);
		OperationResult SetTransferPayment(int payment_form_id, string payment_system_name, string payment_system_transaction_id);
		OperationResult CloseTransferReceipt(bool print_form);

		OperationResult PrintExtendedPaymentsReport();
		OperationResult SetExtendedPaymentName(int index, string name);
		/// <summary>
		/// Answers an array of longs for an extended payment index; the settings test reads { 0, 0
		/// } for index 4 right after naming it.
		/// </summary>
		long[] GetExtendedPaymentTotals(int index, bool closed);
		OperationResult EnableRounding(bool enable);
		OperationResult SetMaxRounding(int value);
		int GetMaxRounding();

		/// <summary>
		/// UploadImage takes bytes and LoadImageFrom a path, both with x and y zoom; PrintImage
		/// takes only a placement flag.
		/// </summary>
		OperationResult UploadImage(byte[] image, int zoom_x, int zoom_y);
		OperationResult LoadImageFrom(string imagepath, int zoom_x, int zoom_y);
		OperationResult PrintImage(int placeBeforeFiscalPart);
	}
}
