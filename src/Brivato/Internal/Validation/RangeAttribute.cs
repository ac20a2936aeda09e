using System;

namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует, чтобы проверяемый параметр (целочисленный) арифметически входил в указанный диапазон. * см. SupportedTypes
    /// </summary>
    internal class RangeAttribute : ValidationAttribute
    {
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public RangeAttribute(int minvalue, int maxvalue)
        {
            this.minvalue = minvalue;
            this.maxvalue = maxvalue;
        }

        public override bool IsValid(object value)
        {
            // Convert.ToInt32 rounds fractions and throws on values outside Int32 or on
            // non-convertible input; Validate turns such a throw into a failed check. Null
            // converts to 0.
            int int32 = Convert.ToInt32(value);
            return int32 >= this.minvalue && int32 <= this.maxvalue;
        }

        private readonly int minvalue;
        private readonly int maxvalue;
    }
}
