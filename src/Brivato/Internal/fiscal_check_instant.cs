/*
 * A fiscal receipt that sends each command to the register at once and stops working after the
 * first failure. Any exception from command, or a line reply without a FISC message, is stored in
 * critical_error. After that every further line, command or close throws. Each accepted line
 * records the tax value from its FISC reply in нн and adds its sum to Sum or SumReturn by
 * direction.
 */
using Brivato.EKKR;
using System;

namespace Brivato.Internal
{
    class fiscal_check_instant : fiscal_receipt
    {
        /// <summary>
        /// Nothing in this class clears this field, so one failure blocks the receipt for good.
        /// </summary>
        private Exception critical_error;

        public fiscal_check_instant(Connection ekkr, IEkkrConfig config, string DepartmentName, ref string return_check_number)
            : base(ekkr, config, DepartmentName, ref return_check_number)
        {
        }
        protected override int add_fiscal_line(string GoodsName, int Qty, int Price, int GoodsDividual,
                                    int Tax1Index, int Tax2Index, int Article, int DiscountDirection, string DiscountName, int DiscountValue)
        {
            throw_if_critical_errors_detected();
            var fiscalline = line_generator.Generate(ТекущееНаправлениеЧека, GoodsName, Qty, Price, GoodsDividual, Tax1Index, Tax2Index, Article, DiscountDirection, DiscountName, DiscountValue);
            // command checks for and records errors itself; here the reply is only searched for
            // the FISC message.
            ResponseMessage FISCnn = command((string)fiscalline).GetMessageStartsWith("FISC");

            if (FISCnn != null)
            {
                // The text after the four-character FISC prefix is parsed as the tax amount for
                // this line.
                long nnsum = long.Parse(FISCnn.Text.Substring(4));
                нн.Add(nnsum, ТекущееНаправлениеЧека);
            }
            else
            {
                logger.Warn("Получен некорректный команду {0}", ((string)fiscalline).Substring(0, 4));
                var ex = new InvalidOperationException("Некорректный ответ ЭККР на команду");
                critical_error = ex;//отметить, что произошла критическая ошибка - чек обратно не открыть
                throw ex;
            }
            // The discount adjusts the line sum: with a line Sum of 10.00, direction 0 and value
            // 150, smod gives -1.50 and the sum becomes 8.50.
            decimal sum = fiscalline.Sum + smod(DiscountDirection, DiscountValue);
            if (ТекущееНаправлениеЧека == НаправлениеЧека.Возврат)
                SumReturn += sum;
            else
                Sum += sum;

            return convert.toInt32(sum, 9, 2);
        }
        private void throw_if_critical_errors_detected()
        {
            if (critical_error != null)
            {
                logger.Error("Невозможно выполнить операцию, т.к. нарушена последовательность печати чека (открытый чек невозможно распечатать, только отменить)");
                throw new InvalidOperationException("Нарушена последовательность печати чека: " + critical_error.Message);
            }
        }
        protected override void close_check_internal()
        {
            throw_if_critical_errors_detected();
            // comp sends FOPL and COMP through ekkr.Command directly, bypassing this class's
            // command. Failures there are therefore not stored in critical_error; comp instead
            // resets IsOpen from the register's expected commands.
            comp();
        }

        internal override ResponseMessageList command(string cmd)
        {
            throw_if_critical_errors_detected();
            try
            {
                // These four command prefixes go through FailSafeCommand; every other command goes
                // through Command.
                if (cmd.StartsWith("NLPR")
                    || cmd.StartsWith("BCHN")//если её лишний раз выполнить - эккр перестанет принимать команды
                    || cmd.StartsWith("CTXT")
                    || cmd.StartsWith("FINF"))
                    return ekkr.FailSafeCommand(cmd);
                else
                    return ekkr.Command(cmd);
            }
            catch (Exception ex)
            {
                // Any failure marks the receipt as broken before the exception is rethrown with
                // its stack intact.
                critical_error = ex;
                throw;
            }
        }
    }
}
