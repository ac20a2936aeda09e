/*
 * Describes the answer to the GLCN command as abstract properties that the proxy interceptor fills
 * from the response text, using field numbers 1 to 7 in order. The remaining members are either
 * computed from those fields or the raw answer.
 */
using System;
using System.Linq;

using Brivato.EKKR.DynamicProxy;
using Brivato.Internal.BLToolkit.Common;

namespace Brivato.EKKR.Data
{
    [EkkrCommand("GLCN")]
    abstract class GLCN_T12 : IEkkrAnswer
    {
        [Field(1, 10)]
        public abstract long ПоследнийЧек { get; }

        [Field(2, 10)]
        public abstract long ПоследнийСлужебныйДокумент1 { get; }

        [Field(3, 10)]
        public abstract long ПоследнийСлужебныйДокумент2 { get; }

        /// <summary>
        /// This getter is concrete, so the selector does not intercept it, and it reads the two
        /// intercepted counters and returns the larger one.
        /// </summary>
        public long ПоследнийСлужебныйДокумент { get { return Math.Max(ПоследнийСлужебныйДокумент1, ПоследнийСлужебныйДокумент2); } }

        [Field(4, 1)]
        public abstract РежимАртикульнойТаблицы РежимАртикульнойТаблицы { get; }

        /// <summary>
        /// Field 5 is a placeholder stacked on this property: it still advances the offsets but
        /// gets no getter, so the value comes from field 6.
        /// </summary>
        [UnusedField(5, 1)]
        [Field(6, 1)]
        public abstract bool ZОтчётВыполнен { get; }


        [Field(7, 4)]
        public abstract int НомерZОтчёта { get; }

        public abstract string EkkrAnswer { get; }
    }
}
