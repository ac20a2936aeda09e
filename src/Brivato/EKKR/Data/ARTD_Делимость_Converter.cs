/*
 * Maps a one-character flag to a bool with inverted digits: "0" gives true, "1" gives false, and
 * any other input throws ArgumentException.
 */
using System;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Data
{
    class ARTD_Делимость_Converter : CustomConverter<bool>
    {
        protected override bool Convert(string s)
        {
            switch(s)
            {
                case "0": return true;
                case "1": return false;
                default: throw new ArgumentException();
            }
        }
    }
}
