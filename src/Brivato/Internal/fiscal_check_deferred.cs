/*
 * Builds a receipt by queuing its commands in a list instead of sending them to the device at
 * once. The constructor sends PREP and a fail-safe CANC directly. Each fiscal line is generated
 * and queued, and its added taxes and sum are accumulated into the sale or return totals. Closing
 * replays the queue in order and then calls comp().
 */
using System;
using System.Collections.Generic;
using Brivato.EKKR;

namespace Brivato.Internal
{
	// uses EKKR command buffer to collect receipt data instead of sending commands to EKKR directly
	class fiscal_check_deferred : fiscal_receipt
	{
		readonly List<string> script = new List<string>();

		public fiscal_check_deferred(Connection ekkr, IEkkrConfig config, string department, ref string return_check_number)
			: base(ekkr, config, department, ref return_check_number)
		{
			// PREP is implied in Opros, but later EKKR versions do not read Opros when a receipt is opened, so PREP is sent explicitly
			ekkr.Command("PREP");
			ekkr.FailSafeCommand("CANC");
		}

		protected override int add_fiscal_line(string GoodsName, int Qty, int Price, int GoodsDividual, int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
		{
			var fl = line_generator.Generate(ТекущееНаправлениеЧека, GoodsName, Qty, Price, GoodsDividual, 
				Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
			command(fl);
			расчитать_наложеные_налоги(fl.Sum, Tax1Index, Tax2Index);

			var sum = fl.Sum + smod(DiscountDirection, DiscountValue);

			if (ТекущееНаправлениеЧека == НаправлениеЧека.Возврат)
				SumReturn += sum;
			else
				Sum += sum;

			return convert.toInt32(sum, 10, 2);
		}

		void расчитать_наложеные_налоги(decimal sum, int Tax1Index, int Tax2Index)
		{
			decimal added_taxes = 0;
			if(наложеный_д(Tax1Index))
				added_taxes += Math.Round(sum * taxes_config[Tax1Index].rate * .01m, 2, MidpointRounding.AwayFromZero);
			if(наложеный_д(Tax2Index))
				added_taxes += Math.Round(sum * taxes_config[Tax2Index].rate * .01m, 2, MidpointRounding.AwayFromZero);
			// Stored in hundredths, so 20.00 becomes 2000.
			нн.Add((long)(added_taxes * 100), ТекущееНаправлениеЧека);
		}

		bool наложеный_д(int taxindex)
		{
			// Undefined indices, including 0, count as not added.
			return taxes_config.IsDefined(taxindex) && taxes_config[taxindex].type == EKKR.Data.ТипНалога.Наложеный_с_добавлением;
		}

		protected override void close_check_internal()
		{
			foreach (var c in script)
				ekkr.Command(c);
			comp();
		}

		internal override EKKR.ResponseMessageList command(string cmd)
		{
			script.Add(cmd);
			// Nothing reaches the device here, so there is no response to return.
			return null;
		}

		public override void clear_free_text_lines()
		{
			script.RemoveAll(b => b.StartsWith("TEXT") || b.StartsWith("PCOD"));
			command("CTXT");
		}
	}
}
