/*
 * Wraps a SerialPort behind short status codes: 0 for success, -2001 when the port is not open or
 * fails to open, -2005 for a null buffer or negative count, and -2007 for other I/O errors. Open
 * must succeed before Receive, Transmit, SetDTR or SetRTS do anything.
 */
using System;
using System.IO.Ports;

namespace Brivato.Internal.KKM
{
	internal class Rs232
	{
		protected SerialPort handle;

		public Rs232(short comPort)
		{
			// Fixed at 115200 baud, 8 data bits, no parity and one stop bit, with one-second read
			// and write timeouts.
			handle = new SerialPort(string.Format("COM{0}", comPort), 115200, Parity.None, 8, StopBits.One);
            handle.ReadTimeout = 1000;
            handle.WriteTimeout = 1000;
		}

		public void Close()
		{
			handle.Close();
		}

		public void Dispose()
		{
			handle.Close();
			handle.Dispose();
		}

		public short Open()
		{
			// Calling Open on a port that is already open returns 0 without reopening it.
			if (!handle.IsOpen) 
			{
				try 
				{
					handle.Handshake = System.IO.Ports.Handshake.None;
					handle.Open();
				}
				catch {
					return -2001;
				}
			}
			return 0;
		}

		public short Receive(byte[] buffer, int count, ref int retcount)
		{
			if (!handle.IsOpen)
			{
				return -2001;
			}
			if (buffer == null || count < 0)
			{
				return -2005;
			}
			try
			{
				// Read returns once some bytes are available, so retcount may be less than count,
				// and a caller that needs count bytes must call again.
				retcount = handle.Read(buffer, 0, count);
			}
            catch (TimeoutException)
            {
                // A timeout is reported as success with retcount 0, so the caller sees an empty
                // read rather than an error.
                retcount = 0;
                return 0;
            }
			catch (Exception)
			{
				return -2007;
			}
            return 0;
		}

		public short Reset()
		{
			try
			{
				handle.DiscardOutBuffer();
				handle.DiscardInBuffer();
			}
			catch
			{
				// Reset reports failure with 1, not with one of the negative codes used elsewhere.
				return 1;
			}
			return 0;
		}

		public short SetDTR(bool bStatus)
		{
			if (!handle.IsOpen)
			{
				return -2001;
			}
			handle.DtrEnable = bStatus;
			return 0;
		}

		public short SetRTS(bool bStatus)
		{
			if (!handle.IsOpen)
			{
				return -2001;
			}
			handle.RtsEnable = bStatus;
			return 0;
		}

        public short Transmit(byte[] buffer, int count, ref int retcount)
		{
			if (!handle.IsOpen)
			{
				return -2001;
			}
			if (buffer == null || count < 0)
			{
				return -2005;
			}

			try 
            {
                handle.Write(buffer, 0, count);
                retcount = count;
            }
            catch (Exception) 
            {
                return -2007;
            }
            return 0;
		}
	}
}
