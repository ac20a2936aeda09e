/*
 * Talks to the register over TCP using checksummed framing. Open connects, enables keep-alive and
 * sends CSIN1. Command writes one encoded request and reads the reply through the lazy recv
 * parser, skipping the replies that come before WAIT and returning once READY arrives. A one-shot
 * timer of one second, re-armed after reads and after READY, posts a peek receive on the socket,
 * and ConnectionLost is raised if that peek ends with zero bytes or an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using NLog;

namespace Brivato.EKKR
{
	internal class TcpTransport : Transport, IDisposable
	{
		static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly TcpClient client = new TcpClient(AddressFamily.InterNetwork);
		private readonly string host;
		private readonly int port;
		private Socket socket;
		private NetworkStream stm;
		private readonly byte[] wbuf = new byte[256];
		private byte[] rbuf = new byte[4000];
		private const bool crc = true;
		private const int maxrecvbufsize = 64 * 1024;
		private readonly Timer timer;
		private readonly byte[] peek_buf = new byte[1];

		public TcpTransport(string host, int port)
		{
			this.host = host;
			this.port = port;
			timer = new Timer(onTimer);
		}

		/// <summary>
		/// Does nothing while the instance lock is held; otherwise it posts a peek on the current
		/// socket. Any exception is ignored here.
		/// </summary>
		private void onTimer(object state)
		{
			logger.Trace("onTimer");
			if (!Monitor.TryEnter(this))
			{
				logger.Trace("onTimer: locked");
				return;
			}
			try
			{
				var s = socket;
				wait_for_tcp_disconnect(s);
			}
			catch
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public override void Open()
		{
			client.Connect(host, port);
			client.SetKeepAliveOptions(TimeSpan.FromSeconds(10));
			stm = client.GetStream();
			socket = client.Client;
			Command("CSIN1");
		}

		/// <summary>
		/// The timer is stopped before the request is sent. The receive timeout is 5 s until the
		/// first reply, and 300 s once any reply has been received. If the stream ends before
		/// READY, or if any failure other than a connection exception occurs, ConnectionLost is
		/// raised and a disconnected exception is thrown. Connection exceptions are rethrown
		/// unchanged.
		/// </summary>
		public override ResponseMessageList Command(string cmd)
		{
			if (stm == null)
				throw new EkkrConnectionException("Нет связи");

			timer.Change(Timeout.Infinite, Timeout.Infinite);
			try
			{
				int n = Message.GetBytes(cmd, crc, wbuf, 0);
				logger.Trace("send: {0}", BitConverter.ToString(wbuf, 0, n));
				stm.Write(wbuf, 0, n);

				var messages = new ResponseMessageList();
				client.ReceiveTimeout = 5000; //! таймаут ожидания первого ответа на команду
				// пропустить все ответы пока не дойдём до WAIT
				foreach (var msg in recv().SkipWhile(
					a => a != ResponseMessage.WAIT, 
					a => logger.Warn("Неожиданный ответ: {0}", a)))
				{
					messages.Add(msg);
					OnResponseReceived(cmd, msg);
					client.ReceiveTimeout = 300000;
					if (msg == ResponseMessage.READY)
					{
						timer.Change(1000, Timeout.Infinite);
						return messages;
					}
				}

				OnConnectionLost();
				throw new EkkrDisconnectedException();
			}
			catch (EkkrConnectionException)
			{
				throw;
			}
			catch (Exception ex)
			{
				if (ex is SocketException || (ex is IOException && ex.InnerException is SocketException))
				{
					var se = ex as SocketException ?? ex.InnerException as SocketException;
					logger.Debug("SocketErrorCode: {0}", se.SocketErrorCode);
					OnConnectionLost();
					throw new EkkrDisconnectedException();
				}
				OnConnectionLost();
				throw new EkkrDisconnectedException();
			}
		}

		/// <summary>
		/// Reads into rbuf until the peer closes the stream and yields each frame it finds. A frame
		/// ends at a stop byte whose preceding byte minus one is the text length n, and the start
		/// byte lies n + 2 bytes back. For "DONE", n = 4, so the start byte is 6 bytes before the
		/// stop byte. Bytes from the end of the previous frame (its stop byte plus two checksum
		/// bytes) up to a new start byte become that message's data.
		/// </summary>
		protected IEnumerable<ResponseMessage> recv()
		{
			int data_start = 0;
			for (int bufofs = 0;;)
			{
				// Growth goes from 4000 to 8000, 16000, 32000 and then 64000. Doubling 64000 gives
				// 128000, which exceeds 65536, so a full 64000-byte buffer raises the overflow
				// error.
				if (bufofs == rbuf.Length)
				{
					var newSize = rbuf.Length * 2;
					if (newSize <= maxrecvbufsize)
					{
						logger.Warn("Увеличение размера буфера с {0} до {1} байт", rbuf.Length, newSize);
						Array.Resize(ref rbuf, newSize);
					}
					else
					{
						throw new EkkrOperationErrorException("Ошибка получения ответа на команду: переполнение буфера");
					}
				}
				var read = stm.Read(rbuf, bufofs, rbuf.Length - bufofs);
				if (logger.IsTraceEnabled)
					logger.Trace("recv: {0}", printable(Message.GetString(rbuf, bufofs, read)));
				if (read == 0)
				{
					break;
				}
				// Each chunk received re-arms the one-second disconnect check.
				timer.Change(1000, Timeout.Infinite);
				var length = bufofs + read;
				// Scanning starts at the first newly read byte, and at index 2 at the earliest, so
				// each stop byte is examined once and pos - 1 is always in range.
				for (int pos = Math.Max(bufofs, 2); pos < length; pos++)
				{
					if (rbuf[pos] == Message.StopByte)
					{
						int n = rbuf[pos - 1] - 1;
						int start = pos - n - 2;
						if (start >= 0)
						{
							if (rbuf[start] == Message.StartByte)
							{
								//! это сообщение: xx fd <data> fe xx
								var text = Message.GetString(rbuf, start + 1, n);
								var data = data_start < start ? rbuf.SubArray(data_start, start - data_start) : null;
								data_start = pos + 1 + 2;
								yield return new ResponseMessage(text, data);
							}
						}
					}
				}
				bufofs = length;
			}
		}

		public override void Close()
		{
			client.Close();
		}

		/// <summary>
		/// Replaces each control character below a space with a visible symbol for trace output.
		/// When there is none, it returns the original string.
		/// </summary>
		static string printable(string s)
		{
			var c = s.ToCharArray();

			bool replaced = false;

			for (int i = 0; i < c.Length; i++)
			{
				char x = c[i];

				if (x < ' ')
				{
					c[i] = '☼';
					replaced = true;
				}
			}
			if (!replaced) return s;

			return new string(c);
		}

		public void Dispose()
		{
			client.Dispose(true);
			timer.Dispose();
		}

		/// <summary>
		/// Posts a one-byte receive with Peek, so any data stays queued for the next real read. The
		/// callback looks only at how the receive ended.
		/// </summary>
		private void wait_for_tcp_disconnect(Socket s)
		{
			try
			{
				s.BeginReceive(peek_buf, 0, 1, SocketFlags.Peek, iar => wait_for_tcp_disconnect(iar, s), null);
			}
			catch
			{}
		}

		/// <summary>
		/// Zero bytes received, or a socket error, counts as a lost connection. An
		/// ObjectDisposedException from a closed socket is ignored.
		/// </summary>
		private void wait_for_tcp_disconnect(IAsyncResult iar, Socket s)
		{
			try
			{
				SocketError socket_error;
				int received = s.EndReceive(iar, out socket_error);
				logger.Trace("Peek()={0},{1}", received, socket_error);
				if (received == 0 || socket_error != SocketError.Success)
				{
					OnConnectionLost();
				}
			}
			catch (ObjectDisposedException)
			{}
			catch
			{
				if (Debugger.IsAttached)
					Debugger.Break();
			}
		}
	}
}
