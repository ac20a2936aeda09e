/*
 * Converts a field's text into a tax through Serializer.Unserialize.
 */
using System;
using Brivato.EKKR;

namespace Brivato.Internal.XML
{
    class tax_parser : CustomConverter<tax>
    {
        protected override tax Convert(string s)
        {
            return Serializer.Unserialize<tax>(s);
        }
    }
}
