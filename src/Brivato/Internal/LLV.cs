/*
 * Renders a string of up to 99 characters as its two-digit length followed by the text, and
 * strings convert to it implicitly.
 */
using System;

namespace Brivato.Internal
{
    internal struct LLV
    {
        private readonly string name;

        public LLV(string name)
        {
            if (name?.Length > 99)
                throw new ArgumentOutOfRangeException();
            this.name = name;
        }

        public override string ToString()
        {
            // Null gives "00"; "abc" gives "03abc".
            return name == null ? "00" : $"{name.Length:D2}{name}";
        }

        public static implicit operator LLV(string s)
        {
            return new LLV(s);
        }
    }
}
