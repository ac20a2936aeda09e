/*
 * Declares the older signatures that clash with the current ones. Article is a plain int,
 * CloseCheckEx and MoveCash lack the RRN and description arguments, PrintBarcode is typed, and
 * ShowStatusDialogs is a write-only IntPtr.
 */
namespace Brivato.Obsolete.M301ManagerPlus
{
	/// <summary>
	/// The calls of the older interface whose signatures differ from the current ones;
	/// M301ManagerApplication implements them explicitly.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public interface IM301Manager
	{
		int Init(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName);
		int InitEx(int PortNumber, string CashierName, string CashierPassword, int ShowStatusDialogs, string CallerApplicationName, string RemoteHostName);
		int FiscalLine(string GoodName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article);
		int FiscalLineEx(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int Discount);
		int CloseCheckEx(int Cash, int PayCheck, int Credit, int Packing);
		int MoveCash(int MoveDirection, int CashSum);
		int PrintBarcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJournal, string Barcode);
		/// <summary>
		/// IM301Manager2013 has an int ShowStatusDialogs property, so a class implementing both
		/// interfaces can expose this one only explicitly.
		/// </summary>
		System.IntPtr ShowStatusDialogs { set; }
	}
}
