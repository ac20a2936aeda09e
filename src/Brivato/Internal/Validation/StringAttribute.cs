using System;

namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует, чтобы проверяемый параметр (String) имел длину из заданного диапазона, например: StringAttribute(20), StringAttribute(0, 512) * см. SupportedTypes
    /// </summary>
    internal class StringAttribute : ValidationAttribute
    {
        public bool CanBeNull { get; set; }

        /// <summary>
        /// Minimum length is zero, so an empty string passes.
        /// </summary>
        public StringAttribute(int maxlen) : this(0, maxlen) { }

        public StringAttribute(int minlen, int maxlen)
        {
            this.minlen = minlen;
            this.maxlen = maxlen;
        }

        public override bool IsValid(object value)
        {
            // Null is rejected unless CanBeNull is set; a non-string value throws on the cast.
            if (value == null) return CanBeNull;
            string str = (string)value;
            // Both bounds are inclusive, so StringAttribute(0, 512) accepts 0 to 512 characters.
            return str.Length >= this.minlen && str.Length <= this.maxlen;
        }

        private readonly int minlen;
        private readonly int maxlen;
    }
}
