// EkkrDevice: a stand-in for the electronic cash register (EKKR) that the library drives over TCP.
// It is not the device and holds nothing of its firmware: a small program written from the library's own
// code (the register's protocol as that code sends it). It keeps the state that the library's commands
// change (counters, the open receipt, totals, cash, articles, journal, rates) and answers from it, so
// the library can be run and tested where there is no register. Start: EkkrDevice.exe PORT [M301|M304].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EkkrDevice
{
	/// <summary>
	/// The register's TCP side: listens on 127.0.0.1:Port, serves every client on a thread of its own,
	/// all of them sharing one Register. Frames: FD text length FE crc-lo crc-hi, text in CP866.
	/// </summary>
	public sealed class Device : IDisposable
	{
		const byte Begin = 0xFD, End = 0xFE;
		static readonly Encoding Cp866 = Encoding.GetEncoding(866);

		readonly Register reg;
		readonly int port;
		readonly List<TcpClient> clients = new List<TcpClient>();
		TcpListener listener;

		/// <summary>Where each command and its answer are written (null: nowhere).</summary>
		public TextWriter Log { get; set; }

		/// <param name="port">TCP port on 127.0.0.1; 0 picks a free one (read Port after Start).</param>
		/// <param name="model">"M304" (firmware T11_20121001) or "M301" (T10+20100831).</param>
		public Device(int port = 0, string model = "M304")
		{
			this.port = port;
			reg = new Register(model);
		}

		/// <summary>The port listened on; before Start, the one asked for.</summary>
		public int Port { get { var l = listener; return l != null ? ((IPEndPoint)l.LocalEndpoint).Port : port; } }

		/// <summary>The password UPAS expects, 10 characters (default 1111111111).</summary>
		public string Password { get { return reg.Password; } set { lock (reg) reg.Password = (value ?? "").PadRight(10).Substring(0, 10); } }

		public void Start()
		{
			if (listener != null)
				throw new InvalidOperationException("Already started");
			var l = new TcpListener(IPAddress.Loopback, port);
			l.Start();
			listener = l;
			new Thread(() => accept(l)) { IsBackground = true, Name = "EkkrDevice" }.Start();
		}

		public void Stop()
		{
			var l = listener;
			listener = null;
			if (l != null)
				l.Stop();
			lock (clients)
			{
				foreach (var c in clients)
					c.Close();
				clients.Clear();
			}
		}

		public void Dispose() { Stop(); }

		void accept(TcpListener l)
		{
			try
			{
				for (;;)
				{
					var c = l.AcceptTcpClient();
					lock (clients)
						clients.Add(c);
					new Thread(() => serve(c)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// the listener was stopped
			}
		}

		void serve(TcpClient c)
		{
			var login = new Login();
			var buf = new List<byte>();
			var chunk = new byte[4096];
			try
			{
				using (c)
				{
					var s = c.GetStream();
					for (int n; (n = s.Read(chunk, 0, chunk.Length)) > 0;)
					{
						for (int i = 0; i < n; i++)
							buf.Add(chunk[i]);
						string cmd;
						bool crc_ok;
						while ((cmd = next_frame(buf, out crc_ok)) != null)
							answer(s, login, cmd, crc_ok);
					}
				}
			}
			catch (Exception)
			{
				// the client went away or the device was stopped
			}
			lock (clients)
				clients.Remove(c);
		}

		/// <summary>
		/// Finds a frame the way the driver does: an FE whose preceding length byte points back to an
		/// FD. Returns null until the frame and its two CRC bytes are all in; bytes before it are dropped.
		/// </summary>
		static string next_frame(List<byte> b, out bool crc_ok)
		{
			crc_ok = false;
			for (int j = 2; j + 2 < b.Count; j++)
			{
				if (b[j] != End)
					continue;
				int n = b[j - 1] - 1, start = j - n - 2;
				if (n < 0 || start < 0 || b[start] != Begin)
					continue;
				var frame = b.GetRange(start, n + 3).ToArray();
				crc_ok = Crc(frame, frame.Length) == (b[j + 1] | b[j + 2] << 8);
				b.RemoveRange(0, j + 3);
				return Cp866.GetString(frame, 1, n);
			}
			return null;
		}

		void answer(Stream s, Login login, string cmd, bool crc_ok)
		{
			byte[] raw = null;
			var frames = crc_ok ? reg.Execute(login, cmd, out raw) : new List<string> { "WAIT", "SOFTBADCS", "READY" };
			var log = Log;
			if (log != null)
				log.WriteLine("{0} => {1}{2}", cmd, string.Join(" | ", frames), raw != null ? " (+" + raw.Length + " bytes)" : "");
			var o = new MemoryStream();
			foreach (var f in frames)
			{
				// raw data goes between WAIT and DONE, where the driver reads it as DONE's xdata
				if (f == "DONE" && raw != null)
					o.Write(raw, 0, raw.Length);
				var b = Frame(f);
				o.Write(b, 0, b.Length);
			}
			s.Write(o.GetBuffer(), 0, (int)o.Length);
		}

		/// <summary>One frame; as in the driver, text bytes FE and FF become spaces.</summary>
		internal static byte[] Frame(string text)
		{
			var d = Cp866.GetBytes(text.Replace('І', 'I').Replace('і', 'i'));
			var f = new byte[d.Length + 5];
			f[0] = Begin;
			for (int i = 0; i < d.Length; i++)
				f[i + 1] = d[i] >= End ? (byte)' ' : d[i];
			f[d.Length + 1] = (byte)(d.Length + 1);
			f[d.Length + 2] = End;
			int crc = Crc(f, d.Length + 3);
			f[d.Length + 3] = (byte)crc;
			f[d.Length + 4] = (byte)(crc >> 8);
			return f;
		}

		/// <summary>CRC-16/KERMIT: reflected polynomial 0x8408, start 0, no final XOR; "123456789" gives 0x2189.</summary>
		internal static int Crc(byte[] b, int count)
		{
			int v = 0;
			for (int i = 0; i < count; i++)
			{
				v ^= b[i];
				for (int k = 0; k < 8; k++)
					v = (v & 1) != 0 ? (v >> 1) ^ 0x8408 : v >> 1;
			}
			return v;
		}
	}

	static class Program
	{
		static int Main(string[] args)
		{
			int port;
			if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out port) || args.Length == 2 && args[1] != "M301" && args[1] != "M304")
			{
				Console.Error.WriteLine("usage: EkkrDevice PORT [M301|M304]   (a stand-in for the cash register)");
				return 2;
			}
			using (var d = new Device(port, args.Length > 1 ? args[1] : "M304") { Log = Console.Out })
			{
				d.Start();
				Console.WriteLine("EkkrDevice, a stand-in for the cash register: listening on 127.0.0.1:{0}; Enter stops it", d.Port);
				// with no console input (run in the background) it runs until killed
				if (Console.ReadLine() == null)
					Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
