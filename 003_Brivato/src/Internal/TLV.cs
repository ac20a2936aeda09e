using Brivato.EKKR;
using Brivato.Internal.NLog;
using System;
using System.Globalization;

namespace Brivato.Internal
{
    internal class TLV
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public TLV(int tag, byte[] value = null)
        {
            Tag = tag;
            Value = value;
        }
        public int Tag { get; private set; }
        public int Length { get { return Value == null ? 0 : Value.Length; } }
        public byte[] Value { get; private set; }

        /// <summary>
        /// Tag and length are checked as bytes, so a tag above 255 or a value longer than 255 bytes
        /// throws OverflowException. Example: tag 5 with value {1,2} gives "MDMD05020102".
        /// </summary>
        public string ToMDMD()
        {
            var t = checked((byte)Tag);
            var l = checked((byte)(Value != null ? Value.Length : 0));
            var v = Value != null ? BitConverter.ToString(Value).Replace("-", "") : "";

            return "MDMD{0:X2}{1:X2}{2}".FormatWith(t, l, v);
        }

        public TLV(string mdmd)
        {
            // Tag и Length идут в шестнадцатеричном представлении
            var pf = mdmd.StartsWith("MDMD") ? 4 : 0;
            if (mdmd.Length < pf + 4)
            {
                logger.Error("Получен слишком короткий ответ на команду MDMD: {0}", mdmd);
                throw new InvalidOperationException("Некорректный ответ на команду MDMD");
            }

            Tag = int.Parse(mdmd.Substring(pf, 2), NumberStyles.HexNumber);
            int Length = int.Parse(mdmd.Substring(pf + 2, 2), NumberStyles.HexNumber);
            // The length must be exact or exceed it by exactly four trailing characters, which are
            // not parsed.
            if (mdmd.Length != pf + 2 + 2 + Length * 2 && mdmd.Length != pf + 2 + 2 + Length * 2 + 4)
            {
                logger.Error("Получен ответ на команду MDMD некорректной длины: {0}", mdmd);
                throw new InvalidOperationException("Некорректный ответ на команду MDMD");
            }

            var value = new byte[Length];
            for (int i = 0; i < Length; i++)
                value[i] = byte.Parse(mdmd.Substring(pf + 4 + 2 * i, 2), NumberStyles.HexNumber);

            Value = value;
        }

        public TLV(ResponseMessage mdmd) : this(mdmd.Text)
        {
        }

        public TLV(ResponseMessageList answer_to_mdmd) : this(extract_mdmd(answer_to_mdmd))
        {
        }

        static ResponseMessage extract_mdmd(ResponseMessageList answer)
        {
            if (answer.ContainsMessageStartsWith("MDMD"))
            {
                return answer.GetMessageStartsWith("MDMD");
            }
            else
            {
                throw new InvalidAnswerToMDMDException(answer);
            }
        }

        internal void ThrowIfNotOk()
        {
            // Success means a non-empty value whose first byte is 1; a null value throws
            // NullReferenceException.
            if (Value.Length == 0 || Value[0] != 1)
                throw new EkkrOperationErrorException("Ошибка выполнения команды MDMD");
        }

        internal void ThrowIfNotOk(int expected_tag)
        {
            // The tag is checked before the status byte, so a reply to another command is reported
            // as an invalid answer.
            if (Tag != expected_tag)
                throw new InvalidAnswerToMDMDException();
            ThrowIfNotOk();
        }
    }
}
