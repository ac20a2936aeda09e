/*
 * Drives one fiscal receipt on a register connection, from opening to closing. The constructor
 * reads the device CONf, picks a line generator from the article-table mode, sends an optional
 * return-check number and the PREP command, and marks the check open. Lines, free text, barcodes,
 * goods groups and payment adjustments are sent as device commands. Meanwhile the sale and return
 * totals, the line counters and the four payment slots P0–P3 accumulate in this object. Subclasses
 * supply command, add_fiscal_line and close_check_internal. comp() sends COMP with the collected
 * totals, and the check number and closed sum are parsed from its stored reply.
 */
using System;
using System.Globalization;
using System.Linq;

using Brivato.EKKR;

using Brivato.EKKR.Data;

namespace Brivato.Internal
{
	abstract class fiscal_check
	{
		protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// One shared adjustment builder per XPaymentAdjustmentType; create_command dispatches to
		/// them.
		/// </summary>
		static readonly XPaymentAdjustment discount = new Discount() ;
		static readonly XPaymentAdjustment bonus_account = new BonusAccount();
		static readonly XPaymentAdjustment gift_certificate = new GiftCertificate();
		static readonly XPaymentAdjustment club_card = new ClubCard();
		static readonly XPaymentAdjustment advance = new Advance();
		static readonly XPaymentAdjustment goods_sold = new GoodsSold();

		protected readonly Brivato.EKKR.Connection ekkr;
		protected readonly IEkkrConfig ekkr_config;
		protected readonly fiscalline_generator line_generator;
		/// <summary>
		/// Set by AdjustTotals; close_check accepts a check with no fiscal lines only if this or
		/// has_xlines is true.
		/// </summary>
		protected bool has_xpayments;
		
		protected bool has_xlines;

		public Brivato.EKKR.Data.CONf CONf {get; private set;}
		
		internal abstract ResponseMessageList command(string cmd);

		public bool ARMO2 {get { return line_generator is armo2_generator; }}

		#region fiscal command
		protected abstract int add_fiscal_line(string GoodsName, int Qty, int Price, int GoodsDividual,
		                                       int Tax1Index, int Tax2Index, int Article,
		                                       int DiscountDirection, string DiscountName, int DiscountValue);

		protected abstract void close_check_internal();

		#endregion

		protected taxes_config taxes_config { get { return ekkr_config.Taxes; } }

		protected readonly Наложеные_налоги нн = new Наложеные_налоги();

		/// <summary>
		/// The order matters: CONf is read and the generator chosen before any command, and PREP is
		/// sent last, after the optional BCHN, before IsOpen is set.
		/// </summary>
		public fiscal_check(EKKR.Connection ekkr, IEkkrConfig config, string DepartmentName, ref string return_check_number)
		{
			this.ekkr = ekkr;

			ekkr_config = config;

			CONf = ekkr.GetCONf (true);
			switch (config.РежимАртикульнойТаблицы) 
			{
				case РежимАртикульнойТаблицы.РегистрацияНовых4: line_generator = new armo0_generator(ekkr_config); break;
				case РежимАртикульнойТаблицы.РегистрацияНовых9: line_generator = new armo2_generator(ekkr_config); break;
				default: throw new InvalidOperationException("Неподдерживаемый режим артикульной таблицы ЭККА");
			}

			if (return_check_number != null && return_check_number != "")
			{
				command("BCHN" + return_check_number);
			}
			// The caller's variable is cleared, whether or not BCHN was sent, so the same return
			// number is not applied to the next check.
			return_check_number = null;

			prep(DepartmentName);

			IsOpen = true;
		}

		protected virtual void prep(string отдел)
		{
			command("PREP"+ отдел. Cut(15));
		}

		public decimal? ForcedRetailSum { get; private set; }
		public decimal? ForcedReturnSum { get; private set; }

		public decimal Sum{get; protected set;}
		public decimal SumReturn{get; protected set;}

		public virtual НаправлениеЧека ТекущееНаправлениеЧека {get; set;}

		public string COMP{get; protected set;}

		public long CheckNumber
		{
			get
			{
				// The check number is the first ten characters of the COMP reply. This throws
				// until comp() has stored a reply.
				return long.Parse(COMP.Substring(0,10));
			}
		}

		public ResponseMessageList command(string fmt, params object[] args)
		{
			// Formats with EkkrFormatProvider rather than the current culture, so the command text
			// does not depend on machine settings.
			string cmd = string.Format(EkkrFormatProvider.Instance, fmt, args);
			return command (cmd);
		}
		
		public int FiscalLines { get { return позиций_реализации + позиций_возврата; } }
		
		public bool HasFiscalLines { get { return позиций_реализации > 0 || позиций_возврата > 0; } }
		
