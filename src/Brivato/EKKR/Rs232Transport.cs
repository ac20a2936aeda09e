/*
 * Talks to the register over a serial line. Open sets up the port (115200 baud unless PortRate is
 * set, even parity, two stop bits), raises DTR and waits briefly for CTS, then repeats a wake-up
 * byte until the device sends its ready frame, and finally switches the link to checksummed
 * framing. Each command is encoded into wbuf and written to the port's base stream; read_response
 * reads the reply into rbuf, splits it into messages with try_extract_message and yields them
 * lazily. Messages up to and including WAIT are dropped, and reading stops at READY. When a read
 * times out, nop probes the line and the connection is reported lost if the probe also times out.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Brivato.EKKR
{
	internal class Rs232Transport : Transport, IDisposable
	{
		public string Port { get; private set; }
		public int? PortRate { get; set; }

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		/// <summary>
		/// wbuf receives each encoded request. rbuf collects reply bytes and is replaced by a
		/// doubled copy whenever read_response fills it.
		/// </summary>
		private readonly byte[] wbuf = new byte[256];
		private byte[] rbuf = new byte[4096];
		/// <summary>
		/// The exact frame that try_read_ready waits for after the wake-up bytes. A received frame
		/// must match it byte for byte, including its length.
		/// </summary>
		private static readonly byte[] ready = new byte[] { Message.StartByte, 0x52, 0x45, 0x41, 0x44, 0x59, 0x06, Message.StopByte };
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public Rs232Transport(string port)
		{
			Port = port;
		}
		/// <summary>
		/// Wraps a port that is already created. It applies the same timeouts and error logging as
		/// Open and enables checksum mode at once, with no DTR/CTS wait and no wake-up exchange.
		/// </summary>
		internal Rs232Transport(SerialPort serial_port)
		{
			serial_port.ReadTimeout = 5000;
			serial_port.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
			serial_port.ErrorReceived += (o, e) =>
				{
					logger.Error("{0} event: {1}", Port, e.EventType);
				};
			this.serial_port = serial_port;
			stm = serial_port.BaseStream;
			SetCRC(true);
		}


		/// <summary>
		/// Synchronized locks this instance for the whole call, which is the same lock that nop
		/// takes.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public override void Open()
		{
			string tty = QueryDosDevice(Port);
			logger.Debug("Подключение {0} ({1})", Port, tty);

			try
			{
				serial_port = new SerialPort(Port, PortRate ?? 115200, Parity.Even, 8, StopBits.Two)
				{
					ReadTimeout = 5000,
				};
				logger.Debug("Открытие порта {0}, {1}", serial_port.PortName, serial_port.BaudRate);
 				serial_port.Open();
				logger.Debug("Порт {0} открыт", Port);

				// DTR / CTS handshaking
				wait_for_cts_handshake(serial_port);
				stm = serial_port.BaseStream;

				// disable interrupt handler for data received
				serial_port.TurboMode(SerialPortMode.Disable_DataReceived_Event);
				serial_port.ErrorReceived += (o, e) =>
				{
					logger.Error("{0} event: {1}", Port, e.EventType);
				};

				// The wake-up exchange runs before SetCRC, because SetCRC sends commands that need
				// a device that already answers.
				UUU();

				SetCRC(true);
			}
			catch (UnauthorizedAccessException)
			{
				// Any failure disposes the port before the exception is rethrown, so a half-opened
				// port is not left holding the device.
				Dispose();
				throw;
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Raises DTR and polls CTS every 25 ms for about 50 ms at most, then waits another 100 ms
		/// whether or not CTS came up. A missing CTS is not treated as an error.
		/// </summary>
		private static void wait_for_cts_handshake(SerialPort c)
		{
			c.DtrEnable = true;

			var end = DateTime.UtcNow.AddMilliseconds(50);
			while (DateTime.UtcNow < end)
			{
				if (c.CtsHolding)
				{
					break;
				}
				Thread.Sleep(25);
			}
			Thread.Sleep(100);
		}

		/// <summary>
		/// Sends the wake-up byte twice, 30 ms apart. It then alternates a ready-frame read (50 ms
		/// for the first byte, 30 ms between later bytes) with another wake-up byte, until the
		/// ready frame arrives or about 2 s pass, and then throws a timeout exception. An
		/// IOException during a read is absorbed with a 20 ms pause so the loop keeps trying.
		/// </summary>
		private void UUU()
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();

			stm.WriteByte(0x55);
			Thread.Sleep(30);
			stm.WriteByte(0x55);

			DateTime end = DateTime.UtcNow.AddSeconds(2);
			while (true)
			{
				try
				{
					if (try_read_ready(serial_port, timeout0: 50, timeout1: 30))
					{
						logger.Debug("UU-handshake занял {0}ms", sw.ElapsedMilliseconds);
						return;
					}
				}
				catch (IOException)
				{
					Thread.Sleep(20);
				}
				if (DateTime.UtcNow >= end)
				{
					break;
				}
				stm.WriteByte(0x55);
			}

			throw new EkkrOperationTimeoutException("Связь с ЭККА не установлена");
		}

		public override ResponseMessageList Command(string cmd)
		{
			return command(cmd);
		}

		public override void Close()
		{
			if (serial_port != null)
			{
				serial_port.Close();
			}
		}

		/// <summary>
		/// Scans the incoming bytes for a frame that runs from a start byte to a stop byte. A new
		/// start byte discards any partial frame, and bytes outside a frame are ignored. Returns
		/// true on an exact match with the ready frame, and false when a read times out or the
		/// stream ends. The timeout is timeout0 until the first byte arrives and timeout1 after
		/// that, and the port keeps the changed ReadTimeout.
		/// </summary>
		public static bool try_read_ready(SerialPort serial_port, CancellationToken ct = default(CancellationToken), int timeout0 = 50, int timeout1 = 30)
		{
			bool ready = false;
			MemoryStream frame = null;
			serial_port.ReadTimeout = timeout0;
			var stm = serial_port.BaseStream;
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				int x;
				try
				{
					x = stm.ReadByte();
					if (serial_port.ReadTimeout != timeout1) serial_port.ReadTimeout = timeout1;
				}
				catch (TimeoutException)
				{
					ready = false;//! disconnected
					break;
				}

				if (x == -1)
				{
					break;
				}
				if (x == Message.StartByte)
				{
					frame = new MemoryStream(32);
					frame.WriteByte(Message.StartByte);
				}
				else if (x == Message.StopByte)
				{
					if (frame != null)
					{
						frame.WriteByte((byte)x);
						// A frame that differs from the ready frame in length or content is
						// dropped, and the scan goes on.
						if (frame.Position == Rs232Transport.ready.Length && frame.ToArray().Compare(Rs232Transport.ready))
						{
							ready = true;
							break;
						}
						frame = null;
					}
				}
				else
				{
					if (frame != null)
						frame.WriteByte((byte)x);
				}
			}
			return ready;
		}

		/// <summary>
		/// The switch command is encoded and its reply parsed without checksums. SYNC then goes
		/// through Command, which uses checksums.
		/// </summary>
		void SetCRC(bool value)
		{
			logger.Debug("SetCRC({0})", value);
			string cmd = value ? "CSIN1" : "CSIN0";
			command(cmd, false);
			Command("SYNC");
		}

		#region Response parsing

		/// <summary>
		/// Resets the read timeout to the shared response timeout, because try_read_ready and nop
		/// leave shorter values. Every message, skipped ones included, is logged and passed to
		/// ResponseReceived. On IOException the port buffers are discarded before the rethrow. On a
		/// plain TimeoutException, nop probes the line; if the probe times out as well,
		/// ConnectionLost is raised, and the first timeout is rethrown as an operation timeout.
		/// </summary>
		ResponseMessageList command(string cmd, bool crc = true)
		{
			if (serial_port.ReadTimeout != ekkr_response_timeout)
				serial_port.ReadTimeout = ekkr_response_timeout;

			logger.Debug("Запрос: {0}", cmd);
			var n = Message.GetBytes(cmd, crc, wbuf, 0);
			stm.Write(wbuf, 0, n);

			OnRequestSent(cmd);
			try
			{
				var messages = new ResponseMessageList();
				var skip = true;
				foreach (var msg in read_response(crc))
				{
					logger.Debug("Ответ: {0}", msg.Text);
					OnResponseReceived(cmd, msg);
					if (!skip) messages.Add(msg);
					else skip = msg != ResponseMessage.WAIT;
				}
				return messages;
			}
			catch (IOException)
			{
				// сбросить накопившиеся ошибки на линии, если таковые имеются
				ClearCommError();
				throw;
			}
			catch (EkkrOperationTimeoutException)
			{
				logger.Warn(
					"Внутренняя ошибка");
				if (System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
				throw;
			}
			catch (TimeoutException ex)
			{
				try
				{
					nop();
				}
				catch (TimeoutException)
				{
					OnConnectionLost();
				}
				throw new EkkrOperationTimeoutException(ex);
			}
		}

		/// <summary>
		/// Probes the line while holding the instance lock. It clears pending input, sends the
		/// empty packet, and reads checksummed replies with a 1 s timeout until READY or SOFTBLOCK,
		/// then clears the input again. Device exceptions are swallowed, but a TimeoutException
		/// reaches the caller, which is how command detects a lost connection.
		/// </summary>
		void nop()
		{
			try
			{
				lock (this)
				{
					serial_port.DiscardInBuffer();
					serial_port.Write(Message.EmptyPacket, 0, Message.EmptyPacket.Length);
					if(serial_port.ReadTimeout!=1000)serial_port.ReadTimeout = 1000;
					foreach (var msg in read_response(true))
					{
						OnResponseReceived("", msg);
						if (msg == ResponseMessage.READY || msg == ResponseMessage.SOFTBLOCK)
							break;
					}
					serial_port.DiscardInBuffer();
				}
			}
			catch (EkkrException) { }
		}

		SerialPort serial_port;
		Stream stm;

		void ClearCommError()
		{
			try
			{
				serial_port.DiscardInBuffer();
				serial_port.DiscardOutBuffer();
				if (serial_port.BytesToRead > 0)
				{}
			}
			catch { }
		}

		/// <summary>
		/// Чтение результатов выполнения команд с рег.кассы.
		/// </summary>
		IEnumerable<ResponseMessage> read_response(bool crc)
		{
			// ofs marks the first byte not yet taken by a message, and n marks the end of the
			// received data. Both index into rbuf, which keeps the whole reply, and Array.Resize
			// copies the old contents, so the offsets stay valid after growth. Bytes between the
			// previous message and a new frame become that message's data.
			int ofs = 0;
			for (var n = 0;;)
			{
				// The buffer doubles from 4096 up to 262144 bytes (131072 becomes 262144). A full
				// 262144-byte buffer raises the overflow error.
				if (n == rbuf.Length)
				{
					if (rbuf.Length < 256 * 1024)
						Array.Resize(ref rbuf, rbuf.Length * 2);
					else
						throw new EkkrOperationErrorException(
							"Ошибка получения ответа на команду: переполнение буфера");
				}
				var len = stm.Read(rbuf, n, rbuf.Length - n);
				n += len;

				ArraySegment<byte> m;
				while (try_extract_message(rbuf, ofs, n - ofs, crc, out m))
				{
					// The text is the frame without its start byte, its length byte, its stop byte
					// and, in checksum mode, its two checksum bytes. For example, a 9-byte
					// checksummed frame for "DONE" gives 9 - 5 = 4 text bytes.
					var text = Message.Encoding.GetString(m.Array, m.Offset + 1, m.Count - (crc ? 5 : 3));
					ResponseMessage msg;
					if (m.Offset > ofs)
					{
						var data = new byte[m.Offset - ofs];
						Buffer.BlockCopy(rbuf, ofs, data, 0, data.Length);
						// Stray start or stop bytes in the data before a frame are logged as a
						// possible line problem, except when that frame is DONE.
						if (text != "DONE")
							if (data.Any(a => a == Message.StartByte || a == Message.StopByte))
								logger.Warn("Получена недопустимая последовательность байт от ЭККА: {0}. Это может быть следствием проблем со связью", BitConverter.ToString(rbuf, ofs, m.Offset - ofs + m.Count));
						msg = new ResponseMessage(text, data);
					}
					else
					{
						msg = new ResponseMessage(text, null);
					}
					yield return msg;
					// READY ends the reply. Bytes received after it in the same read are not kept,
					// and the next call fills rbuf again from index 0.
					if (msg == ResponseMessage.READY)
						yield break;
					ofs = m.Offset + m.Count;
				}

				m = default(ArraySegment<byte>);
			}
		}

		/// <summary>
		/// Finds the first complete frame in buf[ofs, ofs+len). It looks for a stop byte whose
		/// preceding byte n gives the start position p - n - 1, so a frame is the start byte, n-1
		/// text bytes, the byte n, the stop byte and, with checksums, two more bytes. For example,
		/// "DONE" has n = 5, so the start byte lies 6 bytes before the stop byte. In checksum mode
		/// the scan stops two bytes early, so those bytes are already present. A non-zero checksum
		/// over the frame throws. Candidates that start before ofs or lack the start byte are
		/// skipped.
		/// </summary>
		bool try_extract_message(byte[] buf, int ofs, int len, bool crc, out ArraySegment<byte> m)
		{
			if (crc)
			{
				if (len < 6)
				{
					m = default(ArraySegment<byte>);
					return false;
				}
			}
			else if (len < 4)
			{
				m = default(ArraySegment<byte>);
				return false;
			}

			int top = ofs + len - (crc ? 2 : 0), p = ofs + 4;

			while (p < top)
			{
				if (buf[p] == Message.StopByte)
				{
					var n = buf[p - 1];
					if (n != 0)
					{
						var start = p - n - 1;
						if (start >= ofs && buf[start] == Message.StartByte)
						{
							if (crc && Message.ComputeCRC(buf, start, p - start + 3) != 0)
							{
								// коммуникационная ошибка
								throw new EkkrCrcException();
							}
							else
							{
								m = new ArraySegment<byte>(buf, start, p - start + (crc ? 3 : 1));
								return true;
							}
						}
					}
				}
				p++;
			}
			m = default(ArraySegment<byte>);
			return false;
		}

		#endregion

		/// <summary>
		/// Returns the device path the OS maps the port name to, or null if the lookup fails. Open
		/// uses it for logging.
		/// </summary>
		static string QueryDosDevice(string deviceName)
		{
			try
			{
				StringBuilder path = new StringBuilder(256);
				if (0 < QueryDosDevice(deviceName, path, path.Capacity))
					return path.ToString();
				throw new Win32Exception();
			}
			catch { return null; }
		}

		/// <summary>
		/// Exceptions from disposing the port are swallowed.
		/// </summary>
		public void Dispose()
		{
			if (serial_port != null)
			{
				try { serial_port.Dispose(); }
				catch { }
			}
		}
	}

	#region NO INLINE
	/// <summary>
	/// A SerialPort that writes a trace log entry for each Dispose call and then runs the base
	/// disposal.
	/// </summary>
	internal class SerialPortX : SerialPort
	{
		static Logger logger = LogManager.GetCurrentClassLogger();
		public SerialPortX(string Port, int Rate, Parity parity, int dataBits, StopBits stopBits)
			: base(Port, Rate, parity, dataBits, stopBits)
		{
		}
		protected override void Dispose(bool disposing)
		{
			logger.Trace("SerialPort.Dispose({0})", disposing);
			base.Dispose(disposing);
		}
	}
	#endregion
}
