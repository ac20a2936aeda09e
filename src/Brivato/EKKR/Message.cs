/*
 * Builds protocol frames and the response objects that replies are compared against. A frame is a
 * start byte, the command text encoded with code page 866 and bytes 0xFE and above replaced, a
 * length byte, a stop byte and an optional CRC-16 over all of those. ResponseMessage compares by
 * text alone, against other responses or plain strings, and asks WellKnownResponses whether a text
 * is an error.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brivato.EKKR
{
    /// <summary>
    /// Сообщение протокола ЭККР
    /// </summary>
    public abstract class Message
    {
        /// <summary>Байтовый код начала пакета</summary>
        internal const byte StartByte = 0xFD;
        /// <summary>Байтовый код конца пакета</summary>
        internal const byte StopByte = 0xFE;
        /// <summary>0xFF - запрещен</summary>
        internal const byte InvalidByte = 0xFF;

        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static readonly byte[] EmptyPacket = new[] { StartByte, StartByte, StopByte, StopByte, StopByte, StopByte };
        public static readonly System.Text.Encoding Encoding = new Brivato_CP866Encoding();

        public static string GetString(byte[] raw) { return Encoding.GetString(raw); }
        public static string GetString(byte[] raw, int ofs, int len) { return Encoding.GetString(raw, ofs, len); }

        /// <summary>
        /// Byte-wise CRC-16 with the CCITT polynomial processed low bit first, starting from zero.
        /// An empty range gives 0, and the single byte 0x01 gives 0x1189.
        /// </summary>
        internal static ushort ComputeCRC(byte[] data, int ofs, int len)
        {
            var value = (ushort)0;
            for (int i = ofs; i < ofs + len; i++)
            {
                value ^= data[i];
                ushort x = (ushort)((value ^ (value << 4)) & 0xFF);
                value = (ushort)((value >> 8) ^ (x << 8) ^ (x << 3) ^ (x >> 4));
            }
            return value;
        }

        #region GetBytes
        /// <summary>Получить команду в виде байтового массива</summary>
        /// <returns>Массив</returns>
        public static int GetBytes(string cmd, bool crc, byte[] buf, int ofs = 0)
        {
            // Lengths 4 to 252 keep the length byte, written as the encoded length plus one,
            // between 5 and 253.
            if (cmd.Length < 4 || cmd.Length > 252)
                throw new EkkrConnectionException("Недопустимая команда ЭККА");

            // The frame is a start byte, one byte per character, a length byte, a stop byte and
            // two CRC bytes, so "ABCD" with CRC needs 9 bytes. This count assumes the encoding
            // yields one byte per character.
            int dataLen = 1 + cmd.Length + 1 + 1 + (crc ? 2 : 0);

            if (buf.Length < ofs + dataLen)
                throw new IndexOutOfRangeException();

            int start = ofs;
            buf[ofs++] = StartByte;
            int countRead = Encoding.GetBytes(cmd, 0, cmd.Length, buf, ofs);

            for (int i = 0; i < countRead; i++)
            {
                // Payload bytes 0xFE and 0xFF would be read as framing or forbidden bytes, so they
                // are replaced with spaces.
                if (buf[ofs + i] >= StopByte)
                    buf[ofs + i] = 0x20;
            }

            ofs += countRead;
            buf[ofs++] = (byte)(countRead + 1);
            buf[ofs++] = StopByte;
            // The CRC covers the frame from its start byte through the stop byte and is stored
            // little-endian on little-endian hosts.
            if (crc)
                BitConverter.GetBytes(ComputeCRC(buf, start, ofs - start)).CopyTo(buf, ofs);
            return dataLen;
        }

        public static byte[] GetBytes(string cmd, bool crc)
        {
            // Allocates exactly the frame size, so the returned array has no spare bytes.
            byte[] buf = new byte[1 + cmd.Length + 1 + 1 + (crc ? 2 : 0)];
            Message.GetBytes(cmd, crc, buf);
            return buf;
        }
        #endregion

        protected Message() { }
    }

    public class ResponseMessage : Message
    {
        public static readonly ResponseMessage READY = new ResponseMessage("READY");
        public static readonly ResponseMessage SOFTBLOCK = new ResponseMessage("SOFTBLOCK");
        public static readonly ResponseMessage WAIT = new ResponseMessage("WAIT");
        public static readonly ResponseMessage DONE = new ResponseMessage("DONE");

        public string Text { get; private set; }
        public byte[] xdata { get; private set; }

        public ResponseMessage(string text, byte[] xdata = null)
        {
            Text = text;
            this.xdata = xdata;
        }
        public override string ToString()
        {
            if (IsError)
                return string.Format("{0} ({1})",
                    Text, WellKnownResponses.GetDescription(Text));
            return Text;
        }

        public bool IsError { get { return WellKnownResponses.IsError(Text); } }
        /// <summary>
        /// A response equals another response with the same text, or a string with that text, so
        /// READY.Equals("READY") is true.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ResponseMessage)
                return Text == ((ResponseMessage)obj).Text;
            return obj is string && Text == (string)obj;
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode();
        }

        /// <summary>
        /// For an error, both flags give "text (description)". One flag gives just that part, since
        /// concatenating null adds nothing, and neither flag gives an empty string.
        /// </summary>
        internal string ToString(bool showErrorResponse, bool ShowErrorDescription)
        {
            if (IsError)
            {
                string response = showErrorResponse ? Text : null;
                string descr = ShowErrorDescription ? WellKnownResponses.GetDescription(Text) : null;
                if (showErrorResponse && ShowErrorDescription)
                    return string.Format("{0} ({1})", response, descr);
                return response + descr;
            }
            return Text;
        }

        public static bool operator ==(ResponseMessage A, ResponseMessage B)
        {
            // object.Equals treats two nulls or one instance as equal, returns false if only one
            // side is null, and otherwise compares text through Equals.
            if (object.Equals(A, B))
                return true;

            if (object.Equals(A, null) || object.Equals(B, null))
                return false;

            return A.Text == B.Text;
        }
        public static bool operator !=(ResponseMessage A, ResponseMessage B)
        {
            return !(A == B);
        }
    }
}
