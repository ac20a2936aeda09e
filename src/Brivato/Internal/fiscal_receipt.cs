using Brivato.EKKR;
using Brivato.EKKR.Data;
using NLog;
using System;
using System.Globalization;
using System.Linq;

namespace Brivato.Internal
{
    /// <summary>
    /// Marks the receipts maria_internal keeps open: fiscal receipts and the transfer receipt.
    /// </summary>
    internal interface IReceipt { }

    /// <summary>
    /// Base for one receipt on the register. The constructor sends the optional BCHN and PREP, so a
    /// new instance is already open. Subclasses decide how item lines and the close reach the
    /// device.
    /// </summary>
    internal abstract class fiscal_receipt : IReceipt
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These adjustment builders are shared by every receipt. create_command picks one per XPaymentAdjustmentType
        /// value.
        /// </summary>
        private static readonly XPaymentAdjustment discount = new Discount();
        private static readonly XPaymentAdjustment bonus_account = new BonusAccount();
        private static readonly XPaymentAdjustment gift_certificate = new GiftCertificate();
        private static readonly XPaymentAdjustment club_card = new ClubCard();
        private static readonly XPaymentAdjustment advance = new Advance();
        private static readonly XPaymentAdjustment goods_sold = new GoodsSold();
        protected readonly Connection ekkr;
        protected readonly IEkkrConfig ekkr_config;
        protected readonly fiscalline_generator line_generator;
        protected bool has_adjustments;
        protected bool has_xlines;
        internal abstract ResponseMessageList command(string cmd);
        //
        public ResponseMessageList command(string fmt, params object[] args)
        {
            // Formats with EkkrFormatProvider, not the current culture, so numbers in a command do
            // not depend on machine settings.
            string cmd = string.Format(EkkrFormatProvider.Instance, fmt, args);
            return command(cmd);
        }
        //
        public string RRN { get; set; }
        protected abstract int add_fiscal_line(string GoodsName, int Qty, int Price, int GoodsDividual,
                                      int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue);
        protected abstract void close_check_internal();
        /// <summary>
        /// Конфигурация ЭККА, взятая в начале печати чека
        /// </summary>
        public CONf CONf { get; private set; }
        /// <summary>
        /// Драйвер ЭККА работает в режиме выдачи артикулов?
        /// </summary>
        public bool ARMO2 { get { return line_generator is armo2_generator; } }
        //
        protected taxes_config taxes_config { get { return ekkr_config.Taxes; } }
        //
        protected readonly Наложеные_налоги нн = new Наложеные_налоги();//дополнительные налоги :(
        //
        protected PaymentSet payments { get; private set; } = new PaymentSet();
        //
        public fiscal_receipt(Connection ekkr, IEkkrConfig config, string DepartmentName, ref string return_check_number)
        {
            this.ekkr = ekkr;
            ekkr_config = config;
            // The register configuration is read once when the receipt opens and is then kept as
            // is.
            this.CONf = ekkr.GetCONf(true);
            // Only the two article table modes are accepted. Any other mode throws before any
            // receipt command is sent.
            switch (config.РежимАртикульнойТаблицы)
            {
                case РежимАртикульнойТаблицы.РегистрацияНовых4: line_generator = new armo0_generator(ekkr_config); break;
                case РежимАртикульнойТаблицы.РегистрацияНовых9: line_generator = new armo2_generator(ekkr_config); break;
                default:
                    throw new InvalidOperationException("Неподдерживаемый режим артикульной таблицы ЭККА");
            }
            //
            if (return_check_number != null && return_check_number != "") { command("BCHN" + return_check_number); }
            return_check_number = null;
            //
            prep(DepartmentName);
            //
            IsOpen = true;
        }

