/*
 * Implements a length-prefixed serial link protocol over Rs232. A frame is a two-byte big-endian
 * length, then an STX byte, then length minus one payload bytes, so the length counts STX plus
 * payload. Receive is a state machine that is called repeatedly: it returns 1 while a frame is
 * incomplete, 0 once x_pBuf holds the payload, and a negative code on error, after which GetPacket
 * copies the payload out. Transmit and TransmitDC4 send a frame, then wait up to five seconds for
 * a three-byte reply of length 1 carrying ACK or EOT. Open must succeed before any transfer, and
 * Close sends EOT before releasing the port.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;

namespace Brivato.Internal.KKM
{
    internal class PosLlp
    {
        /// <summary>
        /// Starts outside every receive sub-state, so the first Receive call begins a fresh frame.
        /// </summary>
        protected LLP x_iState = LLP.LLP_STATE_CONNECT;
        /// <summary>
        /// Holds the payload; Receive rejects frames whose payload would not fit in these 4096
        /// bytes.
        /// </summary>
        protected byte[] x_pBuf = new byte[4096];
        protected byte[] x_pLengthBuf = new byte[2];
        protected int x_iBufLen;
        /// <summary>
        /// Shared deadline start: Receive uses it for the payload stage, and Transmit and
        /// TransmitDC4 overwrite it for their reply wait, so calling them mid-receive restarts the
        /// receive timer.
        /// </summary>
        protected DateTime x_dtTimer1;
        protected int x_LengthofLength;
        /// <summary>
        /// The received length field, which counts STX plus payload, so the payload is one byte
        /// shorter.
        /// </summary>
        protected int x_PacketLength;
        protected Rs232 x_rs232;
        protected byte[] x_packet;

        public PosLlp(Int16 iPort) { x_rs232 = new Rs232(iPort); }
        /// <summary>
        /// The result of the EOT write is not checked before the port closes.
        /// </summary>
        public Int16 Close() { TransmitEOT(); x_rs232.Close(); return 0; }
        public void Dispose()
        {
            if (x_rs232 != null)
            {
                x_rs232.Close();
                x_rs232.Dispose();
            }
        }

        /// <summary>
        /// Use after Receive returned 0 and before the next Receive call. It copies x_PacketLength
        /// - 1 payload bytes into a new array, so a length of 10 gives 9 bytes.
        /// </summary>
        public byte[] GetPacket()
        {
            x_packet = new byte[x_PacketLength - 1];
            Array.Copy(x_pBuf, x_packet, x_PacketLength - 1);
            return x_packet;
        }

        /// <summary>
        /// After a completed receive this equals the payload size, x_PacketLength - 1.
        /// </summary>
        public int GetPacketLen() { return x_iBufLen; }

        /// <summary>
        /// Opens the port, then raises RTS and then DTR, returning the first nonzero code from
        /// these steps.
        /// </summary>
        public Int16 Open()
        {
            Int16 nReturn = 0;
            nReturn = x_rs232.Open();
            if (nReturn != 0) return nReturn;
            nReturn = x_rs232.SetRTS(true); if (nReturn != 0) return nReturn;
            nReturn = x_rs232.SetDTR(true); if (nReturn != 0) return nReturn;

            return 0;
        }

        /// <summary>
        /// The stage checks below run in sequence, so one call can move from length to STX to
        /// payload. Each stage reads at most one byte per call.
        /// </summary>
        public Int16 Receive()
        {
            byte[] pucRxBuf = new byte[1];
            int iLen = 0; Int16 nReturn = 0;
            LLP iTempState = x_iState;

            // Any state other than a receive sub-state, including the initial connect state and
            // LLP_STATE_RECEIVE itself, restarts framing below.
            switch (iTempState)
            {
                case LLP.LLP_STATE_RECEIVE_STX:
                case LLP.LLP_STATE_RECEIVE_LENGTH:
                case LLP.LLP_STATE_RECEIVE_PACKET:
                case LLP.LLP_STATE_RECEIVE_BCC:
                    break;
                default: x_iState = LLP.LLP_STATE_RECEIVE; break;
            }

            if (LLP.LLP_STATE_RECEIVE == x_iState)
            {
                x_iState = LLP.LLP_STATE_RECEIVE_LENGTH;
                x_iBufLen = 0;
                x_PacketLength = 0;
                x_LengthofLength = 0;
                x_pLengthBuf = new byte[2];
            }

            if (LLP.LLP_STATE_RECEIVE_LENGTH == x_iState)
            {
                nReturn = x_rs232.Receive(pucRxBuf, 1, ref iLen);
                if (nReturn != 0) { x_iState = LLP.LLP_STATE_RECEIVE; return nReturn; }

                if (iLen == 1)
                {
                    // The high byte of the length arrives first.
                    x_pLengthBuf[x_LengthofLength++] = pucRxBuf[0];
                    if (x_LengthofLength == 2)
                    {
                        // The Int16 cast turns values with the top bit set negative, so they fail
                        // the check below. For example, bytes 0x00 0x0A give 10, so STX and then 9
                        // payload bytes are expected.
                        x_PacketLength = (Int16)((x_pLengthBuf[0] << 8) | x_pLengthBuf[1]);
                        // A length below 2 leaves no payload. A length above 4097 would overflow
                        // x_pBuf.
                        if (x_PacketLength < 2 || x_PacketLength - 1 > x_pBuf.Length)
                        {
                            x_PacketLength = 0;
                            x_iState = LLP.LLP_STATE_RECEIVE;
                            return -3016;
                        }
                        x_iState = LLP.LLP_STATE_RECEIVE_STX;
                        x_dtTimer1 = DateTime.Now;
                        x_iBufLen = 0;
                    }
                }
            }

            // No deadline applies while waiting for the length bytes or STX; only the payload
            // stage checks the timer.
            if (LLP.LLP_STATE_RECEIVE_STX == x_iState)
            {
                nReturn = x_rs232.Receive(pucRxBuf, 1, ref iLen);
                if (nReturn != 0) { x_iState = LLP.LLP_STATE_RECEIVE; return nReturn; }

                if (iLen == 1)
                {
                    if (pucRxBuf[0] == PosConst.STX)
                    {
                        x_iState = LLP.LLP_STATE_RECEIVE_PACKET;
                        x_dtTimer1 = DateTime.Now;
                        x_iBufLen = 0;
                    }
                    else if (pucRxBuf[0] == PosConst.EOT)
                    {
                        // An EOT in place of STX means the peer has ended the exchange.
                        x_iState = LLP.LLP_STATE_RECEIVE;
                        return (Int16)POSCTRL_ERROR.ERROR_EOT;
                    }
                    else
                    {
                        x_iState = LLP.LLP_STATE_RECEIVE;
                        return -3016;
                    }
                }
            }

            if (LLP.LLP_STATE_RECEIVE_PACKET == x_iState)
            {
                // Five seconds are allowed from the moment STX arrived, not per byte. On timeout
                // the partial packet is dropped and the next call starts a new frame.
                TimeSpan t = DateTime.Now.Subtract(x_dtTimer1);
                if (t.TotalMilliseconds > 5000)
                {
                    x_iState = LLP.LLP_STATE_RECEIVE;
                    return -3011;
                }

                nReturn = x_rs232.Receive(pucRxBuf, 1, ref iLen);
                if (nReturn != 0) { x_iState = LLP.LLP_STATE_RECEIVE; return nReturn; }

                if (iLen == 1)
                {
                    x_pBuf[x_iBufLen++] = pucRxBuf[0];
                    // The frame is complete once the payload count reaches length minus one. The
                    // state returns to RECEIVE, so the next call clears x_PacketLength, and
                    // GetPacket must come before it.
                    if (x_iBufLen == x_PacketLength - 1)
                    {
                        x_iState = LLP.LLP_STATE_RECEIVE;
                        return 0;
                    }
                }
            }
            

            // A return of 1 means no error yet but the frame is unfinished, so the caller should
            // call again.
            return 1;
        }

        /// <summary>
        /// Drops any partial frame and its buffer, then resets the port and returns the port's
        /// code.
        /// </summary>
        public Int16 Reset() { x_PacketLength = 0; x_iState = LLP.LLP_STATE_RECEIVE; x_pBuf = new byte[4096]; return x_rs232.Reset(); }

        public Int16 Transmit(byte[] pPacket, Int32 iLen)
        {
            byte[] pCmd = new byte[3];
            int iTxLen = 0;
            int RxLen = 0;
            Int16 nReturn = 0;
            // iLen counts STX plus payload, matching Receive. Reversing BitConverter's bytes puts
            // the high byte first on little-endian hosts. For example, iLen 5 sends 0x00 0x05,
            // then STX, then 4 packet bytes.
            byte[] lenBuffer = BitConverter.GetBytes((Int16)iLen);
            Array.Reverse(lenBuffer, 0, lenBuffer.Length);

            nReturn = x_rs232.Transmit(lenBuffer, lenBuffer.Length, ref iTxLen);
            if (nReturn != 0) return nReturn;

            pCmd[0] = PosConst.STX;
            nReturn = x_rs232.Transmit(pCmd, 1, ref iTxLen);
            if (nReturn != 0) return nReturn;

            nReturn = x_rs232.Transmit(pPacket, iLen - 1, ref iTxLen);
            if (nReturn != 0) return nReturn;

            x_dtTimer1 = DateTime.Now;
            byte[] Rxbuffer = new byte[3];
            int buflen = 0;
            // Collects the peer's three-byte reply. The five-second deadline covers the whole
            // reply, not each byte.
            while (true)
            {
                TimeSpan t = DateTime.Now.Subtract(x_dtTimer1);
                if (t.TotalMilliseconds > 5000)
                    return -3013;

                nReturn = x_rs232.Receive(pCmd, 1, ref RxLen);
                if (nReturn != 0)
                {
                    // A port error here also abandons any partially received frame.
                    x_iState = LLP.LLP_STATE_RECEIVE;
                    return nReturn;
                }
                if (RxLen == 1) Rxbuffer[buflen++] = pCmd[0];

                if (buflen == 3)
                {
                    // The first two reply bytes are its length field, which must equal 1.
                    Int16 response = (Int16)((Rxbuffer[0] << 8) | Rxbuffer[1]);
                    if (response != 1)
                    {
                        return -3016;
                    }
                    if (Rxbuffer[2] == PosConst.ACK) return 0; // ACK
                    if (Rxbuffer[2] == PosConst.EOT) break; // EOT
                    return -3016;
                }
            }

            // Reached only through the EOT break above.
            return (Int16)POSCTRL_ERROR.ERROR_EOT;
        }

        public Int16 TransmitACK()
        {
            // A bare frame with length 0x0001 followed by ACK and no STX, sent without waiting for
            // a reply.
            byte[] pPacket = new byte[] { 0, 0x01, PosConst.ACK };
            int iTxLen = 0;
            x_rs232.Transmit(pPacket, 3, ref iTxLen);
            return 0;
        }

        public Int16 TransmitDC4()
        {
            // The reply handling matches Transmit: 0 on ACK, ERROR_EOT on EOT, -3016 on a
            // malformed reply, and -3013 after five seconds.
            byte[] pPacket = new byte[] { 0, 0x01, PosConst.DC4 };
            int iTxLen = 0;
            x_rs232.Transmit(pPacket, 3, ref iTxLen);

            // Receive Response
            x_dtTimer1 = DateTime.Now;
            byte[] pCmd = new byte[3];
            int buflen = 0;
            Int16 nReturn = 0;
            int iRxLen = 0;

            while (true)
            {
                TimeSpan t = DateTime.Now.Subtract(x_dtTimer1);
                if (t.TotalMilliseconds > 5000)
                    return -3013;

                // pPacket is reused as the one-byte receive buffer once the DC4 frame has been
                // written.
                nReturn = x_rs232.Receive(pPacket, 1, ref iRxLen);
                if (nReturn != 0)
                {
                    x_iState = LLP.LLP_STATE_RECEIVE;
                    return nReturn;
                }
                if (iRxLen == 1) pCmd[buflen++] = pPacket[0];

                if (buflen == 3)
                {
                    Int16 response = (Int16)((pCmd[0] << 8) | pCmd[1]);
                    if (response != 1)
                    {
                        return -3016;
                    }
                    if (pCmd[2] == PosConst.ACK) return 0; // ACK

                    if (pCmd[2] == PosConst.EOT) break; // EOT
                    return -3016;
                }
            }

            return (Int16)POSCTRL_ERROR.ERROR_EOT;
        }

        public Int16 TransmitEOT()
        {
            // Like TransmitACK, it writes one bare frame, does not wait for a reply and returns 0.
            byte[] pPacket = new byte[] { 0, 0x01, PosConst.EOT };
            int iTxLen = 0; x_rs232.Transmit(pPacket, 3, ref iTxLen);
            return 0;
        }
    }
}
