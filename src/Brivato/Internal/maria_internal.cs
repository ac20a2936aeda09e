/*
 * Drives a fiscal device through the shared connection `ekkr`: most public methods format a text
 * command and send it, or pass the call on to the receipt object that holds the state of the
 * current document. At most one fiscal receipt (`receipt`) and one transfer receipt (`transfer`)
 * are tracked at a time. Opening methods first pass throw_if_already_opened, later calls reach the
 * document through open_receipt or open_transfer, and closing or aborting clears the field. Fiscal
 * lines without an article code get one automatically: a hash of name, divisibility and taxes is
 * mapped into a nine-digit range and probed with ARTD queries, with results kept in a static
 * cache. Connection setup (Init, InitEx, InitAuto, Open) has to open `ekkr` before any command,
 * and Done, Close or Dispose end it. Z reports, settlement and retried commands lock on `ekkr` so
 * they cannot interleave with other locked sequences.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brivato.EKKR;
using Brivato.EKKR.Data;
using Castle.DynamicProxy;
using Brivato.Internal.BLToolkit.Common;
using Brivato.Internal.OnlinePayment;
using NLog;
using Brivato.Internal.Properties;
using Brivato.Internal.Validation;
using Brivato.Internal.XML;
using Data = Brivato.EKKR.Data;
namespace Brivato.Internal
{
	[ComVisible(false)]
	sealed partial class maria_internal : IEkkrConfig, IDisposable
	{
		//transfer receipt
		transfer_receipt transfer;
		/// <summary>
		/// Gives access to the transfer receipt and throws when none is open, so the SetTransfer*
		/// setters that use it fail before a transfer is opened and after it is closed.
		/// </summary>
		transfer_receipt open_transfer
		{
			get { return transfer ?? throw new InvalidOperationException("Чек перевода не открыт"); }
		}

		/// <summary>
		/// Checks only whether the transfer field is set, and does not throw; EnableRounding uses
		/// it to choose the transfer branch.
		/// </summary>
		bool has_transfer_receipt { get { return transfer != null; } }

		/// <summary>
		/// The device command is sent before the local transfer_receipt is created, so if the
		/// command throws there is no half-open local state. Any direction other than Send or
		/// Receive is rejected before anything is sent.
		/// </summary>
		public void OpenTransferReceipt([KnownEnumValue] TransferReceiptDirection dir, [String(1, 160)] string description)
		{
			throw_if_already_opened();
			switch (dir)
			{
				case TransferReceiptDirection.Send:
					ekkr.Command("PPRE");
					break;
				case TransferReceiptDirection.Receive:
					ekkr.Command("PPRE1");
					break;
				default:
					throw new ArgumentException();
			}
			// Description is only stored here; it reaches the device later, as part of the summary
			// command built in CloseTransferReceipt.
			transfer = new transfer_receipt(dir) { Description = description };
		}

		/// <summary>
		/// Unlike the amount, fee and payment setters, the sender and receiver details are sent to
		/// the device at once rather than stored on the transfer object. Each of the five fields is
		/// converted through LLV before formatting, and null is allowed for every field.
		/// </summary>
		public void SetTransferSender(
			[String(99,CanBeNull=true)] string name,
			[String(12,CanBeNull=true)] string id,
			[String(80,CanBeNull=true)] string bank,
			[String(12,CanBeNull=true)] string bankid,
			[String(34,CanBeNull=true)] string accountNumber
			) { ekkr.Command(string.Format("PSPR{0}{1}{2}{3}{4}", (LLV)name, (LLV)id, (LLV)bank, (LLV)bankid, (LLV)accountNumber)); }

		public void SetTransferReceiver(
			[String(99,CanBeNull=true)] string name, 
			[String(12,CanBeNull=true)] string id, 
			[String(80,CanBeNull=true)] string bank, 
			[String(12, CanBeNull=true)] string bankid,
			[String(34,CanBeNull=true)] string accountNumber
			) { ekkr.Command(string.Format("PRPR{0}{1}{2}{3}{4}", (LLV)name, (LLV)id, (LLV)bank, (LLV)bankid, (LLV)accountNumber)); }

		/// <summary>
		/// Amount and its two tax indexes are only kept in the open transfer until
		/// CloseTransferReceipt serializes them. Calling this again before closing replaces the
		/// earlier value.
		/// </summary>
		public void SetTransferAmount(
			[Positive] int amount, 
			[Range(0, 8)] int tax1, 
			[Range(0, 8)] int tax2, 
			TaxCombiningMode mode
			) { open_transfer.Amount = new AmountWithTaxes(amount, tax1, tax2, mode); }

		public void SetTransferFee(
			[NonNegative] int amount, 
			[Range(0, 8)] int tax1, 
			[Range(0, 8)] int tax2, 
			TaxCombiningMode mode
			) { open_transfer.Fee = new AmountWithTaxes(amount, tax1, tax2, mode); }

		/// <summary>
		/// Stores the form number and the payment-system details on the open transfer. They are
		/// sent only by CloseTransferReceipt, the form number as a single digit, which suits the
		/// 0..9 range.
		/// </summary>
		public void SetTransferPayment([Range(0, 9)] int payment_form_id, string payment_system_name, string payment_system_transaction_id)
		{
			var a = open_transfer;
			a.PaymentFormNumber = payment_form_id;
			a.PaymentSystemName = payment_system_name;
			a.TransactionId = payment_system_transaction_id;
		}

		/// <summary>
		/// Builds the one summary command that finishes the transfer from the values gathered by
		/// the setters. If Amount or Fee was never set, their Serialize calls run on whatever the
		/// transfer object holds.
		/// </summary>
		public void CloseTransferReceipt(bool print_form)
		{
			var a = open_transfer;
			try
			{
				// The seven arguments fill the placeholders in order. The form number and print
				// flag go through D1 formatting (form 3, printing on, gives "31"); the description
				// goes through LLLV and the two payment texts through LLV.
				var args = new object[7];
				args [0] = a.Amount.Serialize();
				args [1] = a.Fee.Serialize();
				args [2] = a.PaymentFormNumber;
				args [3] = print_form ? 1 : 0;
				args [4] = (LLLV)a.Description;
				args [5] = (LLV)a.PaymentSystemName;
				args [6] = (LLV)a.TransactionId;
				ekkr.Command(string.Format("PSUM{0}{1}{2:D1}{3:D1}{4}{5}{6}", args));
			}
			finally
			{
				// The transfer is cleared in finally, so after a failed summary command the local
				// state is gone and the caller has to open a new transfer.
				transfer = null;
			}
		}

		// receipt
		fiscal_receipt receipt;
		/// <summary>
		/// Returns the current receipt only while it reports IsOpen. A receipt that was closed
		/// stays in the field so GetCheckResult can read it, but this accessor throws for it.
		/// </summary>
		fiscal_receipt open_receipt
		{
			get
			{
				var r = receipt;
				if (r == null || !r.IsOpen)
					throw new InvalidOperationException("Нет открытого чека");
				return r;
			}
		}

		/// <summary>
		/// Used by the advance-only operations. It throws one message when no receipt is open and a
		/// different one when the open receipt is of another kind.
		/// </summary>
		fiscal_check_advance open_advance_receipt
		{
			get
			{
				if (receipt != null && receipt.IsOpen)
				{
					if (receipt is fiscal_check_advance)
						return (fiscal_check_advance)receipt;
					else
						throw new InvalidOperationException("Операция доступна только в при открытом чеке авансового платежа");
				}
				else
					throw new InvalidOperationException("Нет открытого чека");
			}
		}

		/// <summary>
		/// Same pattern as open_advance_receipt, but it requires the receipt to be a
		/// fiscal_check_advance_refund.
		/// </summary>
		fiscal_check_advance_refund open_advance_refund_receipt
		{
			get
			{
				if (receipt != null && receipt.IsOpen)
				{
					if (receipt is fiscal_check_advance_refund)
						return (fiscal_check_advance_refund)receipt;
					else
						throw new InvalidOperationException("Операция доступна только в при открытом чеке возврата авансового платежа");
				}
				else
					throw new InvalidOperationException("Нет открытого чека");
			}
		}

		/// <summary>
		/// Counts an open transfer as an open receipt as well, so opening checks, slip printing and
		/// barcode or image routing treat a transfer in progress like a fiscal receipt.
		/// </summary>
		bool has_open_receipt { get { return (receipt?.IsOpen ?? false) || transfer != null; } }

		/// <summary>
		/// Reads ExpectedCommands from the device configuration and returns true when either the
		/// PREP or the DBEG flag is set.
		/// </summary>
		public bool ekkr_can_open_receipt
		{
			get
			{
				var expectedCommands = ekkr.GetValue<CONf>().ExpectedCommands;
				// Any non-zero result of the mask counts, so one of the two flags is enough.
				return (expectedCommands & (ExpectedCommand.PREP | ExpectedCommand.DBEG)) != 0;
			}
		}

		/// <summary>
		/// Both device commands go through FailSafeCommand, and the local receipt and transfer are
		/// cleared afterwards, so the driver starts the next document from an empty state.
		/// </summary>
		public void AbortCheck()
		{
			ekkr.FailSafeCommand("CANC");
			ekkr.FailSafeCommand("CTXT");
			receipt = null;
			transfer = null;
		}

		public void ArticleReport()
		{
			ekkr.Command("ARTZ");
		}

		/// <summary>
		/// Shortcut that closes the open receipt with four zero arguments and no RRN.
		/// </summary>
		public int CloseCheck()
		{
			return CloseCheckEx(0, 0, 0, 0, null);
		}

		/// <summary>
		/// The parameters are passed on in the same order as they are declared (p0, p2, p1, p3).
		/// open_receipt throws when no receipt is open.
		/// </summary>
		public int CloseCheckEx(int p0, int p2, int p1, int p3, string rrn = null)
		{
			return open_receipt.close_check(p0, p2, p1, p3, rrn);
		}

		public void CloseGoodsGroup(string DiscountTotalsName, string UpcountTotalsName)
		{
			open_receipt.close_goods_group(DiscountTotalsName, UpcountTotalsName);
		}

		/// <summary>
		/// A non-zero PrintOnJornal only produces a warning; the document is closed with the same
		/// command either way.
		/// </summary>
		public void CloseTextDocument(int PrintOnJornal)
		{
			if (PrintOnJornal != 0)
				logger.Warn("CloseTextDocument(PrintOnJornal=true): not implemented");
			ekkr.Command("PRTX");
		}

		public void DiscountReport()
		{
			ekkr.Command("DIZV");
		}

		/// <summary>
		/// Cache for Taxes. It is volatile so a value stored by one thread is seen by the next
		/// reader without stale reads.
		/// </summary>
		volatile taxes_config _taxes;
		/// <summary>
		/// Built on first read from two answers: the CNAL value, and the text after the first four
		/// characters of the CNAM message in the reply to "CNAL+". Later reads return the cached
		/// object until the instance is discarded.
		/// </summary>
		public taxes_config Taxes
		{
			get
			{
				if (_taxes != null) return _taxes;
				var cnal = ekkr.GetValueFailsafe("CNAL");
				var cnam = ekkr.FailSafeCommand("CNAL+").GetMessageStartsWith("CNAM").Text.Substring(4);
				var taxes = new taxes_config(cnal, cnam);
				_taxes = taxes;
				return taxes;
			}
		}

		/// <summary>
		/// Decimal front end: it forwards to fiscalLine with divisibility on by default, so
		/// FiscalLineOptions decide the final flag. The result is the line value returned by the
		/// receipt multiplied by 0.01.
		/// </summary>
		public decimal? FiscalLine(string Name1, string Name2, [Positive] decimal Quantity, 
			[Positive] decimal Price, [PositiveOrNull] decimal? Sum, [NonNegative] decimal VAT, string discountName, 
			[PositiveOrNull] int? articleNumber, FiscalLineOptions options)
		{
			return fiscalLine(Name1, Name2, Quantity, true, Price, Sum, VAT, 
				discountName, articleNumber, options);
		}

		public int FiscalLine(string GoodsName, [NonNegative] int Qty,
			[Positive] int Price, [Values(0, 1)] int GoodsDividual, 
			[NonNegative] int Tax1Index, [NonNegative] int Tax2Index, [NonNegative] int? Article)
		{
			return FiscalLineEx(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, -1, null, 0);
		}

		/// <summary>
		/// Resolves an article code first (an explicit non-zero Article wins), then adds the line
		/// to the open receipt with the discount direction, name and value passed through
		/// unchanged.
		/// </summary>
		public int FiscalLineEx(string GoodsName, [NonNegative] int Qty,
		                        [Positive] int Price, [Values(0, 1)] int GoodsDividual, 
			[NonNegative] int Tax1Index, [NonNegative] int Tax2Index, [NonNegative] int? Article, 
			[Values(-1, 0, 1)] int DiscountDirection, string DiscountName, [NonNegative] int DiscountValue)
		{
			int articleNumber = autodetect_articleNumber(Article, GoodsName, GoodsDividual != 0, Tax1Index, Tax2Index);
			return open_receipt.AddFiscalLine(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, 
				articleNumber,	DiscountDirection, DiscountName, DiscountValue);
		}

		/// <summary>
		/// When a receipt is open the text joins that receipt; otherwise it goes straight to the
		/// POS printer with the same arguments.
		/// </summary>
		public void FreeTextLine([Values(0, 1)] int PlaceBeforeFiscalPart,
			[Values(0, 1)] int PrintOnJornal, [Values(0, 1, 2, 3)] int UseBoldStyle,
			string TextMessage)
		{
			if (receipt?.IsOpen ?? false)
				receipt.free_text_line(PlaceBeforeFiscalPart, PrintOnJornal, UseBoldStyle, TextMessage);
			else
				pos_printer.FreeTextLine(PlaceBeforeFiscalPart, PrintOnJornal, UseBoldStyle, TextMessage);
		}

		/// <summary>
		/// Style is packed by textstyle, and the journal flag is always 1.
		/// </summary>
		public void FreeTextLine([NotNull] string text, bool doubleWidth = false, bool doubleHeight = false)
		{
			if (receipt?.IsOpen ?? false)
			{
				// Text added before the first fiscal line is placed before the fiscal part (flag
				// 1); once the receipt has fiscal lines, it goes after them (flag 0).
				int PlaceBeforeFiscalPart = receipt.FiscalLines > 0 ? 0 : 1;
				receipt.free_text_line(PlaceBeforeFiscalPart, 1, textstyle(doubleWidth, doubleHeight), text);
			}
			else
				pos_printer.FreeTextLine(0, 1, textstyle(doubleWidth, doubleHeight), text);
		}

		/// <summary>
		/// The ARTD query key depends on the article-table mode. In the nine-digit mode the number
		/// is zero-padded, so 42 becomes "ARTD000000042"; in other modes it is converted by
		/// M4CACConverter.
		/// </summary>
		public string GetArticleInfo([Positive] int Article)
		{
			var artmode = РежимАртикульнойТаблицы(false);
			if (artmode == Data.РежимАртикульнойТаблицы.РегистрацияНовых9)
				return ekkr.GetValueFailsafe("ARTD{0:D9}".FormatWith(Article));
			else
			{
				var article = M4CACConverter.Convert(Article);
				return ekkr.GetValueFailsafe("ARTD" + article);
			}
		}

		public string GetArticleInfoXML([Positive] int Article)
		{
			return GetXML<m301_article>(GetArticleInfo(Article));
		}

		public string GetCashInfo()
		{
			return ekkr.GetValueFailsafe("CCAS");
		}

		public string GetCashInfoXML()
		{
			return GetXML<m301_cash_info>();
		}

		/// <summary>
		/// Returns 0 without a receipt. The checked cast raises OverflowException instead of
		/// wrapping when the tax total is outside int range.
		/// </summary>
		public int GetCheckOnSaleTaxes()
		{
			if (receipt == null)
				return 0;
			else
				return checked((int)receipt.СуммаНаложеныхНалоговРеализации);
		}

		public int GetCheckReturnOnSaleTaxes()
		{
			if (receipt == null)
				return 0;
			else
				return checked((int)receipt.СуммаНаложеныхНалоговВозврата);
		}

		/// <summary>
		/// Uses the same convert.toInt32(value, 10, 2) call as GetCheckSum, and returns 0 when no
		/// receipt exists.
		/// </summary>
		public int GetCheckReturnSum()
		{
			return receipt != null ? convert.toInt32(receipt.SumReturn, 10, 2) : 0;
		}

		/// <summary>
		/// Reads the last receipt even after it has closed, because only a null field gives 0.
		/// </summary>
		public int GetCheckSum()
		{
			if (receipt != null)
			{
				// ForcedRetailSum, when set, takes precedence over the accumulated Sum.
				var sum = receipt.ForcedRetailSum;
				return convert.toInt32(sum ?? receipt.Sum, 10, 2);
			}
			else
				return 0;
		}

		public string GetFiscalInfo()
		{
			return ekkr.GetValueFailsafe("CFIS");
		}

		public string GetFiscalInfoXML()
		{
			return GetXML<m301_fiscal_info>();
		}

		/// <summary>
		/// Zero when there is no receipt or it has no fiscal lines yet; otherwise LastLineTaxes
		/// goes through System.Convert.ToInt32.
		/// </summary>
		public int GetLastLineTaxes()
		{
			if (receipt == null || receipt.FiscalLines == 0)
				return 0;
			else
				return System.Convert.ToInt32(receipt.LastLineTaxes);
		}

		/// <summary>
		/// Maps the device key position to 0..5 in the order of the cases. Any other SysKey value
		/// throws instead of returning a number.
		/// </summary>
		public int GetPrinterKeyPosition()
		{
			switch (ekkr.GetValue<CONf>().SysKey)
			{
				case SysKey.Отключён: return 0;
				case SysKey.Работа: return 1;
				case SysKey.X: return 2;
				case SysKey.Z: return 3;
				case SysKey.Программирование: return 4;
				case SysKey.Не_задано: return 5;
				default: throw new InvalidOperationException("Неизвестное положение системного ключа ЭККР");
			}
		}

		public string GetTaxesInfo()
		{
			return ekkr.GetValueFailsafe("CNAL");
		}

		/// <summary>
		/// Only tax entries whose index passes Between(1, 8) are serialized, under the root, array
		/// and item names m301_taxes, taxes and tax.
		/// </summary>
		public string GetTaxesInfoXML()
		{
			return Brivato.Internal.XML.xserializer.ToString(
				ekkr.GetValue<m301_taxes>().taxes.Where(a => a.index.Between(1, 8)).ToArray(), 
				"m301_taxes", "taxes", "tax");
		}

		public void LongName(string Name)
		{
			open_receipt.LongName(Name);
		}

		/// <summary>
		/// The direction picks one of two command prefixes. The sum is zero-padded to ten digits
		/// (500 becomes "0000000500") and the description is appended as given.
		/// </summary>
		public void MoveCash([Values(0, 1)] int MoveDirection, [Positive] int CashSum, string description)
		{
			switch (MoveDirection)
			{
				case 0://Внесение
					// Case 0 is the deposit branch.
					ekkr.Command("CAIOO{0:D10}{1}", CashSum, description);
					break;
				case 1://Выплата
					ekkr.Command("CAIOI{0:D10}{1}",CashSum, description);
					break;
				default:
					throw new ArgumentException();
			}
		}

		/// <summary>
		/// Moves the device into the nine-digit article-table mode when the shift is closed.
		/// OpenCheck and OpenCheckEx call it before every new receipt, and any failure is logged
		/// and never reaches the caller.
		/// </summary>
		void silently_switch_to_ARMO2()
		{
			// Without a connection there is no CONf to tell the model: GetCONf below reports it.
			if (ekkr.Conf != null && Hardware >= Hardware.M301 && Hardware <= Hardware.M304) //Only M30x
				return;
			// GetCONf(false) is called when the early return did not apply.
			var config = ekkr.GetCONf(false);

			// The mode is re-read from the device with refresh on, so a stale cached article_mode
			// cannot hide a change.
			if (config.IsSmenaClosed && РежимАртикульнойТаблицы(true) != Data.РежимАртикульнойТаблицы.РегистрацияНовых9)
			{
				logger.Info("Перевод ЭККА в режим ARMO2");
				try
				{
					ekkr.FailSafeCommand("ARMO2");
					article_mode = Data.РежимАртикульнойТаблицы.РегистрацияНовых9;
				}
				catch (Exception e)
				{
					// Clearing the cache after a failure makes the next
					// РежимАртикульнойТаблицы(false) ask the device again instead of trusting a
					// guessed value.
					article_mode = null;
					logger.Error("При попытке изменить режим артикульной таблица ЭККА произошла ошибка: {0}", (Compact)e);
				}
			}
		}

		/// <summary>
		/// Order matters: the open-receipt check comes first, then the article-mode switch, then
		/// the receipt. fiscal_check_instant receives ReturnCheckNumber by ref, so its constructor
		/// can read and change the stored value.
		/// </summary>
		public void OpenCheck(string DepartmentName)
		{
			throw_if_already_opened();
			silently_switch_to_ARMO2();
			receipt = new fiscal_check_instant(ekkr, this, DepartmentName, ref ReturnCheckNumber);
		}

		/// <summary>
		/// A stale local receipt does not block a new one when the device reports it expects PREP
		/// or DBEG. In that case the new receipt simply replaces the field.
		/// </summary>
		private void throw_if_already_opened()
		{
			if (has_open_receipt && !ekkr_can_open_receipt)
				throw new InvalidOperationException("Нельзя открыть новый чек, пока не закрыт предыдущий");
		}

		/// <summary>
		/// Opens a normal receipt and then turns its direction to return. autodetect_articleNumber
		/// later gives 0 for lines of such a receipt.
		/// </summary>
		public void OpenReturnCheck(string DepartmentName)
		{
			OpenCheck(DepartmentName);
			receipt.ТекущееНаправлениеЧека = НаправлениеЧека.Возврат;
		}

		public void OpenGoodsGroup(string GroupName)
		{
			open_receipt.open_goods_group(GroupName);
		}

		/// <summary>
		/// The integer is sent unchanged and cast straight to the enum for the cache. No check ties
		/// the value to a defined enum member.
		/// </summary>
		public void SetArticleMode([NonNegative] int ArticleMode)
		{
			ekkr.FailSafeCommand("ARMO{0}", ArticleMode);
			article_mode = (Data.РежимАртикульнойТаблицы)ArticleMode;
		}

		/// <summary>
		/// Only 1 has an effect, switching the open receipt to return; 0 leaves the direction as it
		/// is and does not reset it.
		/// </summary>
		public void SetCurrentCheckDirection([Values(0, 1)] int CheckDirection)
		{
			if (CheckDirection == 1)
				open_receipt.ТекущееНаправлениеЧека = НаправлениеЧека.Возврат;
		}

		public void SetDeptAlias(string DeptAlias)
		{
			ekkr.FailSafeCommand("DEPT{0}", DeptAlias);
		}

		public void SetDiscountPrintMode([Values(0, 1)] int PrintMode)
		{
			ekkr.FailSafeCommand("NPDI{0}", PrintMode);
		}

		public void SetDiscountUpcountTotalsName(string DiscountTotalsName, string UpcountTotalsName)
		{
			//123456789_1234567890_12345678
			//         1         2
			ekkr.FailSafeCommand("ZDNM{0}{1}", DiscountTotalsName.ForceLength(22), UpcountTotalsName);
		}

		public void SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index)
		{
			open_receipt.SetDoubledTaxCalcMode(Tax1Index, Tax2Index);
		}

		/// <summary>
		/// Shared with the receipt constructors through ref. SetReturnCheckNumber stores a number
		/// as text and SetReturnCheckNumberStr stores any string, such as a list of numbers.
		/// </summary>
		string ReturnCheckNumber;
		public void SetReturnCheckNumber([Positive] int ReturnCheckNumber)
		{
			this.ReturnCheckNumber = ReturnCheckNumber.ToString();
		}

		public void SetReturnCheckNumberStr(string CheckNumbers)
		{
			ReturnCheckNumber = CheckNumbers;
		}

		public void Storn()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Cache of the article-table mode; null means unknown, and the next query goes to the
		/// device.
		/// </summary>
		Data.РежимАртикульнойТаблицы? article_mode;
		Data.РежимАртикульнойТаблицы IEkkrConfig.РежимАртикульнойТаблицы { get { return РежимАртикульнойТаблицы(false); } }
		/// <summary>
		/// With refresh false a cached mode is returned. Otherwise the GLCN answer is parsed and
		/// the cache refreshed, so a call with refresh true always costs one device query.
		/// </summary>
		public Data.РежимАртикульнойТаблицы РежимАртикульнойТаблицы(bool refresh)
		{
			if (article_mode != null && !refresh) return article_mode.Value;
			var glcn = ekkr.GetValueFailsafe("GLCN");
			// The answer length selects the layout; any length other than 37, 50 or 55 throws, and
			// the cache stays unchanged.
			switch (glcn.Length)
			{
				// In the 37-character layout the mode is the single digit at index 30.
				case 37:
					var artm = (Data.РежимАртикульнойТаблицы)int.Parse(glcn.Substring(30, 1));
					article_mode = artm;
					logger.Info("Режим артикульной таблицы: {0}", artm);
					return artm;

				// The 50- and 55-character layouts both keep the mode digit at index 48.
				case 50:
				case 55:
					var artm23 = (Data.РежимАртикульнойТаблицы)int.Parse(glcn.Substring(48, 1));
					logger.Info("Режим артикульной таблицы: {0}", artm23);
					article_mode = artm23;
					return artm23;

				default:
					throw new InvalidOperationException("Получен какой-то непонятный ответ от ЭККР на команду GLCN");
			}
		}
		public string PaymentTerminal { get; set; }
		/// <summary>
		/// Without a terminal the receipt is fiscal_check_deferred. With one, a terminal is created
		/// first, so a missing configuration throws before any receipt object exists.
		/// </summary>
		public void OpenCheckEx(string DepartmentName, bool use_payment_terminal)
		{
			throw_if_already_opened();
			silently_switch_to_ARMO2();
			// The terminal receipt also gets pos_printer and ParentWindow in addition to the usual
			// arguments.
			if (use_payment_terminal)
			{
				var terminal = create_terminal();
				receipt = new fiscal_check_with_online_payment(ekkr, this, terminal, pos_printer, DepartmentName, ParentWindow, ref ReturnCheckNumber);
			}
			else
				receipt = new fiscal_check_deferred(ekkr, this, DepartmentName, ref ReturnCheckNumber);
		}

		public void OpenReturnCheckEx(string DepartmentName, bool use_payment_terminal)
		{
			OpenCheckEx(DepartmentName, use_payment_terminal);
			receipt.ТекущееНаправлениеЧека = НаправлениеЧека.Возврат;
		}

		/// <summary>
		/// The configuration text set through PaymentTerminal takes precedence;
		/// TerminalConfig.Load() is used only when Parse returns null.
		/// </summary>
		private IPaymentTerminal create_terminal()
		{
			// When both sources give null, the method throws instead of creating a terminal.
			var terminal_config = TerminalConfig.Parse(PaymentTerminal) ?? TerminalConfig.Load();
			if (terminal_config == null)
				throw new InvalidOperationException("Терминал отсутствует или не настроен");

			switch (terminal_config.Type)
			{
				case PaymentTerminalType.ECRCommX:
					return new ECRCommX(terminal_config);
				case PaymentTerminalType.VeriFone:
					return new VeriFoneTerminal(terminal_config);
				case PaymentTerminalType.Emulator:
					return new Emulator();
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Each position 0..4 maps to one fixed command string; the trailing comments name
		/// positions 3 and 4.
		/// </summary>
		public void SetVirtualPrinterKeyPosition([Range(0, 4)] int p)
		{
			switch (p)
			{
				case 0: ekkr.FailSafeCommand("SVSL0"); break;
				case 1: ekkr.FailSafeCommand("SVSL11111"); break;
				case 2: ekkr.FailSafeCommand("SVSL22222"); break;
				case 3: ekkr.FailSafeCommand("SVSL43333"); break; //- Z
				case 4: ekkr.FailSafeCommand("SVSL84444"); break; //- Prog
				default: throw new ArgumentException();
			}
		}

		/// <summary>
		/// Reads the cached mode when there is one, so it may not reflect a change made on the
		/// device without a refresh.
		/// </summary>
		public int ArticleMode { get { return (int)РежимАртикульнойТаблицы(false); } }

		/// <summary>
		/// paymentType is limited to 0..19 by its attribute. xpayment_id may be null, because both
		/// comparisons are false for null and let it through; a value outside 0..50 throws.
		/// </summary>
		public void AddPayment([Positive] int sum, [Range(0, 19)] int paymentType, int? xpayment_id)
		{
			if (xpayment_id < 0 || xpayment_id > 50)
				throw new ArgumentOutOfRangeException();
			open_receipt.AddPayment(sum, paymentType, xpayment_id);
		}

		/// <summary>
		/// Converts the decimal line into the integer form of AddFiscalLine. A Sum that differs
		/// from the rounded price times quantity becomes a discount (Sum lower) or surcharge (Sum
		/// higher) equal to the difference.
		/// </summary>
		decimal? fiscalLine(string Name1, string Name2, decimal Quantity, bool делимость_по_умолчанию, decimal Price, decimal? Sum, decimal VAT, 
			string discountName, int? articleNumber, FiscalLineOptions options)
		{
			// Options override the default divisibility; setting both Divisible and Indivisible
			// throws.
			var признак_делимости = делимость(options, делимость_по_умолчанию ? 1 : 0);
			var налог = VAT_to_taxNumber(VAT);
			// Only one tax, from VAT, is used and the second index is 0. The name used for the
			// hash is Name2 when it is given.
			var artno = autodetect_articleNumber(articleNumber ?? 0, Name2 ?? Name1, признак_делимости != 0, налог, 0);
			if (Name1 != null && Name2 != null)
				open_receipt.LongName(Name1);
			// -1 means no adjustment; it is kept when Sum is null or equals the natural amount.
			int type = -1;
			decimal discount = 0;
			if (Sum != null)
			{
				// Example: price 3.335 and quantity 3 give 10.005, rounded away from zero to
				// 10.01. Sum 10.00 gives type 0 with discount 0.01; Sum 10.50 gives type 1 with
				// 0.49.
				decimal natural = Math.Round(Price * Quantity, 2, MidpointRounding.AwayFromZero);
				if (Sum < natural)
				{
					type = 0;
					discount = natural - Sum.Value;
				}
				else
					if (Sum > natural)
					{
						type = 1;
						discount = Sum.Value - natural;
					}
			}

			var name = Name2 ?? Name1;
			// A quantity of exactly 1 with HideQuantity sends 0. Otherwise divisible goods go
			// through convert.toInt32(Quantity, 6, 3) and others through the overload with a null
			// second argument.
			var quantity = (Quantity == 1 && (options & FiscalLineOptions.HideQuantity) == FiscalLineOptions.HideQuantity)
				? 0 : (признак_делимости == 1 ? convert.toInt32(Quantity, 6, 3) : convert.toInt32(Quantity, default(int?)));
			// Price and discount use the same (9, 2) conversion, so both reach the device in the
			// same integer form.
			var price = convert.toInt32(Price, 9, 2);
			var discountValue = convert.toInt32(discount, 9, 2);
			var fiscalLine = open_receipt.AddFiscalLine(name, quantity, price, признак_делимости, налог, 0, artno, type, discountName, discountValue);
			// The receipt's integer result is scaled by 0.01, so 1234 comes back as 12.34.
			return fiscalLine * 0.01m;
		}

		/// <summary>
		/// A rate of 0 gives tax number 0 without looking at the table. Otherwise only taxes of
		/// type Вложеный with that exact rate count.
		/// </summary>
		private int VAT_to_taxNumber(decimal VAT)
		{
			if (VAT == 0) return 0;
			// SingleOrDefault throws when two configured taxes match the same rate; no match leads
			// to the explicit exception below.
			var nalog = Taxes.SingleOrDefault(a => a.type == ТипНалога.Вложеный && a.rate == VAT);
			if (nalog == null)
				throw new InvalidOperationException("НДС {0}% не запрограммирован в ЭККА".FormatWith(VAT));
			return nalog.number;
		}

		/// <summary>
		/// Powers of ten for indexes 0..9; put_line_to_display indexes it with a fraction-digit
		/// count of at most 8.
		/// </summary>
		static readonly int[] exp10 = new[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };

		private static int делимость(FiscalLineOptions a, int @default)
		{
			if ((a & (FiscalLineOptions.Indivisible | FiscalLineOptions.Divisible)) == (FiscalLineOptions.Indivisible | FiscalLineOptions.Divisible))
				throw new ArgumentException("Товар не может быть одновременно делимым и неделимым");
			if ((a & FiscalLineOptions.Divisible) != 0) return 1; //Делимый
			if ((a & FiscalLineOptions.Indivisible) != 0) return 0; //Неделимый
			return @default;
		}

		/// <summary>
		/// The positive sum is negated before it reaches AdjustTotals, so 150 becomes an adjustment
		/// of -150 of type Discount with the two tax indexes.
		/// </summary>
		public void AddDiscount([Range(1, 999999999)] int sum, string description, [Range(0, 8)] int vat1, [Range(0, 8)] int vat2)
		{
			if (sum > 0)
				open_receipt.AdjustTotals(-sum, XPaymentAdjustmentType.Discount, description, vat1, vat2);
			else if (sum < 0)
				throw new InvalidOperationException("Недопустимая сумма скидки");
		}

		public void AdjustTotals(int sum, XPaymentAdjustmentType p, string описание, int налог1, int налог2)
		{
			open_receipt.AdjustTotals(sum, p, описание, налог1, налог2);
		}

		// advance
		/// <summary>
		/// Открывает чек предоплаты (аванса) — в 4 фискальном реквизите пачки документов отпускного
		/// терминала будет напечатан «АВАНС» и на чековой ленте отпускного терминала будет напечатана
		/// строка «АВАНС». Остаток уплачиваемой суммы (общая сумма, указанная в чеке, минус сумма аванса)
		/// записывается в денежный регистр «ПОСТУПИЛО» и используется при закрытии чека. Использовать
		/// только 8, 9, 19, 109, 209, 309, 409 при приёме оплаты от предшествующего аванса. Возможен
		/// только в целом чеке «Приход»
		/// </summary>
		public void OpenAdvanceCheck(string отдел)
		{
			throw_if_already_opened();
			receipt = new fiscal_check_advance(ekkr, this, отдел, ref ReturnCheckNumber);
		}

		/// <summary>
		/// Открывает чек оплаты предоплаты (аванса) — в 4 фискальном реквизите пачки документов отпускного
		/// терминала будет напечатан «АВAHC» и на чековой ленте отпускного терминала будет напечатана строка «АВАНС».
		/// Остаток уплачиваемой суммы (общая сумма, указанная в чеке, минус сумма аванса) записывается в
		/// денежный регистр «ПОСТУПИЛО» и используется при закрытии чека. Использовать только 8, 9, 19, 109,
		/// 209, 309, 409 при приёме оплаты от предшествующего аванса. Возможен только в целом чеке «Приход».
		/// </summary>
		public void OpenAdvanceCompletionCheck(string отдел)
		{
			throw_if_already_opened();
			receipt = new fiscal_check_advance_completion(ekkr, this, отдел, ref ReturnCheckNumber);
		}

		/// <summary>
		/// Открывает чек возврата аванса. Команда печатает в 4 фискальном реквизите пачки документов
		/// отпускного терминала слово «ACBAHCB». Возможен только в целом чеке «Приход».
		/// </summary>
		public void OpenAdvanceReturnCheck(string отдел)
		{
			throw_if_already_opened();
			receipt = new fiscal_check_advance_refund(ekkr, this, отдел, ref ReturnCheckNumber);
		}

		/// <summary>
		/// Both advance operations throw when the open receipt is not an advance receipt.
		/// </summary>
		public void AdvanceLine(string name, int price, decimal amount)
		{
			open_advance_receipt.AdvanceLine(name, price, amount);
		}

		public void PrintAdvanceTotals(string текст)
		{
			open_advance_receipt.PrintAdvanceTotals(текст);
		}

		/// <summary>
		/// Result is only available once the last receipt has closed; an open receipt or no receipt
		/// gives null and a warning.
		/// </summary>
		public string GetCheckResult()
		{
			if (receipt == null || receipt.IsOpen)
			{
				logger.Warn("GetCheckResult() возвращает информацию о чеке только после закрытия чека");
				return null;
			}
			var COMP = receipt.COMP;
			// The first 90 characters are cut into nine 10-character fields and joined with ';',
			// so a 90-character COMP gives "f0;f1;…;f8". Characters after position 90 are ignored.
			if (COMP != null && COMP.Length >= 90)
				return Enumerable.Range(0, 9).Select(i => COMP.Substring(10 * i, 10)).Join(";");
			logger.Warn("Недопустимый ответ на команду COMP: {0}", COMP);
			return null;
		}

		public string GetCheckResultXML()
		{
			if (receipt == null || receipt.IsOpen)
			{
				logger.Warn("GetCheckResultXML() возвращает информацию о чеке только после закрытия чека");
				return null;
			}
			var COMP = receipt.COMP;
			if (COMP != null && COMP.Length >= 90)
				return GetXML<m301_check_info>(receipt.COMP);
			logger.Warn("Недопустимый ответ на команду COMP: {0}", COMP);
			return null;
		}

		public string GetPrinterConfig()
		{
			return ekkr.GetValueFailsafe("CONf");
		}

		public string GetPrinterConfigXML(int RefreshFromPrinter)
		{
			return xserializer.ToXmlString(new m301_printer_config(ekkr.GetValueFailsafe("CONf"),
				ekkr.GetValue<m301_taxes>()));
		}

		/// <summary>
		/// Builds a key from an 8-character field at index 110 and everything from index 148 on,
		/// joined by ':', and matches it against fixed strings. Answers shorter than 148
		/// characters, or keys not in the list, give Unknown.
		/// </summary>
		public Hardware Hardware
		{
			get
			{
				var ans = ekkr.Conf.EkkrAnswer;
				// Guards both Substring calls: 148 covers the end of the first field (110 + 8) and
				// the start of the second.
				if (ans.Length < 148) return Hardware.Unknown;
				var F2 = ans.Substring(110, 8);
				var F3 = ans.Substring(148);

				var hw = F2 + ":" + F3;
				switch (hw)
				{
					case "20050208:MTMT20070403":
					case "20050208:MTMT20090520":
					case "20050208:T10+20100831":
					case "20050208:T11_20100831":
						return Hardware.M301;
					case "20050208:T11_20121001":
						return Hardware.M304;
					default:
						return Hardware.Unknown;
				}
			}
		}

		/// <summary>
		/// Both totals must be non-negative and are passed through to the open receipt unchanged.
		/// </summary>
		public void SetCheckTotals([NonNegative] long сумма_реализации, [NonNegative] long сумма_возврата)
		{
			open_receipt.set_receipt_totals(сумма_реализации, сумма_возврата);
		}

		public int FiscalLines
		{
			get
			{
				return open_receipt.FiscalLines;
			}
		}

		public void PrintExtendedPaymentsReport()
		{
			ekkr.Command("PFOP");
		}

		public void SetExtendedPaymentName([Range(1, 50)] int index, [String(50)] string name)
		{
			ekkr.Command("NFOP{0:D2}{1}", index, name);
		}

		/// <summary>
		/// Reads the in and out totals of one extended payment form. The flag is 1 for closed and 0
		/// otherwise, and the index is two digits (5 becomes "05").
		/// </summary>
		public long[] GetExtendedPaymentTotals([Range(1, 50)] int index, bool closed)
		{
			string result;
			try
			{
				result = ekkr.GetValue("CFOP{0}{1:D2}", closed ? 1 : 0, index);
			}
			catch (EkkrOperationErrorException e)
			{
				// When the query ends in an operation error, a CFOP message in the error response
				// is still used as the answer; without one the error is rethrown.
				var s = e.Response.Where(m => m.Text.StartsWith("CFOP")).Select(m => m.Text).FirstOrDefault();
				if (s != null)
					result = s.Substring("CFOP".Length);
				else
					throw;

			}
			// After the first three characters are skipped, two 11-digit fields follow at offsets
			// 0 and 11; each is parsed as a whole number, without a decimal point.
			var CFOP = result.Substring(3);
			long sum_in = long.Parse(CFOP.Substring(0, 3 + 8)) /*d3.d8*/;
			long sum_out = long.Parse(CFOP.Substring(11, 3 + 8)) /*d3.d8*/;
			return new[] { sum_in, sum_out };
		}

		/// <summary>
		/// Needs an open document. A receipt object takes the call itself; with only a transfer
		/// open, the device command is sent directly.
		/// </summary>
		public void EnableRounding(bool enable)
		{
			if (has_open_receipt)
			{
				var receipt = this.receipt;
				if (receipt != null)
					receipt.EnableRounding(enable);
				else
				{
					// SZKR1 or SZKR0 is chosen by enable. The NotImplementedException branch is
					// not reached while has_open_receipt is true and receipt is null.
					if (has_transfer_receipt)
						ekkr.Command(enable ? "SZKR1" : "SZKR0");
					else
						throw new NotImplementedException();
				}
			}
			else
				throw new InvalidOperationException("Нет открытого чека");
		}

		/// <summary>
		/// Goes through command_with_retry, so a lost connection is retried up to five more times.
		/// The value is padded to three digits (5 becomes "PZKR005").
		/// </summary>
		public void SetMaxRounding([Range(0, 999)] int value)
		{
			command_with_retry("PZKR" + value.ToString("D3"));
		}

		/// <summary>
		/// Parses the text after the four-character prefix of the PZKR reply as an int.
		/// </summary>
		public int GetMaxRounding()
		{
			return int.Parse(ekkr.Command("PZKR").GetMessageStartsWith("PZKR").Text.Substring(4));
		}

		public void SetRRN([String(1, 20)] string rrn)
		{
			open_receipt.RRN = rrn;
		}

		public void SetExternalTransactionNumber([String(1, 20)] string number)
		{
			open_receipt.RRN = number;
		}

		/// <summary>
		/// Resolves the article code for a line: an explicit non-zero code wins, return receipts
		/// always use 0, and otherwise a code is derived from a hash and cached. Automatic codes
		/// need the receipt's ARMO2 flag and throw without it.
		/// </summary>
		int autodetect_articleNumber(int? articleNumber, string GoodsName, bool д, int Tax1Index, int Tax2Index)
		{
			// Null or 0 both mean no explicit code.
			if (articleNumber != 0 && articleNumber.HasValue) //явно заданный код артикула
				return articleNumber.Value;
			if (open_receipt.ТекущееНаправлениеЧека == НаправлениеЧека.Возврат)
				return 0; //При возврате всегда 0. Прямая линия не поддерживается т.к. не индексируется по наименованию.
			if (!open_receipt.ARMO2)
			{
				logger.Warn("Текущая конфигурация ЭККА не позволяет использовать автоназначение кодов артикула. " +
							"Скорее всего функция станет доступна со следующей смены либо после ручного выполнения SetArticleMode(2)");
				throw new ArgumentException("Не задан код артикула");
			}

			// The cache key combines this hash with the receipt's CONf, so the same goods under a
			// different configuration are looked up again.
			var h = article_hash(GoodsName, д, Tax1Index, Tax2Index);
			var conf = open_receipt.CONf;
			int code;
			// On a cache hit no device query is made; a miss probes the device and adds the
			// result.
			if (cache.TryGetValue(h, conf, out code))
				return code;

			code = find_valid_article_code(GoodsName, д, Tax1Index, Tax2Index, h);
			logger.Trace("Артикулу '{0}' назначен код {1}", GoodsName, code);
			cache.Add(h, conf, code);
			return code;
		}

		/// <summary>
		/// Tries up to 100 consecutive numbers starting at the hash value and returns the first
		/// code is_valid accepts. If none is accepted, it throws.
		/// </summary>
		int find_valid_article_code(string name, bool делимость, int vat1, int vat2, Hash h)
		{
			// Only the 64-bit number from h.ToUInt64() is used as the seed.
			var number = h.ToUInt64();	//код = mod(hash, 100000000..999999999)
			for (ulong i = 0; i < 100; i++)
			{
				logger.Trace("Поиск кода для артикула '{0}', попытка №{1}", name, i + 1);
				// Example: a seed of 1000000000 gives 1000000000 % 900000000 + 100000000 =
				// 200000000, and the next attempt gives 200000001.
				var code = map_to_range(number + i, 100000000, 999999999);
				if (is_valid(code, name, делимость, vat1, vat2))
					return code;
			}
			throw new InvalidOperationException("Внутреняя ошибка при работе с СЭККА");
		}

		/// <summary>
		/// Folds any 64-bit value into [min_value, max_value] with a modulo. The checked conversion
		/// throws if max_value is below min_value - 1.
		/// </summary>
		static int map_to_range(ulong value, int min_value, int max_value)
		{
			// For 100000000..999999999 the range size is 900000000.
			var range = checked((ulong)(max_value - min_value + 1));
			return (int)(value % range) + min_value;
		}

		/// <summary>
		/// A code is usable when its ARTD record already describes the same goods, when it exists
		/// but has never been sold, or when the query fails with SOFTBADART. Any other operation
		/// error is rethrown.
		/// </summary>
		bool is_valid(int code, string name, bool делимость, int vat1, int vat2)
		{
			try
			{
				var r = ekkr.GetValue<ARTD>(code.ToString("D9"));
				if (same_name24(r.Name, name) && r.Делимость == делимость && r.Taxes.Matches(vat1, vat2))
					return true;
				// A record with zero amount and zero sum is accepted even if name or taxes differ,
				// so it can be taken over by new goods.
				if (r.Amount == 0 && r.Sum == 0)//Артикул создан, но ни разу не проведён
					return true;
			}
			catch (EkkrOperationErrorException e)
			{
				// SOFTBADART in the error response counts as a free code; every other failure
				// propagates to the caller.
				if (e.Response != null && e.Response.ContainsMessage("SOFTBADART"))
					return true;
				throw;
			}
			return false;
		}

		/// <summary>
		/// Hash input always has the same size: the name encoded as UTF-16 in the first bytes, then
		/// four single-byte fields at the end for divisibility, the two tax indexes and cookie.
		/// </summary>
		static Hash article_hash(string name, bool делимость, int vat1, int vat2, byte cookie = 0)
		{
			// 272 bytes leave 256 for the name, enough for 128 UTF-16 characters, with bytes
			// 256..267 always zero.
			var data = new byte[272]; //фиксированный размер входных данных для хеш-функции
			// Only the first 128 characters are hashed, so two names that share those characters
			// and have equal flags give the same hash.
			Encoding.Unicode.GetBytes(name, 0, Math.Min(128, name.Length), data, 0);
			data[data.Length - 4] = (byte)(делимость ? 1 : 0);
			data[data.Length - 3] = (byte)vat1;
			data[data.Length - 2] = (byte)vat2;
			data[data.Length - 1] = cookie;
			return new Hash(hash.ComputeHash(data));
		}

		/// <summary>
		/// Compares the first 24 encoded characters of the device name and the user name. Extra
		/// device characters beyond the user name must be spaces ("ABC   " matches "ABC"); extra
		/// user characters beyond the device name are not checked.
		/// </summary>
		static bool same_name24(string mname, string uname)
		{
			var m = new byte[Math.Min(mname.Length, 24)];
			var u = new byte[Math.Min(uname.Length, 24)];
			Message.Encoding.GetBytes(mname, 0, m.Length, m, 0);
			Message.Encoding.GetBytes(uname, 0, u.Length, u, 0);
			// The loop stops at the shorter array, so the trailing-space check below covers only
			// the device side.
			for (int i = 0; i < Math.Min(m.Length, u.Length); i++)
				if (m[i] != u[i]) return false;
			// если имена различаются только
			// дополнительными пробелами, считать
			// их одинаковыми (так же как это делает
			// функция ARTZ).
			if (u.Length < m.Length)
				for (int i = u.Length; i < m.Length; i++)
					if (m[i] != ' ') return false;
			return true;
		}

		static int min(int p1, int p2, int p3)
		{
			return Math.Min(p1, Math.Min(p2, p3));
		}

		/// <summary>
		/// Static and shared by all instances, like the cache, so codes derived in one instance
		/// match those of another.
		/// </summary>
		static HashAlgorithm hash = new HMACSHA1(new byte[64]);
		/// <summary>
		/// Static, so a code found for one connection is reused by every other instance with the
		/// same hash and CONf.
		/// </summary>
		readonly static article_code_cache cache = new article_code_cache();
		static readonly Logger logger = LogManager.Create();
		internal static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

		static T convert_parameter<T>(object value, T @default) where T : struct
		{
			if (value == null)
				return @default;
			else
				return ConvertTo<T>.From(value);
		}

		/// <summary>
		/// With no explicit format, EAN13 is chosen only when the hardware is M304 and the text
		/// passes IsEAN13; every other case uses Code128. Explicit codes 0, 1 or 13, and 2 or 128
		/// select Raw, EAN13 and Code128.
		/// </summary>
		BarcodeFormat convert_barcode_format(object p1, string barcode)
		{
			if (p1 == null)
			{
				if (Hardware == Hardware.M304 //ШК EAN13 только на М304
					&& IsEAN13(barcode))
					return BarcodeFormat.EAN13;
				else
					return BarcodeFormat.Code128;
			}

			switch (ConvertTo<int>.From(p1))
			{
				case 0: return BarcodeFormat.Raw;
				case 1: case 13: return BarcodeFormat.EAN13;
				case 2: case 128: return BarcodeFormat.Code128;
				default: throw new ArgumentException();
			}
		}

		/// <summary>
		/// Accepts two argument orders: barcode text last (format, placement, journal before it) or
		/// first (format, placement, journal after it). The text-last form is checked first, so
		/// when both p1 and p4 are strings, p4 is the barcode.
		/// </summary>
		public void PrintBarcode(object p1, object p2, object p3, object p4)
		{
			// Placement defaults to AfterContent and journal printing to false when those
			// arguments are null.
			if (p4 is string)
			{
				var barcode = (string)p4;
				var BarcodeType = convert_barcode_format(p1, barcode);
				var PlaceBelowFiscalPart = convert_parameter(p2, BarcodePlacement.AfterContent);
				var PrintOnJornal = convert_parameter(p3, false);
				PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, barcode);
			}
			else if (p1 is string)
			{
				var barcode = (string)p1;
				var BarcodeType = convert_barcode_format(p2, barcode);
				var PlaceBelowFiscalPart = convert_parameter(p3, BarcodePlacement.AfterContent);
				var PrintOnJornal = convert_parameter(p4, false);
				PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, barcode);
			}
			else
				throw new ArgumentException("Недопустимые параметры при вызове PrintBarcode");
		}

		/// <summary>
		/// A receipt or transfer counts as open here, and in that case open_receipt is used, which
		/// throws while only a transfer is open.
		/// </summary>
		public void PrintBarcode(BarcodeFormat BarcodeType, BarcodePlacement PlaceBelowFiscalPart, bool PrintOnJornal, string Barcode)
		{
			if (has_open_receipt)
				open_receipt.print_barcode((int)BarcodeType, (int)PlaceBelowFiscalPart, PrintOnJornal ? 1 : 0, Barcode);
			else
				pos_printer.PrintBarcode((int)BarcodeType, (int)PlaceBelowFiscalPart, PrintOnJornal ? 1 : 0, Barcode);
		}

		/// <summary>
		/// Checks length 13, digits only, and the weighted checksum.
		/// </summary>
		static bool IsEAN13(string code)
		{
			//http://uk.wikipedia.org/wiki/EAN-13
			if (code.Length != 13) return false;
			if (!code.All(char.IsDigit)) return false;
			// Even positions weigh 1 and odd positions 3. For 4006381333931 the weighted sum is
			// 90, which is divisible by 10, so the code is accepted.
			if (code.Select((c, idx) => (idx % 2 == 0 ? 1 : 3) * (c - '0')).Sum() % 10 != 0)
				return false;
			return true;
		}

		/// <summary>
		/// Asks the device for the queue count through the protocol variant stored in mdmd_version,
		/// and throws if no variant gives a value.
		/// </summary>
		int документов_для_дпа_в_очереди()
		{
			return this.get_mdmd_value_dual(try_get_документов_для_ДПА_в_очереди_v1, try_get_документов_для_ДПА_в_очереди_v2, true).GetValueOrFail("Получен некорректный ответ на команду");
		}

		/// <summary>
		/// Version-2 query: a tag 0x47 reply carries the count as an Int32 in its first four value
		/// bytes; any other tag gives null.
		/// </summary>
		int? try_get_документов_для_ДПА_в_очереди_v2()
		{
			var msg = MDMD(39, new byte[1]);
			if (msg.Tag == 0x47)
				return BitConverter.ToInt32(msg.Value, 0);
			return null;
		}

		/// <summary>
		/// Wraps tag and value into TLV form, sends it through ToMDMD, and decodes the whole
		/// response as TLV again.
		/// </summary>
		internal TLV MDMD(int tag, params byte[] value)
		{
			var request = new TLV(tag, value).ToMDMD();
			return new TLV(ekkr.Command(request));
		}

		/// <summary>
		/// Version-1 query: accepted only for tag 0x48 with at least 22 value bytes, the count
		/// being the first four.
		/// </summary>
		int? try_get_документов_для_ДПА_в_очереди_v1()
		{
			var msg = MDMD(40, 0xFF);
			if (msg.Tag == 0x48 && msg.Value.Length >= 22)
				return BitConverter.ToInt32(msg.Value, 0);
			return null;
		}

		/// <summary>
		/// Picks the protocol variant once and remembers it. Unknown tries v2 then v1 and stores
		/// whichever answers; if neither does, it stores Unsupported, and later calls return null
		/// or throw without querying again.
		/// </summary>
		T? get_mdmd_value_dual<T>(Func<T?> v1, Func<T?> v2, bool throw_exception = false) where T:struct
		{
			switch (mdmd_version)
			{
				case mdmd_protocol_version.V2:
					return v2();
				case mdmd_protocol_version.V1:
					return v1();
				// v2 is tried first, so a device answering both is recorded as V2.
				case mdmd_protocol_version.Unknown: //Автоматическое определение версии протокола
					var val2 = v2();
					if (val2.HasValue)
					{
						mdmd_version = mdmd_protocol_version.V2;
						return val2.Value;
					}
					var val1 = v1();
					if (val1.HasValue)
					{
						mdmd_version = mdmd_protocol_version.V1;
						return val1.Value;
					}
					mdmd_version = mdmd_protocol_version.Unsupported;
					break;
			}
			// Reached for Unsupported and after a failed detection; whether it throws or returns
			// null depends on throw_exception.
			if (throw_exception)
				throw new EkkrException("ЭККА не поддерживает данную операцию");
			return null;
		}

		/// <summary>
		/// Per-instance protocol cache; Done resets it to Unknown so the next connection detects it
		/// again.
		/// </summary>
		private mdmd_protocol_version mdmd_version = mdmd_protocol_version.Unknown;

		// control
		internal string GetValue(string cmd)
		{
			return ekkr.GetValue(cmd);
		}

		/// <summary>
		/// The connection is also the lock object for ZReport, settlement, command_with_retry and
		/// Done.
		/// </summary>
		readonly Connection ekkr;
		readonly POSPrinter pos_printer;
		string last_error_code, last_error_message;
		internal string last_pset;
		internal bool _showStatusDialogs;

		public void CheckCopy()
		{
			ekkr.Command("COPY");
		}

		public void ClearFreeTextLines()
		{
			if (receipt?.IsOpen ?? false)
				receipt.clear_free_text_lines();
			else
				ekkr.FailSafeCommand("CTXT");
		}
		
		public void CutAndBeep([Values(0, 1)] int CutterOn, [Values(0, 1)] int BeepOn)
		{
			int cutterOn = CutterOn == 0 ? 0 : 1;
			int beepOn = BeepOn == 0 ? 0 : 1;
			ekkr.Command("CUTR{0}{1}", cutterOn, beepOn);
		}

		public void CutAndBeep([Values(0, 1)] int CutterOn, [Values(0, 1)] int BeepOn, [Values(0, 1)] int PartialCutOn)
		{
			int cutterOn = CutterOn == 0 ? 0 : 1;
			int beepOn = BeepOn == 0 ? 0 : 1;
			int partialCutOn = PartialCutOn == 0 ? 0 : 1;
			ekkr.Command("CUTR{0}{1}{2}", cutterOn, beepOn, partialCutOn);
		}

		/// <summary>
		/// Set by LowSendMessageToPrinter and read by ekkr_ReceiveResponse and
		/// LowGetNextPendingPrinterMessage, possibly on different threads, hence volatile.
		/// </summary>
		private volatile PrinterMessageQueue printer_messages;

		/// <summary>
		/// Waits at most 200 ms for the connection lock. Without it, the connection is closed
		/// anyway, but the open receipt is not cancelled, so another locked operation can lose its
		/// link.
		/// </summary>
		public void Done()
		{
			bool locked = Monitor.TryEnter(ekkr, 200);
			try
			{
				if (!locked) logger.Warn("Принудительный разрыв соединения с ЭККА");
				// Reset before closing so a device connected later goes through protocol detection
				// again.
				mdmd_version = mdmd_protocol_version.Unknown;
				try
				{
					// An open receipt is cancelled only while the lock is held. Errors are logged
					// and closing still goes ahead.
					if (receipt != null && locked)
					{
						ekkr.Command("CANC");
						receipt = null;
					}
				}
				catch (Exception e)
				{
					logger.Error("Done(): {0}", (Compact)e);
				}
				// Close runs whether or not the cancel succeeded; Monitor.Exit is called only when
				// TryEnter succeeded.
				ekkr.Close();
			}
			finally
			{
				if (locked)
					Monitor.Exit(ekkr);
			}
			PPOBusyForm.HideNow();
		}

		public void Feed([NonNegative] int LinesToFeed)
		{
			ekkr.Command("FEED{0}", LinesToFeed);
		}

		/// <summary>
		/// Packs the flags as bits: width adds 1 and height adds 2, so both give 3.
		/// </summary>
		static int textstyle(bool doubleWidth, bool doubleHeight)
		{
			return (doubleWidth ? 1 : 0) + (doubleHeight ? 2 : 0);
		}
		
		public string GetDocumentsInfo()
		{
			return ekkr.GetValueFailsafe("GLCN");
		}

		/// <summary>
		/// Only the 37- and 55-character layouts have XML forms; a 50-character answer, or any
		/// other length, throws NotSupportedException.
		/// </summary>
		public string GetDocumentsInfoXML()
		{
			var answer = ekkr.GetValueFailsafe("GLCN");
			switch (answer.Length)
			{
				case 37:
					return GetXML<m301_documents_info>(answer);
				case 55:
					return GetXML<m301_documents_info2>(answer);
				case 50:
				default:
					throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
			}
		}

		public string GetLastErrorCode()
		{
			return last_error_code;
		}

		public string GetLastErrorMessage()
		{
			return last_error_message;
		}

		/// <summary>
		/// A port of "COM7" gives 7. Non-COM names, a null port or a suffix that does not parse
		/// give 0, parse errors being logged.
		/// </summary>
		public int GetPortNumber()
		{
			try
			{
				if (ekkr.Port != null && ekkr.Port.StartsWith("COM"))
					return int.Parse(ekkr.Port.Substring(3));
				else
					return 0;
			}
			catch (Exception e)
			{
				logger.Error("GetPortNumber(): {0}, {1}", e.GetType().Name, e.Message);
				return 0;
			}
		}

		public string GetPrinterSerialNumber()
		{
			var conf = ekkr.Conf;
			if (conf == null) return null;
			return conf.Factory_Number;
		}

		public string GetPrinterTime()
		{
			return ekkr.GetValueFailsafe("GETD");
		}

		/// <summary>
		/// Applies the dialog setting before connecting, so init can decide whether to show the
		/// busy form. CallerApplicationName is accepted but not used here.
		/// </summary>
		public void Init(string portName, string CashierName, string ekkaPassword, bool showStatusDialogs, string CallerApplicationName)
		{
			SetShowStatusDialogs(showStatusDialogs ? 1 : 0);
			init(portName, CashierName, ekkaPassword);
		}

		public void Init([Positive] int PortNumber, string CashierName, string ekkaPassword, int showStatusDialogs, string CallerApplicationName)
		{
			SetShowStatusDialogs(showStatusDialogs);
			init("COM" + PortNumber, CashierName, ekkaPassword);
		}

		/// <summary>
		/// Sets port, user, password and rate on the connection before opening it, then runs
		/// OnConnected. A null password is replaced by a fixed default.
		/// </summary>
		private void init(string portName, string cashierName, string ekkaPassword)
		{
			ekkr.Port = portName;
			ekkr.Username = cashierName;
			ekkr.Password = ekkaPassword ?? "1111111111";
			ekkr.PortRate = SerialPortRate;
			// With status dialogs on, the open is wrapped in a busy-form context.
			if (_showStatusDialogs)
				using (PPOBusyForm.CreateContext("Подключение РРО"))
					ekkr.Open();
			else
				ekkr.Open();
			OnConnected(portName);
		}

		/// <summary>
		/// Saves a new COM port name to the per-user file used by InitAuto, compared
		/// case-sensitively with the stored name. It then sends pset; on failure last_pset is
		/// cleared instead of the error being passed on.
		/// </summary>
		void OnConnected(string portName)
		{
			if (portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase)
			&& portName != last_used_serial_port)
			{
				last_used_serial_port = portName;
			}

			try
			{
				GetValue("pset");//Запомнить последнюю настройку регистров ПОС (если команда поддерживается)
			}
			catch
			{
				last_pset = null;
			}
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		/// <summary>
		/// Returns the device target for a DOS device name, or null on any failure, including a
		/// zero result from the API.
		/// </summary>
		private static string QueryDosDevice(string deviceName)
		{
			try
			{
				var lpTargetPath = new StringBuilder(256);
				if (QueryDosDevice(deviceName, lpTargetPath, lpTargetPath.Capacity) > 0)
					return lpTargetPath.ToString();
				throw new Win32Exception();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Refuses a second connection and accepts only local host names; any other name is logged
		/// and rejected.
		/// </summary>
		[Description("Подключение РРО")]
		public void InitEx([Positive]int PortNumber, string CashierName, string CashierPassword, int showStatusDialogs, string CallerApplicationName, string RemoteHostName)
		{
			if (ekkr.IsConnected)
				throw new InvalidOperationException("Соединие с ЭККА уже установлено");
			if (is_local_hostname(RemoteHostName))
				Init(PortNumber, CashierName, CashierPassword, showStatusDialogs, CallerApplicationName);
			else
			{
				logger.Error("InitEx(RemoteHostName='{0}'): не поддерживается", RemoteHostName);
				throw new NotSupportedException("Сетевое подключение не поддерживается");
			}
		}

		[Description("Подключение РРО")]
		public void InitEx(string PortName, string CashierName, string CashierPassword, bool showStatusDialogs, string CallerApplicationName, string RemoteHostName)
		{
			if (ekkr.IsConnected)
				throw new InvalidOperationException("Соединие с ЭККА уже установлено");
			if (!is_local_hostname(RemoteHostName))
				throw new NotSupportedException("Сетевое подключение не поддерживается");
			Init(PortName, CashierName, CashierPassword, showStatusDialogs, CallerApplicationName);
		}

		/// <summary>
		/// Empty or blank names count as local, as do ".", "localhost", this machine's name
		/// (case-insensitive) and loopback IP addresses. A leading \\ is stripped first, so
		/// "\\localhost" is local.
		/// </summary>
		static bool is_local_hostname(string hostname)
		{
			if (hostname.IsNullOrEmptyOrSpaces()) return true;
			var names = new[] { ".", "localhost", Environment.MachineName };
			if (hostname.StartsWith(@"\\"))
				hostname = hostname.Substring(2);
			if (names.Any(n => n.Equals(hostname, StringComparison.InvariantCultureIgnoreCase)))
				return true;
			IPAddress ip;
			if (IPAddress.TryParse(hostname, out ip) && IPAddress.IsLoopback(ip))
				return true;

			return false;
		}

		public void LockPrinter(int TimeoutInMilliseconds)
		{
			logger.Stub();
		}

		/// <summary>
		/// Records the text after a pset prefix as last_pset. It forwards the response to the
		/// pending queue only when the request text equals the one LowSendMessageToPrinter sent.
		/// </summary>
		private void ekkr_ReceiveResponse(string rq, ResponseMessage rs)
		{
			if (rs.Text.StartsWith("pset"))
				last_pset = rs.Text.Substring(4);
			// Read once into a local so a concurrent replacement of the queue cannot change it
			// between the check and the enqueue.
			var q = printer_messages;
			if (q != null && rq == q.Request)
				q.Enqueue(rs);
		}

		public string LowGetNextPendingPrinterMessage([NonNegative] int TimeoutMilliseconds)
		{
			var q = printer_messages;
			if (q == null) return null;
			return q.DequeueOrNull(TimeoutMilliseconds);
		}

		/// <summary>
		/// The queue is created before the command starts, so replies to that request are collected
		/// from the first one. The command runs on a task, and the method returns before it
		/// completes.
		/// </summary>
		public void LowSendMessageToPrinter([NotNull] string TextMessage)
		{
			printer_messages = new PrinterMessageQueue(TextMessage);
			Task.Factory.StartNew(() => ekkr.Command(TextMessage));
		}

		public void NullCheck()
		{
			ekkr.Command("NULL");
		}

		public void OpenCashBox()
		{
			ekkr.Command("KASS");
		}

		public void OpenTextDocument()
		{
			ekkr.Command("DBEG");
		}

		public void PeriodicalFiscalReport([Positive] int FirstZReport, [Positive] int LastZReport)
		{
			ekkr.Command("FIRN{0:D4}{1:D4}", FirstZReport, LastZReport);
		}

		public void PeriodicalFiscalReportDate(DateTime DateFrom, DateTime DateTo)
		{
			ekkr.Command("FIRP{0:yyyyMMdd}{1:yyyyMMdd}", DateFrom, DateTo);
		}

		public void PrintZeroZReport()
		{
			ekkr.Command("nrep");
		}

		/// <summary>
		/// Kinds 1..3 pass through and anything else, including 0, is sent as 2. The second
		/// argument is always 3 and the sum is right-aligned in ten characters.
		/// </summary>
		public void PutSumToDisplay(int sum, [Values(0, 1, 2, 3)] int kind)
		{
			ekkr.FailSafeCommand("DISp{0}{1}{2,10}", kind.In(1, 2, 3) ? kind : 2, 3, sum);
		}

		/// <summary>
		/// Empty and null lines are dropped first, so ("", "5") is treated as a single line and
		/// shown as kind 2.
		/// </summary>
		public void PutToDisplay(string Line1, string Line2)
		{
			var args = new[] { Line1,Line2 }.Where(a => !a.IsNullOrEmpty()).ToArray();
			switch (args.Length)
			{
				case 0:
					ekkr.FailSafeCommand("DISp");
					break;
				case 1:
					put_line_to_display(args[0], 2);
					break;
				case 2:
					// With two lines the first, upper-cased with Russian culture rules, selects
					// where the second is shown; unknown labels fall back to kind 2.
					switch (args[0].ToUpper(CultureInfo.GetCultureInfo("ru")))
					{
						case "ЦІНА":
						case "ВАРТIСТЬ":
						case "ВАРТІСТЬ":
							put_line_to_display(args[1], 1);
							break;//Цифры 3 строки отображаются как цена товара
						case "СУМА":
						case "СУММА":
							put_line_to_display(args[1], 2);
							break;//Цифры 7 строки отображаются как сумма
						case "ЗДАЧА":
						case "СДАЧА":
							put_line_to_display(args[1], 3);
							break;//Цифры 8 строки отображаются как сумма сдачи
						default:
							logger.Warn("PutToDisplay: игнорируется первый параметр");
							put_line_to_display(args[1], 2);
							break;//Цифры 7 строки отображаются как сумма
					}
					break;
			}
		}

		/// <summary>
		/// Numeric text is sent as digits with a count of digits; other text is sent padded to ten
		/// characters with a 0 count.
		/// </summary>
		private void put_line_to_display(string line, int kind)
		{
			decimal sum;
			// Russian number format is tried first, so "12,5" parses as 12.5; invariant format is
			// the fallback for "12.5".
			if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.GetCultureInfo("ru"), out sum) ||
				decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out sum))
			{
				// frc, the value of get_frac_digits, indexes exp10, so it is limited to 8 and
				// values above are only logged.
				var frc = sum.get_frac_digits();
				if (frc <= 8)
				{
					// If frc is 1, 12.5 becomes 125, sent with "D2" formatting and a count of 2.
					var intpart = (long)(sum * exp10[frc]);
					ekkr.FailSafeCommand("DISp{0}{1}{2,10}", kind, frc + 1, intpart.ToString("D" + (frc + 1)));
				}
				else
					logger.Warn("PutToDisplay: невозможно отобразить число {0} на дисплее", line);
			}
			else
			{
				logger.Warn("PutToDisplay: Не удалось преобразовать строку {0} в число", line);
				ekkr.FailSafeCommand("DISp{0}0{1}", kind, line.ForceLength(10));
			}
		}

		public void PutToExternalDisplay(string LineText, int ClearBeforePut)
		{
			if (ClearBeforePut != 0)
				ekkr.FailSafeCommand("DIsp\f{0}", LineText);
			else
				ekkr.FailSafeCommand("DIsp{0}", LineText);
		}

		public void SetCheckBottomLine(string CheckLine)
		{
			ekkr.FailSafeCommand("BOTM{0}", CheckLine);
		}

		/// <summary>
		/// An index of -1 sends the bare command. A null text with a valid index sends only the
		/// index, and with text all four fields are sent, the journal flag being reduced to 0 or 1.
		/// </summary>
		public void SetCheckBottomLineEx([Range(-1, 9)] int LineIndex, [Values(0, 1)] int PrintOnJornal, [Values(0, 1, 2, 3)] int PrintMode, string LineText)
		{
			if (!LineIndex.Between(-1, 9))
				throw new ArgumentException("LineIndex");
			if (PrintMode > 9)
				throw new ArgumentException("PrintMode");
			if (LineIndex == -1)
				ekkr.FailSafeCommand("BOTm");
			else if (LineText != null)
				ekkr.FailSafeCommand("BOTm{0}{1}{2}{3}", LineIndex, PrintOnJornal == 0 ? 0 : 1, PrintMode, LineText);
			else
				ekkr.FailSafeCommand("BOTm{0}", LineIndex);
		}

		public void SetCheckHeadLine(string CheckText)
		{
			ekkr.FailSafeCommand("HEAD{0}", CheckText.Cut(Consts.MaxLineLength));
		}

		public void SetCheckMessagesMode([Values(0, 1, 2)] int CheckMessagesMode)
		{
			ekkr.FailSafeCommand("TMOD{0}", CheckMessagesMode);
		}

		public void SetContinousPaperPrintMode([Values(0, 1)] int ContinousPaper)
		{
			ekkr.FailSafeCommand("NCDC{0}", ContinousPaper);
		}

		public void SetCurrentCurrency(string CurrencyName)
		{
			logger.Stub();
		}

		public void SetInternalTime([Range(0, 23)] int Hours, [Range(0, 59)] int Minutes, [Range(0, 59)] int Seconds)
		{
			ekkr.Command("CTIM{0:D2}{1:D2}{2:D2}", Hours, Minutes, Seconds);
		}

		public void SetLinePrintingOn()
		{
			ekkr.Command("STFL");
		}

		public void SetOnSaleTaxesPrintMode([Values(0, 1)] int TaxesPrintMode)
		{
			// For 0 a null argument is formatted, so the command goes without a value; any
			// non-zero value is sent as its digits.
			ekkr.FailSafeCommand("PPOD{0}", TaxesPrintMode != 0 ? TaxesPrintMode.ToString() : null);
		}

		public void SetPrintingDoubleWidth(int On)
		{
			logger.Stub();
		}

		public void SetProgrammingModePassword(string Password)
		{
			logger.Stub();
		}

		public void SetRegistrationModePassword(string Password)
		{
			logger.Stub();
		}

		public void SetReportsModePassword(string Password)
		{
			logger.Stub();
		}

		public int GetShowErrorMessages()
		{
			return ShowErrorMessages ? 1 : 0;
		}

		public void SetShowErrorMessages([Values(0, 1)] int ShowErrorMessages)
		{
			this.ShowErrorMessages = ShowErrorMessages != 0;
		}

		public int GetShowStatusDialogs()
		{
			return _showStatusDialogs ? 1 : 0;
		}

		/// <summary>
		/// Switching dialogs off also hides a busy form that is already visible.
		/// </summary>
		public void SetShowStatusDialogs([Values(0, 1)] int value)
		{
			_showStatusDialogs = value != 0;
			if (value == 0)
				PPOBusyForm.HideNow();
		}

		public void SetShowPrinterStatus([Values(0, 1)] int ShowStatusDialogs)
		{
			logger.Stub();
		}

		public void SetTableMode([Values(0, 1)] int On)
		{
			ekkr.FailSafeCommand("TABL{0}", On != 0 ? On.ToString() : null);
		}

		public void SetTaxesCalcMode(int SaleTaxesOnTotal)
		{
			logger.Stub();
		}

		public void UnlockPrinter()
		{
			logger.Stub();
		}

		public void XReport()
		{
			ekkr.Command("ZREP");
		}

		public void XReportAsync()
		{
			async(XReport);
		}

		/// <summary>
		/// Holds the connection lock throughout, so other locked operations wait. Only an opened
		/// shift uses the retrying path.
		/// </summary>
		public void ZReport()
		{
			lock (ekkr)
			{
				// For an open shift a lost connection is retried, but a retry stops as soon as the
				// shift reads as closed, because the report may already have run.
				if (GetBusinessDayState() == BusinessDayState.Opened)
				{
					command_with_retry("NREP", 
						успех: () => GetBusinessDayState() == BusinessDayState.Closed);
				}
				else
					ekkr.Command("NREP");
			}
		}

		public void ZReportAsync()
		{
			async(ZReport);
		}

		/// <summary>
		/// Pending documents are cancelled only while connected, and any error there is ignored so
		/// disposal always reaches ekkr.Dispose and hides the busy form.
		/// </summary>
		void IDisposable.Dispose()
		{
			if (ekkr.IsConnected)
			{
				try
				{
					ekkr.Command("CANC");
					ekkr.Command("CTXT");
				}
				catch {}
			}
			ekkr.Dispose();
			PPOBusyForm.HideNow();
		}

		/// <summary>
		/// Runs the action on the thread pool; exceptions are logged with the method name and never
		/// reach the caller.
		/// </summary>
		static void async(Action task)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				try { task(); }
				catch (Exception e) { logger.Error("{0}: {1}, {2}", task.Method.Name, e.GetType().Name, e.Message); }
			});
		}

		private string GetXML<T1>() where T1: class
		{
			return xserializer.ToString(ekkr.GetValue<T1>());
		}

		private string GetXML<T1>(string s) where T1 : class
		{
			return xserializer.ToString(Serializer.Unserialize<T1>(s, 0));
		}

		internal void SetLastErrorCode(string c)
		{
			last_error_code = c;
		}

		internal void SetLastErrorMessage(string m)
		{
			last_error_message = m;
		}

		internal bool ShowErrorMessages { get; set; }

		public bool VerboseErrorMessages { get; set; }

		public string Version
		{
			get
			{
				var assemblyVersion = GetType().Assembly.GetName().Version;
				string buildtime = Resources.buildtime.Trim();
				return "{0}.{1}.{2}".FormatWith(assemblyVersion.Major, assemblyVersion.Minor,buildtime);
			}
		}

		/// <summary>
		/// Returns the texts of all response messages, the error response for an operation error,
		/// and null for any other exception.
		/// </summary>
		public string[] Passthrough([NotNull] string cmd)
		{
			try
			{
				return ekkr.Command(cmd).Select(a=>a.Text).ToArray();
			}
			catch (EkkrOperationErrorException e)
			{
				return e.Response.Select(a=>a.Text).ToArray();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Any exception makes the method return null, so callers cannot tell an error from a
		/// missing value.
		/// </summary>
		public string PassthroughGetValue([NotNull] string cmd)
		{
			try
			{
				return ekkr.GetValue(cmd);
			}
			catch
			{
			}
			return null;
		}

		public void PeriodicalFiscalReportEx([Positive] int FirstZReport, [Positive] int LastZReport, bool print_full_report)
		{
			ekkr.Command("{0}{1:D4}{2:D4}", print_full_report ? "FIRN" : "IREN", FirstZReport, LastZReport);
		}

		public void PeriodicalFiscalReportDateEx(DateTime DateFrom, DateTime DateTo, bool print_full_report)
		{
			ekkr.Command("{0}{1:yyyyMMdd}{2:yyyyMMdd}", print_full_report ? "FIRP" : "IREP", DateFrom, DateTo);
		}

		/// <summary>
		/// Unlike Init, it autodetects the port, starting from the last port saved in the per-user
		/// file when there is one.
		/// </summary>
		[Description("Подключение РРО")]
		public void InitAuto(string username, string password)
		{
			if (ekkr.IsConnected)
				throw new InvalidOperationException("Соединие с ЭККА уже установлено");
			ekkr.Username = username;
			ekkr.Password = password ?? "1111111111";
			ekkr.PortRate = SerialPortRate;
			if (last_used_serial_port != null)
				ekkr.AutodetectPortAndOpen(last_used_serial_port);
			else
				ekkr.AutodetectPortAndOpen();
			OnConnected(ekkr.Port);
		}

		static string LocalApplicationData(string dir, string file)
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir), file);
		}
		static readonly Lazy<string> last_used_port_filename =
			new Lazy<string>(() => LocalApplicationData("Brivato", "olemanager_last_used_serial_port"));

		/// <summary>
		/// Stored in a file under the user's local application data. Read errors give null and
		/// write errors are ignored, so a missing or locked file never stops a connection.
		/// </summary>
		static string last_used_serial_port
		{
			get
			{
				try { return File.ReadAllText(last_used_port_filename.Value); }
				catch { return null; }
			}
			set
			{
				try
				{
					logger.Trace("last_used_port = {0}", value);
					Directory.CreateDirectory(Path.GetDirectoryName(last_used_port_filename.Value));
					File.WriteAllText(last_used_port_filename.Value, value);
				}
				catch {}
			}
		}

		/// <summary>
		/// Печать слипа. 
		/// В строке receipt очень важны CRLF (\r\n)! Они разделяют строки на клише и применяются анализатором. Анализатор удаляет несколько
		/// последовательных CRLF в один.
		/// Разбор строк на клише: в результат входят все группы следующих друг за другом непробельных символов, разделённые символами пробелов. Например строка "  a b  c"
		/// будет разбита на массив {"a","b","c"}
		/// </summary>
		public void PrintSlip(string receipt)
		{
			if (has_open_receipt)
				throw new InvalidOperationException("Выполнение метода PrintSlip возможно только при отсутствии открытого чека");
			pos_printer.PrintSlip(receipt);
		}

		//Виндовый хендл "родительского" окна, для событий WM_SHOWWINDOW и WM_ENABLE.
		public IntPtr ParentWindow { get; set; }
		public bool ThrowExceptionsOnError { get; set; }

		/// <summary>
		/// Tries the 27-tag query first. If it is unsupported (SOFTCOMMAN), 999999999 is returned;
		/// if it answers in another form or fails otherwise, the 28-tag query is tried. An
		/// unrecognized answer gives 0 with a warning.
		/// </summary>
		public int GetTimeToPendingLock()
		{
			string answer;
			try
			{
				answer = ekkr.GetValue("MDMD270100");
				// The value is four hex byte pairs at offsets 88..95 combined by BitConverter in
				// memory order, so on little-endian machines the first pair is the lowest byte.
				if (answer.StartsWith("47") && answer.Length >= 96)
				{
					return BitConverter.ToInt32(new[]
					{
						byte.Parse(answer.Substring(88, 2), NumberStyles.HexNumber),
						byte.Parse(answer.Substring(90, 2), NumberStyles.HexNumber),
						byte.Parse(answer.Substring(92, 2), NumberStyles.HexNumber),
						byte.Parse(answer.Substring(94, 2), NumberStyles.HexNumber)
					}, 0);
				}
			}
			catch (EkkrOperationErrorException e)
			{
				if (e.Response != null && e.Response.ContainsMessage("SOFTCOMMAN"))
					return 999999999;
			}
			// Fallback reads the same four-byte value from offsets 40..47 of the second reply.
			// Errors from this query are not caught.
			answer = ekkr.GetValue("MDMD2801FF");
			if (answer.StartsWith("48") && answer.Length >= 48)
			{
				return BitConverter.ToInt32(new[]
				{
					byte.Parse(answer.Substring(40, 2), NumberStyles.HexNumber),
					byte.Parse(answer.Substring(42, 2), NumberStyles.HexNumber),
					byte.Parse(answer.Substring(44, 2), NumberStyles.HexNumber),
					byte.Parse(answer.Substring(46, 2), NumberStyles.HexNumber)
				}, 0);
			}
			logger.Warn("Неизвестное состояние блокировки ЭККА");
			return 0;
		}

		/// <summary>
		/// Before each attempt it checks whether the shift is already open, so a retry after a lost
		/// connection does not send the command again once the shift opened.
		/// </summary>
		public void OpenBusinessDay()
		{
			command_with_retry("nrep", условие_не_требуется: () => GetBusinessDayState() == BusinessDayState.Opened);
		}

		public void CloseBusinessDay()
		{
			ZReport();
		}

		public void CloseBusinessDayAsync()
		{
			ZReportAsync();
		}

		/// <summary>
		/// A positive value is sent as four bytes; 0 sends the fixed 999999 instead. Any reply
		/// other than the expected one throws through ThrowIfNotOk(66).
		/// </summary>
		public void ConfigureAutoSettlement([NonNegative] int minutes)
		{
			if (minutes > 0)
				MDMD(36, BitConverter.GetBytes(minutes)).ThrowIfNotOk(66);
			else
				MDMD(36, BitConverter.GetBytes(999999)).ThrowIfNotOk(66);
		}

		public void Settlement()
		{
			settlement_internal();
		}

		/// <summary>
		/// Starts a background settlement unless the last one is in Running state. The task and its
		/// cancellation source are stored so AbortSettlementAsync and SettlementState can find
		/// them.
		/// </summary>
		public void SettlementAsync()
		{
			if (IsSettlementAlreadyRunning)
			{
				logger.Warn("Другая операция отправки данных в ДПА уже выполняется");
				return;
			}
			var cts = new CancellationTokenSource();
			// The token is not passed to StartNew, so a cancellation ends the task as faulted with
			// an OperationCanceledException inside.
			var t = Task.Factory.StartNew(() => settlement_internal(cts.Token));
			// Runs only on fault and skips the cancellation case, so only real errors are logged.
			t.ContinueWith(a =>
			{
				if (!(a.Exception.InnerException is OperationCanceledException))
					logger.Error("Ошибка при фоновой отправке данных в ДПА: {0}", (Compact)a.Exception.InnerException);
			}, TaskContinuationOptions.OnlyOnFaulted);
			_current_settlement_async_task = new SettlementTask(t, cts);
		}

		bool IsSettlementAlreadyRunning
		{
			get
			{
				var t = _current_settlement_async_task;
				if (t == null) return false;
				return t.Status == TaskStatus.Running;
			}
		}

		/// <summary>
		/// Sends one transfer step after another under the connection lock until the queue count
		/// reaches zero. After each step the count is re-read and the loop stops on zero or on a
		/// step that sent nothing.
		/// </summary>
		void settlement_internal(CancellationToken ct = default(CancellationToken))
		{
			var prev_queued = документов_для_дпа_в_очереди();
			// An empty queue returns before the lock is taken.
			if (prev_queued == 0) { logger.Info("Нет документов для передачи в ДПА"); return; }
			lock (ekkr)
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					MDMD(35, 0xBB).ThrowIfNotOk(66);
					var curr_queued = документов_для_дпа_в_очереди();
					// Example: 10 before and 6 after gives 4 sent, and the loop continues from 6.
					var posted = prev_queued - curr_queued;
					logger.Debug("Отправлено документов в ДПА: {0}", posted);
					if (curr_queued == 0) { logger.Debug("Все документы отправлены в ДПА"); return; }
					// A step that leaves the count unchanged would loop forever, so it raises an
					// error instead.
					if (posted == 0) { logger.Warn("Неизвестная ошибка отправки данных в ДПА"); throw new InvalidOperationException("Ошибка отправки данных в ДПА"); }
					prev_queued = curr_queued;
				}
		}

		private volatile SettlementTask _current_settlement_async_task;
		/// <summary>
		/// Without a stored task the state is Idle. A task whose status is past Running is not
		/// cancelled, and its state is returned as it is.
		/// </summary>
		public SettlementState AbortSettlementAsync(bool wait_idle = false)
		{
			var t = _current_settlement_async_task;
			if (t == null)
			{
				logger.Warn("AbortSettlement(): нет операции для прерывания");
				return SettlementState.Idle;
			}
			if (t.Status > TaskStatus.Running)
				return t.SettlementState;
			t.Cancel();
			// Waiting swallows the AggregateException of a faulted or cancelled task, so the final
			// state is read afterwards.
			if (wait_idle)
			{
				try
				{
					t.Wait();
				}
				catch (AggregateException)
				{}
			}
			return t.SettlementState;
		}

		public SettlementState SettlementState
		{
			get
			{
				var t = _current_settlement_async_task;
				if (t == null)
					return SettlementState.Idle;
				return t.SettlementState;
			}
		}

		public BusinessDayState GetBusinessDayState()
		{
			return ekkr.GetValue<CONf>().IsSmenaClosed ? BusinessDayState.Closed : BusinessDayState.Opened;
		}

		/// <summary>
		/// Null autodetects the port, as InitAuto does. Any integer type becomes a COM name (3
		/// becomes "COM3"), a string is used as given, and other types throw InvalidCastException.
		/// </summary>
		public void Open(object port, string cashierName, string ekkaPassword)
		{
			if (port == null)
				InitAuto(cashierName, ekkaPassword);
			else
				switch (Type.GetTypeCode(port.GetType()))
				{
					case TypeCode.SByte:
					case TypeCode.Int16:
					case TypeCode.Int32:
					case TypeCode.Int64:
					case TypeCode.Byte:
					case TypeCode.UInt16:
					case TypeCode.UInt32:
					case TypeCode.UInt64:
						init("COM" + port, cashierName, ekkaPassword);
						break;
					case TypeCode.String:
						init((string)port, cashierName, ekkaPassword);
						break;
					default:
						throw new InvalidCastException("Недопустимое значение параметра port: " + port);
				}
		}

		public void Close()
		{
			ekkr.Close();
		}

		/// <summary>
		/// Uses cached configuration. When COMP is among the expected commands the stored number is
		/// lowered by one, so 120 gives 119.
		/// </summary>
		public int LastCheckNumber
		{
			get
			{
				var conf = ekkr.GetCONf(cache: true);
				var delta = (conf.ExpectedCommands & ExpectedCommand.COMP) != 0 ? -1 : 0;
				return checked((int)(conf.LastCheckNumber + delta));
			}
		}

		public int NextCheckNumber { get { return LastCheckNumber + 1; } }

		/// <summary>
		/// Takes the larger of the document counter (lowered by one while DEND is expected) and the
		/// second counter. In the 37-character layout they are at offsets 10 and 20, in the
		/// 55-character layout at 20 and 30.
		/// </summary>
		public int LastDocumentNumber
		{
			get
			{
				var config = ekkr.GetCONf(cache: true);
				var delta = (config.ExpectedCommands & ExpectedCommand.DEND) != 0 ? -1 : 0;
				var answer = ekkr.GetValueFailsafe("GLCN");
				switch (answer.Length)
				{
					case 37: //Мод. 4629
						var DocCount = long.Parse(answer.Substring(10, 10));
						var NPPRxn = long.Parse(answer.Substring(20, 10));
						// Example: a counter of 500 with DEND expected and a second counter of 450
						// give max(499, 450) = 499.
						return checked((int)Math.Max(DocCount + delta, NPPRxn));
					case 55: //Мод. 4629-01
						var DocCount1 = long.Parse(answer.Substring(20, 10));
						var NPPRxn1 = long.Parse(answer.Substring(30, 10));
						return checked((int)Math.Max(DocCount1 + delta, NPPRxn1));
					default:
						throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
				}
			}
		}

		public int NextDocumentNumber { get { return LastDocumentNumber + 1; } }

		/// <summary>
		/// Same offsets and DEND adjustment as LastDocumentNumber, but only the first counter is
		/// used.
		/// </summary>
		public int LastTextDocumentNumber
		{
			get
			{
				var config = ekkr.GetCONf(cache: true);
				var delta = (config.ExpectedCommands & ExpectedCommand.DEND) != 0 ? -1 : 0;
				var answer = ekkr.GetValueFailsafe("GLCN");
				switch (answer.Length)
				{
					case 37: //Мод. 4629
						return checked(int.Parse(answer.Substring(10, 10)) + delta);
					case 55: //Мод. 4629-01
						return checked(int.Parse(answer.Substring(20, 10)) + delta);
					default:
						throw new NotSupportedException("Неизвестный формат ответа на команду GLCN");
				}
			}
		}

		/// <summary>
		/// A closed shift reports the next Z number as the stored one plus 1; an open shift reports
		/// the stored number itself.
		/// </summary>
		public int NextZNumber
		{
			get
			{
				var conf = ekkr.GetCONf(cache: true);
				return checked((int)(conf.IsSmenaClosed ? conf.Znumber + 1 : conf.Znumber));
			}
		}

		/// <summary>
		/// Runs the command up to max_retries + 1 times, six by default, retrying only on
		/// EkkrConnectionException. Other exceptions propagate at once, and on the last attempt the
		/// connection error is rethrown.
		/// </summary>
		void command_with_retry(string command, Func<bool> условие_не_требуется = null, Func<bool> успех = null, int max_retries = 5)
		{
			lock (ekkr)//Для ретрая. нажал отменить, пока он ретраится, мимо отмены прошел ретрай, все испортил
				for (int i = 0; i <= max_retries; i++)
				{
					// Checked before each attempt, including the first, so the command is skipped
					// once its effect is already in place.
					if (условие_не_требуется != null && условие_не_требуется())
						return;
					try
					{
						ekkr.Command(command);
						return;
					}
					catch (EkkrConnectionException)
					{
						// After a failed attempt, an успех check that returns true ends the loop
						// without sending the command again.
						if (i == max_retries) throw;
						if (успех != null && успех())
							return;
					}
				}
			throw new InvalidOperationException("Неизвестная ошибка при выполнении команды '{0}'".FormatWith(command));
		}

		/// <summary>
		/// Null clears the logo. Otherwise the image is decoded from the bytes and each generated
		/// script command is sent in order, and a failed command stops the rest.
		/// </summary>
		public void SetLogo(byte[] image_data, bool invert)
		{
			if (image_data == null)
				ClearLogo();
			else
				using (var s = new MemoryStream(image_data))
				using (var image = Image.FromStream(s))
				foreach (var cmd in Logo.From(image, invert).Script)
					ekkr.Command(cmd);
		}

		/// <summary>
		/// A missing file is rethrown as FileNotFoundException whose message includes the path,
		/// with the original as inner exception.
		/// </summary>
		public void SetLogoFromFile(string filename, bool invert)
		{
			try
			{
				using (var image = Image.FromFile(filename))
				foreach (var cmd in Logo.From(image, invert).Script)
					ekkr.Command(cmd);
			}
			catch (FileNotFoundException e)
			{
				throw new FileNotFoundException("Файл не найден: " + filename, e);
			}
		}

		public void SetLogoRaw(byte[] raw)
		{
			if (raw == null)
				ClearLogo();
			else
				throw new NotImplementedException();
		}

		public void ClearLogo()
		{
			ekkr.FailSafeCommand("AUPC000");
		}

		//115200 по умолчанию
		int? _serialPortRate;
		/// <summary>
		/// 115200 is used until a rate is set; init and InitAuto copy it to the connection before
		/// opening.
		/// </summary>
		public int SerialPortRate
		{
			get { return _serialPortRate ?? 115200; }
			set { _serialPortRate = value; }
		}

		/// <summary>
		/// Sizes outside Between(1, 100) are replaced by 67. Script commands go through the open
		/// receipt when one is open, otherwise straight to the device.
		/// </summary>
		public void PrintQR(string data, int size, int error_correction_level)
		{
			var ec = convert.toErrorCorrectionLevel(error_correction_level);
			var qr = new UploadQRGenerator(this);
			var script = qr.Script(data, size.Between(1,100) ? size : 67, ec);
			if (has_open_receipt)
			{
				var receipt = open_receipt;
				foreach (var cmd in script) receipt.command(cmd);
				// Inside a receipt the print flag is 1 once fiscal lines exist and 0 before;
				// outside a receipt it is always 1.
				receipt.command("GCPR{0}00", receipt.HasFiscalLines ? 1 : 0);
			}
			else
			{
				foreach (var cmd in script) ekkr.Command(cmd);
				ekkr.Command("GCPR100");
			}
		}

		public void UploadImage(byte[] buffer, int zoom_x, int zoom_y)
		{
			using (var ms = new MemoryStream(buffer))
			using (var image = new Bitmap(ms))
				upload_image(image, zoom_x, zoom_y);
		}

		public void LoadImageFrom(string path, int zoom_x, int zoom_y)
		{
			using (var image = new Bitmap(path))
				upload_image(image, zoom_x, zoom_y);
		}

		/// <summary>
		/// Zoom is clamped to 1..10 horizontally and 1..160 vertically, so 0 becomes 1 and 25
		/// becomes 10 for x.
		/// </summary>
		void upload_image(Bitmap img, int zoom_x, int zoom_y)
		{
			if (zoom_x < 1) zoom_x = 1;
			else if (zoom_x > 10) zoom_x = 10;
			if (zoom_y < 1) zoom_y = 1;
			else if (zoom_y > 160) zoom_y = 160;

			var script_generator = new UploadImageScriptGenerator(this);
			var script = script_generator.Script(img, zoom_x, zoom_y);
			if (has_open_receipt)
				foreach (var cmd in script) open_receipt.command(cmd);
			else
				foreach (var cmd in script) ekkr.Command(cmd);
		}

		/// <summary>
		/// The uploaded image is printed with a flag of 0 for placement before the fiscal part and
		/// 1 otherwise.
		/// </summary>
		public void PrintImage(int placeBeforeFiscalPart)
		{
			// Inside a receipt, placement before the fiscal part is granted only while the receipt
			// has no fiscal lines; later requests print with 1.
			if (has_open_receipt)
				open_receipt.command("GCPR{0}00", placeBeforeFiscalPart != 0 && !open_receipt.HasFiscalLines ? 0 : 1);
			else
				ekkr.Command("GCPR{0}00", placeBeforeFiscalPart == 1  ? 0 : 1);
		}
	}
}
