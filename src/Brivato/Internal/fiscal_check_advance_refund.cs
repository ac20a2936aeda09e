/*
 * Defines three fiscal-check variants for advance-payment documents, each differing in its opening
 * command (department name cut to 15 characters) and fixed check direction. The advance check
 * sends lines by price and quantity and keeps a running money total that its totals command
 * prints. The refund variant reuses that flow and swaps only advance adjustments for a refund
 * command builder.
 */
using System;
using Brivato.EKKR;

namespace Brivato.Internal
{
	internal class fiscal_check_advance : fiscal_check_instant
	{
		/// <summary>
		/// Running total of AdvanceLine sums in currency units, later sent by PrintAdvanceTotals.
		/// </summary>
		private decimal бабло;

		public fiscal_check_advance(Connection conn, maria_internal mi, string отдел, ref string ReturnCheckNumber)
			: base(conn, mi, отдел, ref ReturnCheckNumber)
		{ }

		/// <summary>
		/// Direction is fixed as a sale, so assigning it throws.
		/// </summary>
		public override НаправлениеЧека ТекущееНаправлениеЧека { get { return НаправлениеЧека.Реализация; } set { throw new InvalidOperationException(); } }

		protected override void prep(string отдел)
		{
			command("PRAV" + отдел.Cut(15));
		}

		internal void AdvanceLine(string name, int price, decimal amount)
		{
			int цена = price;
			int кол;
			int def;

			// Whole quantities go with flag 1; quantities with up to three decimals (2.5 gives
			// 2500 thousandths) go with flag 0; finer ones throw.
			if (amount == Math.Truncate(amount))
			{
				кол = amount.toInt32(6, 0);
				def = 1;
			}
			else
			{
				var thousandths = amount * 1000;
				if (thousandths == Math.Truncate(thousandths))
				{
					кол = amount.toInt32(6, 3);
					def = 0;
				}
				else
				{
					throw new InvalidOperationException("Недопустимое количество '{0}': {1}".FormatWith(name, amount));
				}
			}
			// Price is in hundredths and a zero quantity counts as one: 1.5 × 1999 × 0.01 =
			// 29.985, rounded to 29.99.
			var line_sum = Math.Round((amount == 0M ? 1M : amount) * price * 0.01M, 2, MidpointRounding.AwayFromZero);
			бабло += line_sum;
			int процент = 0;
			var нуваНаименование = name.Cut(32);
			command("AVLS{1:D9}{2:D6}{3:D1}{4:D1}{5}", null, цена, кол, def, процент, нуваНаименование);
		}

		internal virtual void AdvancePayment(string наименование, int сумма,
			int налог1, int налог2)
		{
			has_xlines = true;

			var ндс1 = налог1.vat();
			var ндс2 = налог2.vat();

			command("AVNS{1:D9}{2}{3}{4}", null, сумма, ндс1, ндс2, наименование);
			// сумма is in hundredths, so Sum is kept in currency units.
			Sum += 0.01M * сумма;
		}

		internal void PrintAdvanceTotals(string текст)
		{
			int бабло_ = бабло.toInt32(9, 2);

			command("CAVL{1:D9}{2}", null, бабло_, текст);
		}
	}

	internal class fiscal_check_advance_completion : fiscal_check_instant
	{
		public fiscal_check_advance_completion(Connection ekkr, maria_internal maria_internal, string отдел, ref string ReturnCheckNumber)
			: base(ekkr, maria_internal, отдел, ref ReturnCheckNumber)
		{ }

		protected override void prep(string отдел)
		{
			command("CLAV" + отдел.Cut(15));
		}

		public override НаправлениеЧека ТекущееНаправлениеЧека { get { return НаправлениеЧека.Реализация; } set { throw new InvalidOperationException(); } }
	}

	internal class fiscal_check_advance_refund : fiscal_check_advance
	{
		public fiscal_check_advance_refund(Connection ekkr, maria_internal maria_internal, string отдел, ref string ReturnCheckNumber)
			: base(ekkr, maria_internal, отдел, ref ReturnCheckNumber)
		{ }

		public override НаправлениеЧека ТекущееНаправлениеЧека { get { return НаправлениеЧека.Возврат; } set { throw new InvalidOperationException(); } }

		protected override void prep(string отдел)
		{
			command("PRBA" + отдел.Cut(15));
		}

		#region Аванс
		private static readonly XPaymentAdjustment refund_advance = new RAdvance();

		/// <summary>
		/// Only Advance adjustments use the shared refund builder; every other type falls back to
		/// the base command.
		/// </summary>
		protected override string create_command(XPaymentAdjustmentType t, int sum, string описание, int налог1, int налог2)
		{
			if (t != XPaymentAdjustmentType.Advance)
				return base.create_command(t, sum, описание, налог1, налог2);
			else
				return refund_advance.CreateCommand(sum, описание, налог1, налог2);
		}
		#endregion
	}
}
