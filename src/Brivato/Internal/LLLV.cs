/*
 * Holds a string that formats as a three-digit length prefix followed by the text.
 */
using System;
using System.Diagnostics;

namespace Brivato.Internal
{
    [DebuggerDisplay("{value}")]
    internal struct LLLV
    {
        private readonly string value;

        public LLLV(string value)
        {
            // The 999 cap keeps the length prefix at exactly three digits.
            if (value != null && value.Length > 999) {
                throw new ArgumentOutOfRangeException();
            }
            this.value = value;
        }

        public static explicit operator LLLV(string s)
        {
            return new LLLV(s);
        }
        
        public override string ToString()
        {
            // For example, "abc" gives "003abc", and null and empty both give "000".
            return value == null ? "000" : (value.Length.ToString("D3") + value);
        }
    }
}
