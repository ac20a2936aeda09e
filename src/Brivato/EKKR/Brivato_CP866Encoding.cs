/*
 * Wraps the code page 866 encoding and delegates every count and decode call to it. Only encoding
 * changes: the letters І and і are written as the Latin bytes 'I' and 'i'. CreateInstance picks
 * the table-based encoding instead when the Mono runtime type is present.
 */
using System;
using System.Text;

namespace Brivato.EKKR
{
    class Brivato_CP866Encoding : Encoding
    {
        static Encoding cp866 = Encoding.GetEncoding(866);

        internal static Encoding CreateInstance()
        {
            // Mono.Runtime resolves only when running under Mono, where the table-based encoding
            // replaces the built-in code page.
            var monoRuntime = System.Type.GetType("Mono.Runtime");
            if (monoRuntime != null)
                return new BrivatoMonoCP866Encoding();
            return new Brivato_CP866Encoding();
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return cp866.GetByteCount(chars, index, count);
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return cp866.GetCharCount(bytes, index, count);
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            // The check scans the whole chars array, but it only decides whether the loop runs.
            // The loop rewrites only positions that hold these letters, so an extra pass changes
            // nothing.
            bool needConv = Array.IndexOf(chars, 'І') >= 0 || Array.IndexOf(chars, 'і') >= 0;

            int count = cp866.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
            if (needConv)
            {
                // заменяем Украинские 'і' на 'I'
                for (int i = 0; i < charCount; i++)
                    switch (chars[charIndex + i])
                    {
                        case 'І': bytes[byteIndex + i] = (byte)'I'; break;
                        case 'і': bytes[byteIndex + i] = (byte)'i'; break;
                    }
            }
            return count;
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return cp866.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }

        public override int GetMaxByteCount(int charCount)
        {
            return cp866.GetMaxByteCount(charCount);
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return cp866.GetMaxCharCount(byteCount);
        }
    }
}
