using System.Collections.Generic;

namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует, чтобы проверяемый параметр являлся одним из предоставленных справочных значений. * см. SupportedTypes
    /// </summary>
    internal class ValuesAttribute : ValidationAttribute
    {
        private readonly HashSet<object> values;

        public ValuesAttribute(params object[] values)
        {
            // Contains uses Equals on the boxed values, so a boxed int 1 does not match a boxed
            // long 1; argument types must match exactly.
            this.values = new HashSet<object>(values);
        }

        public override bool IsValid(object value)
        {
            return values.Contains(value);
        }
    }
}
