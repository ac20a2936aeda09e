/*
 * Holds one currency's Buy, Sell and Reg rates, which only code inside the assembly can set, and
 * exposes each of them under several alias names. .NET, COM and Russian-named callers all read the
 * same three values.
 */
using Brivato.Internal;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Brivato
{
    [Guid("3F57F6E4-FB56-4C9C-866E-BD65971470E9")]
    [ComVisible(true), DebuggerDisplay("{debug}")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class ForeignExchangeRates
    {
        public CurrencyCode CurrencyCode { get; internal set; }
        public decimal Sell { get; internal set; }
        public decimal Sale { get { return Sell; } }
        public decimal Buy { get; internal set; }
        public decimal Purchase { get { return Buy; } }
        public decimal Покупка { get { return Buy; } }
        public decimal Продажа { get { return Sell; } }
        public decimal КурсРегулятора { get { return Reg; } }
        public decimal Reg { get; internal set; }
        public decimal Bid { get { return Buy; } }
        public decimal Ask { get { return Sell; } }

        /// <summary>
        /// Index order is 0 Buy, 1 Sell, 2 Reg; any other index, including a negative one, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public decimal this[int index] { get { switch (index)
        {
            case 0: return Buy;
            case 1: return Sell;
            case 2: return Reg;
            default:
                throw new ArgumentOutOfRangeException();
        } } }
        /// <summary>
        /// Each rate shows four to six decimals, so 27.5 prints as 27.5000 and 27.1234567 as
        /// 27.123457.
        /// </summary>
        public override string ToString() { return string.Format("{0}: {1:0.0000##}/{2:0.0000##}/{3:0.0000##}", CurrencyCode, Buy, Sell, Reg); }
        /// <summary>
        /// Backs the DebuggerDisplay attribute with the same text as ToString.
        /// </summary>
        string debug { get { return ToString(); } }
    }
}