		public long СуммаНаложеныхНалоговРеализации { get { return нн.СуммаПоРеализации; } }
		public long СуммаНаложеныхНалоговВозврата { get { return нн.СуммаПоВозвратам; } }
		
		public long LastLineTaxes
		{ 
			get {return нн.Select(b => b.Sum).LastOrDefault(); }
		}

		public int позиций_реализации {get;private set;}
		public int позиций_возврата{get;private set;}
		
		public int AddFiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual,
		                                int Tax1Index, int Tax2Index, int Article,
		                                int DiscountDirection, string DiscountName, int DiscountValue)
		{
			// Counters change only after add_fiscal_line returns, so a failed line is not counted;
			// a direction other than the two listed counts nowhere.
			var pos = add_fiscal_line(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
			switch (ТекущееНаправлениеЧека)
			{
					case НаправлениеЧека.Реализация: позиций_реализации++; break;
					case НаправлениеЧека.Возврат: позиций_возврата++; break;
			}
			return pos;
		}

		
		
		protected int P0 { get; private set; }
		protected int P1 { get; private set; }
		protected int P2 { get; private set; }
		protected int P3 { get; private set; }
		protected string RRN { get; private set; }

		/// <summary>
		/// The parameters come in the order p0, p2, p1, p3. When all four are zero and rrn is null,
		/// the check closes with only the amounts already added through AddPayment.
		/// </summary>
		public int close_check(int p0, int p2, int p1, int p3, string rrn)
		{
			if (FiscalLines == 0 && !has_xpayments && !has_xlines)
				throw new InvalidOperationException("Невозможно распечатать фискальный чек, в котором нету ни одной фискальной позиции");

			if (p0 == 0 && p1 == 0 && p2 == 0 && p3 == 0 && rrn == null)
			{
				close_check_internal();
				return (int)Сумма_закрытого_чека;
			}

			var old_p0 = P0;
			var old_p1 = P1;
			var old_p2 = P2;
			var old_p3 = P3;

			// The amounts add to what AddPayment has stored. For example, AddPayment(500, 1)
			// followed by close_check(0, 0, 300, 0, "x") sends P1 = 800.
			P0 += p0;
			P2 += p2;
			P1 += p1;
			P3 += p3;
			RRN = rrn;
			try
			{
				close_check_internal();
				return (int)Сумма_закрытого_чека;
			}
			catch
			{
				// The P slots are restored so that a retried close does not count the same payment
				// twice; RRN keeps the new value.
				P0 = old_p0;
				P1 = old_p1;
				P2 = old_p2;
				P3 = old_p3;
				throw;
			}
		}
		
		public virtual void free_text_line(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage)
		{
			// The place-before flag is honoured only until the first fiscal line; after that the
			// text always goes to position 0.
			string cmd = CommandBuilder.FreeTextLine(FiscalLines == 0 ? PlaceBeforeFiscalPart : 0, PrintOnJornal, UseBoldStyle, TextMessage);
			command(cmd);
		}

		public virtual void open_goods_group(string GroupName)
		{
			command("GRBG{0}", GroupName.Cut(21));
		}

		public virtual void close_goods_group(string DiscountTotalsName, string UpcountTotalsName)
		{
			// Only the discount name goes through ForceLength(22); the upcount name is appended as
			// given.
			command("GREN{0}{1}", DiscountTotalsName.ForceLength(22), UpcountTotalsName);
		}
		
		public virtual void print_barcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode)
		{
			string cmd = CommandBuilder.PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, Barcode);
			command(cmd);
		}

		public bool IsOpen{get; protected set;}

		public virtual void clear_free_text_lines()
		{
			command("CTXT");
		}
		
		/// <summary>
		/// Converts a discount in hundredths to a signed amount. Direction 0 with 150 gives -1.50,
		/// direction 1 gives +1.50, and -1 disables the discount.
		/// </summary>
		protected static decimal smod(int DiscountDirection, int DiscountValue)
		{
			switch (DiscountDirection)
			{
					case 0: return -0.01m * DiscountValue;
					case 1: return +0.01m * DiscountValue;
					case -1: return 0;
					default: throw new ArgumentException("Недопустимое значение параметра DiscountDirection");
			}
		}

		protected string comp()
		{
			try
			{
				// Totals forced by set_receipt_totals take precedence over the accumulated Sum and
				// SumReturn.
				ulong sale_sum = convert.toUInt64(ForcedRetailSum ?? Sum, 10, 2);
				ulong refund_sum = convert.toUInt64(ForcedReturnSum ?? SumReturn, 10, 2);
				// Argument 0 is null and unused. The placeholders send the sale and return totals,
				// then the slots in the order P3, P2, P1, P0, then RRN.
				string comp = ekkr.GetValue("COMP{1:D10}{2:D10}{3:D10}{4:D10}{5:D10}{6:D10}{7}", null, sale_sum, refund_sum, P3, P2, P1, P0, RRN);
				COMP = comp;
				IsOpen = false;
				return comp;
			}
			catch
			{
				ExpectedCommand ec = ekkr.GetValue<CONf>().ExpectedCommands;
				// On failure the device is asked again. The check counts as still open only if the
				// device still expects a COMP command.
				IsOpen = 0 != (ec & ExpectedCommand.COMP);
				throw;
			}
		}

		public long Сумма_закрытого_чека
		{
			get
			{
				// Without a stored COMP reply, the sum is reported as 0 rather than throwing.
				if (COMP == null)
				{
					logger.Warn("Невозможно определить сумму закрытого чека (COMP=null, IsOpen={0})", IsOpen);
					return 0;
				}
				
				// Fixed ten-digit fields of the COMP reply: sale total at 10, its added-on taxes at
				// 20 and its subtracted taxes at 40, then the same three of the return at 50, 60 and
				// 80. The result is the net of both sides: a sale of 1000 with no taxes and no
				// return gives 1000.
				var sale = long.Parse(COMP.Substring(10, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var sale_added_taxes = long.Parse(COMP.Substring(20, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var sale_subtracted_taxes = long.Parse(COMP.Substring(40, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var refund = long.Parse(COMP.Substring(50, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var refund_added_taxes = long.Parse(COMP.Substring(60, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var refund_subtracted_taxes = long.Parse(COMP.Substring(80, 10), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
				var sale_total = sale + sale_added_taxes - sale_subtracted_taxes;
				var refund_total = refund + refund_added_taxes - refund_subtracted_taxes;
				return Math.Abs(sale_total - refund_total);
			}
		}
		
		internal void LongName(string Name)
		{
			// Names longer than 86 characters are truncated; null is passed on to the format
			// unchanged.
			var cut_name = Name != null && Name.Length > 86 ? Name.Substring(0, 86) : Name;
			command("FINF{0}", cut_name);
		}

		internal void AddPayment(int s, int paymentType)
		{
			// Payments accumulate per slot across calls until the check closes; a negative amount
			// is rejected before any slot changes.
			if (s < 0)
				throw new ArgumentException("Недопустимая сумма оплаты");
			switch (paymentType)
			{
					case 0: P0 += s; break;
					case 1: P1 += s; break;
					case 2: P2 += s; break;
					case 3: P3 += s; break;
					default: throw new ArgumentOutOfRangeException("paymentType");
			}
		}

		internal void SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index)
		{
			const string taxes = "АБВГДЕЖЗ";
			// Each index must pass Between(1, 8), and index 1 selects the first letter of the
			// string.
			if (!Tax1Index.Between(1, 8) || !Tax2Index.Between(1, 8))
				throw new ArgumentOutOfRangeException();
			command("NLPR{0}{1}", taxes[Tax1Index-1], taxes[Tax2Index-1]);
		}

		internal virtual void AdjustTotals(int sum, XPaymentAdjustmentType t, string описание, int налог1, int налог2)
		{
			has_xpayments = true;
			var cmd = create_command(t, sum, описание, налог1, налог2);
			command(cmd);
			// sum is in hundredths, so 250 adds 2.50. Any direction other than Реализация goes to
			// the return total.
			decimal rsum = sum * 0.01m;
			switch (ТекущееНаправлениеЧека)
			{
					case НаправлениеЧека.Реализация: Sum += rsum; break;
					default: SumReturn += rsum; break;
			}
		}

		protected virtual string create_command(XPaymentAdjustmentType t, int sum, string descr, int vat1, int vat2)
		{
			switch (t)
			{
					case XPaymentAdjustmentType.Bonus: return bonus_account.CreateCommand(sum, descr, vat1, vat2);
					case XPaymentAdjustmentType.Advance: return advance.CreateCommand(sum, descr, vat1, vat2);
					case XPaymentAdjustmentType.ClubCard: return club_card.CreateCommand(sum, descr, vat1, vat2);
					case XPaymentAdjustmentType.Discount: return discount.CreateCommand(sum, descr, vat1, vat2);
					case XPaymentAdjustmentType.GiftCertificate: return gift_certificate.CreateCommand(sum, descr, vat1, vat2);
					case XPaymentAdjustmentType.GoodsSold: return goods_sold.CreateCommand(sum,descr,vat1,vat2);
					default: throw new InvalidOperationException("Недопустимая форма оплаты");
			}
		}

		internal void set_receipt_totals(long сумма_реализации, long сумма_возврата)
		{
			// The totals arrive in hundredths, so 12345 becomes 123.45; comp() then sends these
			// values instead of the accumulated ones.
			ForcedRetailSum = сумма_реализации * 0.01m;
			ForcedReturnSum = сумма_возврата * 0.01m;
		}

	}
}
