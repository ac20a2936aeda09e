using System;

namespace Brivato.Internal.XML
{
    /// <summary>
    /// Holds a format string for a property, as on money.date with "MM/dd/yy".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class FormatAttribute : Attribute
    {
        public readonly string Format;
        public FormatAttribute(string format_specifier)
        {
            Format = format_specifier;
        }
    }
}
