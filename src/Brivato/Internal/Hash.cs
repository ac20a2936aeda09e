/*
 * Wraps a byte array as a value with content-based equality, hashing and hex text; the array is
 * kept by reference, not copied.
 */
using System;

namespace Brivato.Internal
{
    internal struct Hash
    {
        private readonly byte[] bytes;

        public Hash(byte[] bytes)
        {
            // A length that is a positive multiple of 4 lets GetHashCode read whole 32-bit words.
            if (bytes == null || bytes.Length == 0 || bytes.Length % 4 != 0)
                throw new ArgumentException();
            this.bytes = bytes;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            for (int i = 0; i < bytes.Length; i += 4)
                hash |= BitConverter.ToInt32(bytes, i);
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Hash)) return false;
            Hash other = (Hash)obj;
            if (bytes == other.bytes) return true;
            if (bytes.Length != other.bytes.Length) return false;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != other.bytes[i])
                    return false;
            }
            return true;
        }

        public static bool operator ==(Hash a, Hash b)
        {
            if (ReferenceEquals(a, b)) return true;
            if ((object)a == null ^ (object)b == null) return false;
            return a.Equals(b);
        }

        public static bool operator !=(Hash a, Hash b)
        {
            return !(a == b);
        }

        internal ulong ToUInt64()
        {
            // Reads the first 8 bytes, so the array must hold at least 8.
            return BitConverter.ToUInt64(bytes, 0);
        }

        public override string ToString()
        {
            // Bytes {0x0A,0xFF} become "0AFF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
