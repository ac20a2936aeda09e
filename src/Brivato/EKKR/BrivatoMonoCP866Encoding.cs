/*
 * Converts between text and single-byte codes by looking them up in two byte tables loaded from
 * resources, so every count is one byte per character. Encoding reads each UTF-16 code unit of the
 * input and takes its byte from GetBytesMap. Decoding takes two bytes per input byte from
 * GetStringMap and decodes the result as UTF-16.
 */
using System;
using System.Text;
using System.IO;

namespace Brivato.EKKR
{
    class BrivatoMonoCP866Encoding : Encoding
    {
        /// <summary>
        /// One byte for each character of the range.
        /// </summary>
        public override int GetByteCount(char[] chars, int index, int count) { return count; }

        public override int GetCharCount(byte[] bytes, int index, int count) { return count; }

        public override int GetMaxByteCount(int charCount) { return charCount; }

        public override int GetMaxCharCount(int byteCount) { return byteCount; }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(chars, charIndex, charCount)))
            {
                BinaryReader br = new BinaryReader(ms);
                for (int i = 0; i < charCount; ++i)
                {
                    uint cchar = br.ReadUInt16();
                    // BinaryReader reads little-endian, which matches the byte order of
                    // Encoding.Unicode, so cchar is the character's UTF-16 code unit, and that
                    // value is the table index.
                    var cbyte = GetBytesMap[cchar];
                    bytes[byteIndex + i] = cbyte;
                }
            }
            return charCount;
        }

        private static readonly byte[] GetBytesMap = Properties.Resources.GetBytesMap;

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            byte[] temp = new byte[byteCount * 2];
            using (MemoryStream ms = new MemoryStream(bytes, byteIndex, byteCount))
            {
                BinaryReader br = new BinaryReader(ms);
                for (int i = 0; i < byteCount; ++i)
                {
                    // Each table entry is two bytes, so byte value 5 selects the code unit stored
                    // at offsets 10 and 11.
                    int offset = br.ReadByte() * 2;
                    Array.Copy(GetStringMap, offset, temp, 2 * i, 2);
                }

                // temp holds one little-endian code unit per input byte, and the returned count is
                // what Encoding.Unicode decodes from it.
                return System.Text.Encoding.Unicode.GetChars(temp, 0, temp.Length, chars, charIndex);
            }
        }
        private static readonly byte[] GetStringMap = Properties.Resources.GetStringMap;
    }
}
