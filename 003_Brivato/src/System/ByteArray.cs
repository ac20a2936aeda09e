namespace System
{
	using Linq;
	using IO;
	using Collections.Generic;
	using Text;
	using Reflection;
	using Runtime.InteropServices;
	using Diagnostics;

	[DebuggerStepThrough]
	static class ByteArray
	{
		/// <summary>
		/// memcmp is native and gets no bounds check, so Compare must prove equal lengths before
		/// calling it.
		/// </summary>
		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);

		public static string ToString(this byte[] A, string separator)
		{
			var s = BitConverter.ToString(A);
			// BitConverter gives "" for an empty array, and hex pairs otherwise are joined by "-".
			if(s != "-")
				return s.Replace("-", separator);
			else
				return s;
		}

		public static byte[] Concat(IEnumerable<byte[]> parts)
		{
			return Concat(parts.ToArray());
		}

		public static byte[] Concat(params byte[][] args)
		{
			int total_length = 0;
			foreach(var A in args)
				total_length += A.Length;

			var R = new byte[total_length];
			int n = 0;
			foreach(var A in args)
			{
				A.CopyTo(R, n);
				n += A.Length;
			}

			return R;
		}

		/// <summary>
		/// The last chunk holds the remainder: 10 bytes with sz 4 give 4, 4, 2. A zero sz throws
		/// DivideByZeroException.
		/// </summary>
		public static byte[][] Split(byte[] data, int sz)
		{
			int cnt = data.Length / sz;
			if(cnt * sz < data.Length)
				cnt++;

			var R = new byte[cnt][];

			var MS = new MemoryStream(data);

			var HH = new byte[sz];
			for(int i = 0; i < cnt; i++)
			{
				// MemoryStream.Read fills up to sz bytes, so n is shorter only on the final chunk.
				var n = MS.Read(HH, 0, sz);
				R[i] = new byte[n];
				Array.Copy(HH, R[i], n);
			}

			return R;
		}

		/// <summary>
		/// The result has a's length. b must be at least as long, or indexing throws.
		/// </summary>
		public static byte[] xor(byte[] a, byte[] b)
		{
			var R = new byte[a.Length];
			for(int i = 0; i < a.Length; i++)
				R[i] = (byte)(a[i] ^ b[i]);
			return R;
		}

		public static sbyte[] ToSbyteArray(byte[] a)
		{
			var R = new sbyte[a.Length];
			for(int i = 0; i < a.Length; i++)
				R[i] = (sbyte)a[i];
			return R;
		}

		public static byte[] FromSbyteArray(sbyte[] s)
		{
			var R = new byte[s.Length];
			for(int i = 0; i < s.Length; i++)
				R[i] = (byte)s[i];
			return R;
		}

		public static string ToString(byte[] data)
		{
			return BitConverter.ToString(data).Replace("-", "");
		}

		/// <summary>
		/// Extension calls only take this path when a byte[] is passed as an object-typed argument.
		/// a.Equals(b) with b typed byte[] binds this overload only if no instance method fits
		/// better, and object.Equals(object) does fit. Calling ByteArray.Equals directly always
		/// uses it.
		/// </summary>
		public static bool Equals(this byte[] a, byte[] b)
		{
			return Compare(a, b);
		}

		public static bool Compare(byte[] a, byte[] b)
		{
			// Same reference, including both null, counts as equal.
			if(a == b)
				return true;
			if(a == null || b == null)
				return false;
			if(a.Length != b.Length)
				return false;
			var rv = memcmp(a, b, (UIntPtr)a.Length);
			return rv == 0;
		}

		[Obsolete("bad performance, do not use it")]
		public static bool Compare(byte[] a, int aoffs, byte[] b, int boffs, int len)
		{
			if(a == b && aoffs == boffs)
				return true;
			if(a == null || b == null)
				return false;

			for(int i = 0; i < len; i++)
				if(a[aoffs + i] != b[boffs + i])
					return false;

			return true;
		}

		public static byte[] New(params byte[] data) { return data; }

		public static byte[] GetBytes(this byte[] A, int offset, int length)
		{
			var R = new byte[length];
			Buffer.BlockCopy(A, offset, R, 0, length);
			return R;
		}

		public static string ToString(params byte[][] parts)
		{
			// Each byte takes at most 3 chars ("AB-"), which sizes the builder.
			var sb = new StringBuilder(parts.Sum(i => i.Length) * 3);
			for(int i = 0; i < parts.Length; i++)
			{
				sb.Append(BitConverter.ToString(parts[i]));
				if(i != parts.Length - 1)
					sb.Append('-');
			}

			return sb.ToString();
		}

		public static byte[] SubArray(this byte[] array, int offset, int length)
		{
			byte[] result = new byte[length];
			Buffer.BlockCopy(array, offset, result, 0, length);
			return result;
		}
	}
}