        protected virtual void prep(string отдел)
        {
            command("PREP" + отдел.Cut(15));
        }
        /// <summary>
        /// Сумма закрытого чека
        /// </summary>
        public long Сумма_закрытого_чека
        {
            get
            {
                // определяем сумму закрытого чека жизненным путём
                if (COMP == null) { logger.Warn("Невозможно определить сумму закрытого чека (COMP=null, IsOpen={0})", IsOpen); return 0; }
                // The close reply holds fixed 10-digit fields at offsets 10, 20, 40, 50, 60 and
                // 80. NumberStyles.None rejects signs and spaces. A reply shorter than 90
                // characters throws.
                Int64 sale = Int64.Parse(COMP.Substring(10, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                Int64 sale_added_taxes = Int64.Parse(COMP.Substring(20, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                Int64 sale_subtracted_taxes = Int64.Parse(COMP.Substring(40, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                Int64 refund = Int64.Parse(COMP.Substring(50, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                Int64 refund_added_taxes = Int64.Parse(COMP.Substring(60, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                Int64 refund_subtracted_taxes = Int64.Parse(COMP.Substring(80, 10), NumberStyles.None, CultureInfo.InvariantCulture);
                // Result is |(sale + sale_added_taxes - sale_subtracted_taxes) - (refund + refund_added_taxes - refund_subtracted_taxes)|. For
                // example, 1500, 500 and 200 with the rest 0 gives 1800. The sign is dropped, so a
                // net refund reads the same as a sale of that size.
                Int64 sale_total = sale + sale_added_taxes - sale_subtracted_taxes;
                Int64 refund_total = refund + refund_added_taxes - refund_subtracted_taxes;
                return Math.Abs(sale_total - refund_total);
            }
        }
        /// <summary>
        /// Пользовательское длинное название фискального чека
        /// </summary>
        /// <param name="Name">Название чека (или null)</param>
        internal void LongName(string Name)
        {
            // The name is capped at 86 characters. Null is passed on unchanged.
            string cut_name = Name == null || Name.Length <= 86 ? Name : Name.Substring(0, 86);
            command("FINF{0}", cut_name);
        }
        /// <summary>
        /// Оплата чека
        /// </summary>
        /// <param name="s"></param>
        internal void AddPayment(int s, int paymentType, int? xpayment_id)
        {
            // Negative amounts are rejected, and zero changes nothing. Calls for the same type and
            // id add up rather than replace each other.
            if (s < 0)
                throw new ArgumentException("Недопустимая сумма оплаты");
            payments[paymentType, xpayment_id] += s;
        }
        //
        public decimal? ForcedRetailSum { get; private set; }
        public decimal? ForcedReturnSum { get; private set; }
        internal void set_receipt_totals(long сумма_реализации, long сумма_возврата)
        {
            // Inputs are in hundredths, so 12345 becomes 123.45. Once set, these replace Sum and
            // SumReturn when the close command is built.
            ForcedRetailSum = сумма_реализации * 0.01M;
            ForcedReturnSum = сумма_возврата * 0.01M;
        }
        internal void EnableRounding(bool enable)
        {
            command(enable ? "SZKR1" : "SZKR0");
        }
        /// <summary>
        /// Сумма всех добавленных фискальных позиций в рублях
        /// </summary>
        public Decimal Sum { get; protected set; } = 0;
        /// <summary>
        /// Сумма возвращенных товаров всех добавленных фискальных позиций в рублях
        /// </summary>
        public Decimal SumReturn { get; protected set; } = 0;
        /// <summary>
        /// Предпогаемое кол-во фискальных строк (позиций), включая строки возврата
        /// </summary>
        public int FiscalLines { get { return позиций_реализации + позиций_возврата; } }
        /// <summary>
        /// Есть ли фискальные/технолгические строки в чеке
        /// </summary>
        public bool HasFiscalLines { get { return (позиций_реализации > 0 || позиций_возврата > 0); } }

        public long СуммаНаложеныхНалоговРеализации { get { return нн.СуммаПоРеализации; } }
        public long СуммаНаложеныхНалоговВозврата { get { return нн.СуммаПоВозвратам; } }

        /// <summary>
        /// Added taxes of the most recent line, or 0 when no line has been added yet.
        /// </summary>
        public long LastLineTaxes { get { return нн.Select(b => b.Sum).LastOrDefault(); } }

        /// <summary>
        /// Кол-во позиций реализации
        /// </summary>
        public int позиций_реализации { get; private set; } = 0;
        /// <summary>
        /// Кол-во позиций возврата
        /// </summary>
        public int позиций_возврата { get; private set; } = 0;
        //
        public virtual НаправлениеЧека ТекущееНаправлениеЧека { get; set; } = НаправлениеЧека.Реализация;

        public int AddFiscalLine(string GoodsName, int Qty, int Price, int GoodsDividual,
                                      int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
        {
            // The counters move only after the line was accepted, so a throwing add leaves them
            // unchanged. A direction other than sale or return is sent but not counted.
            var sum = add_fiscal_line(GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
            switch (ТекущееНаправлениеЧека)
            {
                case НаправлениеЧека.Реализация: позиций_реализации++; break;
                case НаправлениеЧека.Возврат: позиций_возврата++; break;
                default: break;
            }
            return sum;
        }

        /// <summary>
        /// Тоже что и «Закрыть чек», только с расширением 
        /// </summary>
        /// <param name="p3">Р3</param>
        /// <param name="p0">П0: 0 – проверить, не нужно ли распечатать нефискальные чеки с прикладных терминалов и печатать их, либо 1 – считать, что нефискальные чеки с прикладных терминалов уже напечатаны.</param>
        /// <param name="p2">П2: 0 – выводить на локальный индикатор сообщение “Проведите PINPAD”, заменяющее информацию о сумме продажи и до введения сумме оплаты её не отображать, либо 1 – последовательно выводить на локальный индикатор сообщения “Наличные: П1”, “Безналичные: П2”, “Сдача: П3”, которые будут заменяться введёнными пользовательскими значениями.</param>
        /// <param name="p1">П1: разовый код, по которому прикладной терминал может определить вид считываемой карты (0) либо считать данные с карты (1), или режим работы прикладного терминала по таблице статуса 4D</param>
        /// <returns></returns>
        public int close_check(int p0, int p2, int p1, int p3, string rrn)
        {
            // Closing is refused only when nothing was added at all. A single adjustment, or
            // has_xlines, is enough to allow it.
            if (FiscalLines == 0 && !has_adjustments && !has_xlines)
            {
                throw new InvalidOperationException("Невозможно распечатать фискальный чек, в котором нету ни одной фискальной позиции");
            }
            else if (p0 == 0 && p1 == 0 && p2 == 0 && p3 == 0 && rrn == null)
            {
                close_check_internal();
                return (int)Сумма_закрытого_чека;
            }
            else
            {
                // An extended close swaps in a payment set built from p0-p3. On failure the
                // collected payments are restored, so a later plain close still sends them. On
                // success the replacement stays.
                PaymentSet oldpayment = payments;
                payments = new PaymentSet(p0, p1, p2, p3);
                RRN = rrn;
                try
                {
                    close_check_internal();
                    return (int)Сумма_закрытого_чека;
                }
                catch
                {
                    payments = oldpayment;
                    throw;
                }
            }
        }

        internal void SetDoubledTaxCalcMode(int Tax1Index, int Tax2Index)
        {
            // Indexes 1-8 map to the letters А-З. For example, 2 and 5 send NLPRБД.
            char[] c = new[] { 'А', 'Б', 'В', 'Г', 'Д', 'Е', 'Ж', 'З' };
            if (Tax1Index.Between(1, 8) && Tax2Index.Between(1, 8))
            {
                command("NLPR{0}{1}", c[Tax1Index - 1], c[Tax2Index - 1]);
            }
            else
                throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Корректировка итогов чека (скидки, бонусы, сертификаты, авансы)
        /// </summary>
        internal virtual void AdjustTotals(int sum, XPaymentAdjustmentType t, string описание, int налог1, int налог2)
        {
            // The flag is set before sending, so a failed adjustment still lets close_check
            // proceed. The sum is in hundredths: 250 adds 2.50 to the current direction's total.
            has_adjustments = true;
            string cmd = create_command(t, sum, описание, налог1, налог2);
            command(cmd);
            decimal s = sum * 0.01M;
            if (ТекущееНаправлениеЧека == НаправлениеЧека.Реализация)
                Sum += s;
            else
                SumReturn += s;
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
                case XPaymentAdjustmentType.GoodsSold: return goods_sold.CreateCommand(sum, descr, vat1, vat2);
                default:
                    throw new InvalidOperationException("Недопустимая форма оплаты");
            }
        }

        /// <summary>
        /// Добавление свободной строки к чеку
        /// </summary>
        public virtual void free_text_line(int PlaceBeforeFiscalPart, int PrintOnJornal, int UseBoldStyle, string TextMessage)
        {
            string cmd = CommandBuilder.FreeTextLine(
                FiscalLines == 0 ? PlaceBeforeFiscalPart : 0, // для команд ФР на полной фискализации определяется автоматически
                PrintOnJornal,
                UseBoldStyle,
                TextMessage);
            command(cmd);
        }

        /// <summary>
        /// Открытие поименованиой подгруппы позиций в составе группы позиций
        /// </summary>
        /// <param name="GroupName"></param>
        public virtual void open_goods_group(string GroupName)
        {
            command("GRBG{0}", GroupName.Cut(21));
        }
        /// <summary>
        /// Закрытие ранее открытой поименованой подгруппы позиций.
        /// </summary>
        /// <param name="DiscountTotalsName">Поименованое имя итога скидок</param>
        /// <param name="UpcountTotalsName">Поименованое имя итоги наценок</param>
        public virtual void close_goods_group(string DiscountTotalsName, string UpcountTotalsName)
        {
            command("GREN{0}{1}", DiscountTotalsName.ForceLength(22), UpcountTotalsName);
        }
        /// <summary>
        /// Печать штриход-кода
        /// </summary>
        public virtual void print_barcode(int BarcodeType, int PlaceBelowFiscalPart, int PrintOnJornal, string Barcode)
        {
            string cmd = CommandBuilder.PrintBarcode(BarcodeType, PlaceBelowFiscalPart, PrintOnJornal, Barcode);
            command(cmd);
        }
        /// <summary>
        /// Открыт ли чек
        /// </summary>
        public bool IsOpen { get; protected set; } = false;
        /// <summary>
        /// Удаление добавленных свободных строк
        /// </summary>
        public virtual void clear_free_text_lines()
        {
            command("CTXT");
        }
        //
        protected static decimal smod(int DiscountDirection, int DiscountValue)
        {
            // 0 is a discount (negative), 1 a markup (positive) and -1 none. The value is in
            // hundredths, so (0, 150) gives -1.50. Any other direction throws.
            switch (DiscountDirection)
            {
                case 0: return -0.01M * DiscountValue;
                case 1: return 0.01M * DiscountValue;
                case -1: return 0;
                default: throw new ArgumentException("Недопустимое значение параметра DiscountDirection");
            }
        }
        /// <summary>
        /// Ответ ЭККР на команду закрытия чека
        /// </summary>
        public string COMP { get; protected set; }
        /// <summary>
        /// Номер чека (целый)
        /// </summary>
        public long CheckNumber { get { return long.Parse(COMP.Substring(0, 10)); } }
        /// <summary>
        /// Закрытие чека
        /// </summary>
        protected string comp()
        {
            try
            {
                // Totals go out as 10 digits with 2 decimals. Forced totals win over the
                // accumulated sums. When the payment set yields an FOPL command, it is sent before
                // COMP.
                UInt64 sale_sum = convert.toUInt64(ForcedRetailSum ?? this.Sum, 10, 2);
                UInt64 refund_sum = convert.toUInt64(ForcedReturnSum ?? this.SumReturn, 10, 2);
                string fopl_cmd = payments.FOPL;
                if (fopl_cmd != null) ekkr.Command(fopl_cmd);
                string comp_cmd = payments.COMP(sale_sum, refund_sum, RRN);
                string answer = ekkr.Command(comp_cmd).GetMessageStartsWith("COMP").Text.Substring(4);
                COMP = answer;
                IsOpen = false;
                return answer;
            }
            catch
            {
                // After any failure the register is asked whether it still expects COMP. IsOpen
                // then follows the device rather than the failed call.
                var ec = ekkr.GetValue<CONf>().ExpectedCommands;
                IsOpen = (ec & ExpectedCommand.COMP) != 0;
                throw;
            }
        }
    }
}
