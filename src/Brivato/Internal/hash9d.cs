using System;
using System.IO;
using System.Security.Cryptography;
using Brivato.EKKR;
using Brivato.EKKR.Data;
using static Brivato.EKKR.Message;
using NLog;

namespace Brivato.Internal
{
	class hash9d // uses SHA-1 - it's enough for our needs
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		public readonly int Value;
		public readonly byte[] LongHash;

		/// <summary>
		/// The same name, flag, tax and iter always give the same Value; a different iter gives
		/// another code for the same name.
		/// </summary>
		public hash9d(string name, bool д, Tax? налог, int iter = default(int))
		{
			var ms = new MemoryStream(name.Length + 6); // iter:int32, дктвид:int8, налог:int8
			var bw = new BinaryWriter(ms);

			// building hashed binary blob
			bw.Write(iter);
			bw.Write(value: (byte)(д ? 1 : 0));
			// Tax number n sets bit n-1, so each tax gives a distinct byte; no tax writes zero.
			bw.Write(value: (byte)(налог != null ? 1 << (int)налог - 1 : 0));
			bw.Write(Encoding.GetBytes(name));

			var buf = ms.ToArray();
			var hash = SHA1.Create().ComputeHash(buf);
			var l = BitConverter.ToUInt64(hash, 0);
			// The first eight hash bytes are reduced modulo 999999999 and shifted by one, so Value
			// always falls in 1..999999999 and never zero.
			var i = (int)(1 + (l % 999999999)); // max int32 is 2147483647 (10 digits), the value is kept to 9 digits
			Value = i;
			LongHash = hash; // сохраняем полный хеш на случай коллизии
		}

		public override string ToString()
		{
			return Value.ToString("D");
		}

		public string ToString(string fmt)
		{
			return Value.ToString(fmt);
		}

		public static explicit operator int(hash9d h) { return h.Value; }
	}
}
