/*
 * Holds yes/no flags for fees numbered 1 to 3, built from three booleans or from a loosely typed
 * array of fee numbers, and renders them as a three-character 0/1 string or a comma-separated
 * list.
 */
using System;
using System.Linq;
using Brivato.Internal.BLToolkit.Common;

namespace Brivato.Internal
{
    /// <summary>
    /// Структура, которая хранит сведения о сборах.
    /// </summary>
    internal struct сборы
    {
        public сборы(object[] indexes)
        {
            this = new сборы();
            p1 = p2 = p3 = false;
            // A null or empty array, or one whose items are all skipped, yields no fees.
            if (indexes != null && indexes.Length > 0)
            {
                var numbers = array_of_int(indexes);
                var АРПД = false;
                // Number 0 may repeat but excludes every other fee, and each of 1 to 3 may appear
                // once. Example: {1, 3} sets p1 and p3; {1, 1} or {0, 2} throws, and 4 throws with
                // a different message.
                foreach (int i in numbers)
                {
                    switch (i)
                    {
                        case 0: АРПД = true; break;
                        case 1: if (p1) throw new InvalidOperationException("Недопустимая комбинация сборов");
                            else p1 = true;
                            break;
                        case 2: if (p2) throw new InvalidOperationException("Недопустимая комбинация сборов");
                    else p2 = true;
                            break;
                        case 3: if (p3) throw new InvalidOperationException("Недопустимая комбинация сборов");
                            else p3 = true;
                            break;
                        default: throw new InvalidOperationException("Недопустимый номер дополнительного сбора");
                    }
                }
                if (АРПД && (p1 || p2 || p3))
                    throw new InvalidOperationException("Недопустимая комбинация сборов");
            }
        }

        private static int[] array_of_int(Object[] src)
        {
            if (src == null)
                return null;

            var a = new int[src.Length];
            int j = 0;
            for (int i = 0; i < src.Length; i++)
            {
                var v = src[i];
                // Null, DBNull and Missing items are dropped and the array shrunk to the count
                // kept, so {2, null, 3} becomes {2, 3}.
                if (v == null || v is DBNull || v is System.Reflection.Missing)
                    continue;
                a[j++] = BLToolkit.Common.Convert.ToInt32(v);
            }
            Array.Resize(ref a, j);
            return a;
        }

        public сборы(bool p1, bool p2, bool p3)
        {
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
        }

        readonly bool p1, p2, p3;

        /// <summary>
        /// Numbers outside 1 to 3, including 0, read as false instead of throwing.
        /// </summary>
        public bool this[int index]
        {
            get
            {
                switch (index)
                {
                    case 1: return p1;
                    case 2: return p2;
                    case 3: return p3;
                    default: return false;
                }
            }
        }

        internal string ToEkkrParameters()
        {
            // Position i holds fee i+1, so p1 and p3 set give "101".
            return new string(new[] { p1 ? '1' : '0', p2 ? '1' : '0', p3 ? '1' : '0' });
        }

        public override string ToString()
        {
            // Lists the set fee numbers, so p1 and p3 give "1,3"; with none set the result is "0",
            // the number the array constructor accepts alone.
            if (p1 || p2 || p3)
            {
                var items = new sbyte?[] { 
                    p1 ? (sbyte?)1 : null, 
                    p2 ? (sbyte?)2 : null, 
                    p3 ? (sbyte?)3 : null
                };

                var enabled = items.Where(a => a != null).ToArray();
                return String.Join(",", enabled);
            }
            return "0";
        }
    }
}
