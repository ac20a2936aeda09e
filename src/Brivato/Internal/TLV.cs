/*
 * Holds one tag-length-value record, carried as hex text, that is exchanged with the register
 * through the MDMD command. The string constructor parses a reply. The two message constructors
 * first take the reply text from a ResponseMessage, or pick the message that starts with MDMD out
 * of a ResponseMessageList. ToMDMD goes the other way and builds the command text, and
 * ThrowIfNotOk checks a parsed reply.
 */
using System;
using System.Globalization;
using Brivato.EKKR;

namespace Brivato.Internal
{
    internal class TLV
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public TLV(int tag, byte[] value = null)
        {
            Tag = tag;
            Value = value;
        }
        public int Tag { get; private set; }
        /// <summary>
        /// A record built without a value reports length 0 and writes an empty value field.
        /// </summary>
        public int Length { get { return Value == null ? 0 : Value.Length; } }
        public byte[] Value { get; private set; }

        public string ToMDMD()
        {
            // Tag and length take one byte each, and the checked casts throw OverflowException
            // above 255 instead of wrapping. Example: tag 0x21 with value {0x01, 0xAB} gives
            // MDMD210201AB.
            byte tag = checked((byte)Tag);
            byte len = checked((byte)(Value != null ? Value.Length : 0));
            string val = (Value != null ? BitConverter.ToString(Value).Replace("-", "") : "");

            return "MDMD{0:X2}{1:X2}{2}".FormatWith(tag, len, val);
        }

        public TLV(string mdmd)
        {
            // The MDMD prefix is optional, so the tag starts at position 4 when it is present and
            // at 0 when it is not.
            int begin = mdmd.StartsWith("MDMD") ? 4 : 0;
            if (mdmd.Length < begin + 2 + 2)
            {
                logger.Error("Получен слишком короткий ответ на команду MDMD: {0}", mdmd);
                throw new InvalidOperationException("Некорректный ответ на команду MDMD");
            }
            Tag = Int32.Parse(mdmd.Substring(begin, 2), NumberStyles.HexNumber);
            int length = Int32.Parse(mdmd.Substring(begin + 2, 2), NumberStyles.HexNumber);
            // In the CRC16 form the four trailing characters are accepted but never parsed.
            // Example: MDMD210201AB has length 4 + 2 + 2 + 2 * 2 = 12 and gives tag 0x21 and value
            // {0x01, 0xAB}.
            if (mdmd.Length != (begin + 2 + 2 + length * 2) && // Длина строки != длине в формате TLV
                mdmd.Length != (begin + 2 + 2 + length * 2 + 4))  // Длина строки != длине в формате Tag + Length + Value + CRC16
            {
                logger.Error("Получен ответ на команду MDMD некорректной длины: {0}", mdmd);
                throw new InvalidOperationException("Некорректный ответ на команду MDMD");
            }
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = Byte.Parse(mdmd.Substring(begin + 4 + (2 * i), 2), NumberStyles.HexNumber);
            Value = data;
        }

        public TLV(ResponseMessage mdmd)
            : this(mdmd.Text)
        { }
        public TLV(ResponseMessageList answer_to_mdmd)
            : this(extract_mdmd(answer_to_mdmd))
        { }

        // Выбросить эксепшн если в ответе нет сообщения начинающегося на MDMD
        private static ResponseMessage extract_mdmd(ResponseMessageList answer)
        {
            if (answer.ContainsMessageStartsWith("MDMD"))
                return answer.GetMessageStartsWith("MDMD");
            else
                throw new InvalidAnswerToMDMDException(answer);
        }

        /// <summary>
        /// Проверяется результат офрмления квитанции.
        /// Устройство в случае некорректных данных выдает ответ 0001MDMD-ER0001\r\n
        /// В нормальном же ответе значение равно 0x01
        /// </summary>
        internal void ThrowIfNotOk()
        {
            if (Value.Length == 0 || Value[0] != 0x01)
                throw new EkkrOperationErrorException("Ошибка выполнения команды MDMD");
        }
        internal void ThrowIfNotOk(int expected_tag)
        {
            // The tag is compared before the value, so a reply to a different command fails as an
            // invalid answer and not as an operation error.
            if (Tag != expected_tag)
                throw new InvalidAnswerToMDMDException();

            ThrowIfNotOk();
        }
    }
}
