/*
 * Casts the field's first character code to ExpectedCommand, and an empty field throws on the
 * indexer.
 */
using System;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Data
{
    class ExpectedCommandConverter : CustomConverter<ExpectedCommand>
    {
        protected override ExpectedCommand Convert(string s)
        {
            return (ExpectedCommand)s[0];
        }
    }
}
