/*
 * Builds 10^0 through 10^17 once into a static table, so decimal fields scale by a lookup. A
 * negative power throws ArgumentException, and a power of 18 or more overruns the array.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brivato.EKKR.DynamicProxy
{
    static class Power10
    {
        static IEnumerable<long> generate(int count)
        {
            // The first element is 1 (10^0), so index n holds 10^n.
            long _10N = 1; yield return _10N;
            
            for(int i=1; i<count; i++)
            {
                _10N *= 10;
                yield return _10N;
            }
        }

        static readonly long[] _10N = generate(18).ToArray();
        public static long Get(int power)
        {
            if (power < 0) throw new System.ArgumentException();

            return _10N[power];
        }
    }
}
