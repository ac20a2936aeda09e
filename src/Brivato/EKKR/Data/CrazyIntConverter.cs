/*
 * Declares an integer converter on the generic custom-converter base, which a field attribute can
 * name.
 */
using System;

namespace Brivato.EKKR.Data
{
    class CrazyIntConverter : CustomConverter<int>
    {
        protected override int Convert(string s)
        {
            throw new NotImplementedException();
        }
    }
}
