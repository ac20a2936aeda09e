/*
 * Attaches a format specifier string to a property, exposed through the read-only Format field.
 */
using System;

namespace Brivato.Internal.XML
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class FormatAttribute : Attribute
    {
        public readonly string Format;

        public FormatAttribute(string format_specifier)
        {
            Format = format_specifier;
        }
    }
}
