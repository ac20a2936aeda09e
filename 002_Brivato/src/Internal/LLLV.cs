using System;

namespace Brivato.Internal
{
    internal struct LLLV
    {
        private readonly string name;

        public LLLV(string name)
        {
            if (name?.Length > 999)
                throw new ArgumentOutOfRangeException();
            this.name = name;
        }

        public override string ToString()
        {
            // The three-digit prefix holds the length, so "abc" gives "003abc"; null gives "000".
            return name == null ? "000" : $"{name.Length:D3}{name}";
        }

        public static implicit operator LLLV(string s)
        {
            return new LLLV(s);
        }
    }
}
