using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brivato.Internal.Helpers.Translate {
	/// <summary>
	/// Позволяет реализовать многоварантный Switch-Case c использованием LINQ или Lambda для проверки условий
	/// </summary>
	/// <typeparam name="T">Тип анализируемого выражения</typeparam>
	internal class Translator<T> {

		/// <summary>
		/// Maps orig_value to the element at the same position in another array. Array.IndexOf uses
		/// default equality, and if map holds duplicates, the first match wins.
		/// </summary>
		public T orig_value;
		public T[] map;

		public Translator(T value, params T[] map) {
			this.orig_value = value;
			this.map = map;
		}

		/// <summary>
		/// Если совпадает, то значение - returnvalue, иначе - исходное значение
		/// </summary>
		public T To(params T[] new_values) {
			// The lengths must match even when orig_value is absent from map.
			if (new_values.Length != map.Length)
				throw new ArgumentException();
			var index = Array.IndexOf(map, orig_value);
			if (index == -1)
				return orig_value;
			return new_values[index];
		}

		/// <summary>
		/// If we can't find an element matching the given starting Enum, return the default value for the specified target type
		/// </summary>
		public Q To<Q>(Q default_value, params Q[] new_values) {
			return ToType<Q>(default_value, new_values);
		}

		/// <summary>
		/// Unlike To(params T[]), a value missing from map gives default_value rather than
		/// orig_value, because the result type may differ from T.
		/// </summary>
		public Q ToType<Q>(Q default_value, params Q[] new_values) {
			if (new_values.Length != map.Length)
				throw new ArgumentException();

			var index = Array.IndexOf(map, orig_value);
			if (index == -1)
				return default_value;

			return new_values[index];
		}
	}

	internal static class Translator {
		/// <summary>
		/// Загружает значение и карту соответствия 1-х элементов элементам из new_values.
		/// </summary>
		public static Translator<T> TranslateFrom<T>(this T value, params T[] map) {
			// For example, 2.TranslateFrom(1, 2).To("a", "b") gives "b".
			return new Translator<T>(value, map);
		}

	}
}

namespace System {
	[System.Diagnostics.DebuggerStepThrough, System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.Diagnostics.DebuggerNonUserCode]
	internal static class extension_methods {

		/// <summary>
		/// One run of consecutive integers: start is the first value and cnt is how many follow it.
		/// </summary>
		private struct seq {
			public int start;
			public int cnt;
			public bool eof;
			public override string ToString() {
				// For start 3 and cnt 2 this prints "3-5"; a single value prints just "3".
				if (cnt > 0) return string.Format("{0}-{1}", start, start + cnt);
				return start.ToString();
			}

		}
		/// <summary>
		/// Keyed by the member and the attribute type, and null results are stored too,
		/// so a member without the attribute is looked up only once.
		/// </summary>
		static readonly Dictionary<Tuple<System.Reflection.MemberInfo, Type>, object> cache = new Dictionary<Tuple<System.Reflection.MemberInfo, Type>, object>();

		public static T GetAttribute<T>(this System.Reflection.MemberInfo I, bool use_cache) where T : Attribute {
			if (!use_cache) return getAttributeWithReflection<T>(I);
			// The lock lets callers on several threads share the cache.
			lock (cache) {
				object o;
				var key = Tuple.Create(I, typeof(T));
				if (cache.TryGetValue(key, out o)) return (T)o;
				var result = getAttributeWithReflection<T>(I);
				cache.Add(key, result);
				return result;
			}
		}
		public static T GetAttribute<T>(this System.Reflection.MemberInfo I) where T : Attribute {
			return getAttributeWithReflection<T>(I);
		}
		private static T getAttributeWithReflection<T>(this System.Reflection.MemberInfo I) where T : Attribute {
			return (T)getAttributeWithReflection(I, typeof(T));
		}
		private static Attribute getAttributeWithReflection(this System.Reflection.MemberInfo I, Type attributeType) {
			return Attribute.GetCustomAttribute(I, attributeType);
		}

		public static bool IsDefined<T>(this System.Reflection.MemberInfo I) where T : Attribute {
			return Attribute.IsDefined(I, typeof(T));
		}

		public static T[] GetAttributes<T>(this System.Reflection.MemberInfo I) where T : Attribute {
			return Array.ConvertAll(Attribute.GetCustomAttributes(I, typeof(T)), a => (T)a);
		}
		public static T[] GetAttributes<T>(this System.Reflection.MemberInfo I, bool inherit) where T : Attribute {
			return Array.ConvertAll(Attribute.GetCustomAttributes(I, typeof(T), inherit), a => (T)a);
		}


		public static T1 GetAttribute<T1, T2>() where T1 : Attribute {
			return GetAttribute<T1>(typeof(T2));
		}

		public static bool Between(this int K, int k1, int k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this uint K, uint k1, uint k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this byte K, int k1, int k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this ushort K, ushort k1, ushort k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this short K, short k1, short k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this long K, long k1, long k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this ulong K, ulong k1, ulong k2) {
			return K >= k1 && K <= k2;
		}
		public static bool Between(this char K, char k1, char k2) {
			return K >= k1 && K <= k2;
		}

		public static bool Between<T>(this T K, T k1, T k2) where T : IComparable {
			// Bounds are inclusive; when k1 is greater than k2 the result is always false. With &
			// both comparisons always run.
			if (k1.CompareTo(K) <= 0 & k2.CompareTo(K) >= 0) return true;
			return false;
		}
		public static bool Between(this int? K, int k1, int k2) {
			// A null K compares false with both bounds, so it is never between.
			if (K >= k1 && K <= k2) return true;
			return false;
		}


		/// <summary>
		/// With ignore_exceptions set, any exception from Dispose is discarded.
		/// </summary>
		public static void Dispose(this IDisposable D, bool ignore_exceptions) {
			if (ignore_exceptions)
				try { D.Dispose(); }
				catch { }
			else
				D.Dispose();
		}

		public static string Join<T>(this IEnumerable<T> seq, string separator) {
			// Null elements become null strings, which string.Join writes as empty text.
			return string.Join(separator, seq.Select(a => a == null ? null : a.ToString()).ToArray());
		}

		public static string Join(this IEnumerable<string> ss, string separator) {
			return string.Join(separator, ss.ToArray());
		}
		public static string Join(this string[] ss, string separator) {
			return string.Join(separator, ss);
		}

		public static bool IsNullOrEmpty(this string s) {
			return string.IsNullOrEmpty(s);
		}

		public static bool IsNullOrEmptyOrSpaces(this string s) {
			return string.IsNullOrEmpty(s) || s.Trim() == "";
		}

		public static bool In<T>(this T x, HashSet<T> items) {
			return items.Contains(x);
		}
		/// <summary>
		/// An empty items list always gives false.
		/// </summary>
		public static bool In<T>(this T x, params T[] items) {
			return items.Contains(x);
		}

		public static System.Reflection.PropertyInfo GetPropertyInfo<T1, T2>(this System.Linq.Expressions.Expression<Func<T1, T2>> propertyExpression) {
			return getPropertyInfo(propertyExpression.Body);
		}
		private static System.Reflection.PropertyInfo getPropertyInfo(System.Linq.Expressions.Expression expr) {
			// Handles x => x.Prop; a member that is not a property, such as a field, throws.
			if (expr is System.Linq.Expressions.MemberExpression) {
				var M = ((System.Linq.Expressions.MemberExpression)expr).Member;
				if (M is System.Reflection.PropertyInfo)
					return (System.Reflection.PropertyInfo)M;
				throw new NotImplementedException();
			} else if (expr is System.Linq.Expressions.UnaryExpression) {
				// Unwraps conversions, such as the boxing added when a value-type property is
				// returned as object.
				return getPropertyInfo(((System.Linq.Expressions.UnaryExpression)expr).Operand);
			} else {
				throw new NotSupportedException("Ошибка преобразования ExpressionTree в PropertyInfo: " + expr);
			}
		}

		public static HashSet<T> ToHashSet<T>(this IEnumerable<T> L) {
			return new HashSet<T>(L);
		}

		public static T GetValue<T>(this System.Reflection.FieldInfo fi, object obj) {
			return (T)fi.GetValue(obj);
		}
		public static T GetValue<T>(this System.Reflection.PropertyInfo pi, object obj, object[] index) {
			return (T)pi.GetValue(obj, index);
		}
		public static string ToString(this Exception E, Options o) {
			switch (o) {
				case Options.None:
					return E.ToString();
				case Options.Compact:
					// Gives "TypeName: message" without the stack trace; any other option falls
					// back to the full text.
					return "{0}: {1}".FormatWith(E.GetType().Name, E.Message);
			}
			return E.ToString();
		}

		public static string ToString(this IEnumerable<int> src, Options o) {
			// A null sequence gives an empty string rather than throwing.
			if (src == null)
				return "";

			switch (o) {
				case Options.None:
					return string.Join(",", src.Select(i => i.ToString()).ToArray());
				case Options.Compact:
					return _toStringCompact(src);
				default:
					break;
			}
			return string.Join(",", src.Select(i => i.ToString()).ToArray());
		}
		static string _toStringCompact(IEnumerable<int> src) {
			string[] A = tostr(src).ToArray();
			return string.Join(",", A);
		}

		static IEnumerable<string> tostr(IEnumerable<int> list) {
			var E = list.GetEnumerator();
			// An empty sequence yields nothing, so the compact text is "".
			if (E.MoveNext()) {
				seq s;
				while (true) {
					s = next_sequence(E);

					yield return s.ToString();
					if (s.eof) break;
				}
			}
		}
		/// <summary>
		/// Reads from the current position of E, whose first element must already be fetched; the
		/// element that breaks the run stays current for the next call. For 1,2,3,7,8 the first
		/// call returns start 1, cnt 2, and 7 becomes current.
		/// </summary>
		static seq next_sequence(IEnumerator<int> E) {
			seq s = new seq { start = E.Current };

			while (E.MoveNext()) {
				try {
					// checked makes the run end at int.MaxValue instead of wrapping to
					// int.MinValue, so MaxValue followed by MinValue stays two separate entries.
					var next = checked(s.start + s.cnt + 1);
					// Only strictly ascending steps of one are merged; duplicates such as 5,5 and
					// descending pairs each start a new entry.
					if (E.Current != next) return s;
					s.cnt++;
				} catch (OverflowException) {
					return s;
				}
			}
			// eof is set only when the enumerator is exhausted, which tells tostr to stop after
			// yielding this run.
			s.eof = true;
			return s;
		}




		public static string ForceLength(this string s, int L) {
			return ForceLength(s, L, ' ');
		}
		public static string ForceLength(this string s, int L, char padding_char) {
			// A null string gives L spaces, ignoring padding_char.
			if (s == null)
				return new string(' ', L);

			string s2 = (s == null) ? String.Empty : s;
			// Longer strings are cut to the first L characters; shorter ones are padded on the
			// right.
			if (s2.Length >= L)
				return s2.Substring(0, L);

			return s2.PadRight(L, padding_char);
		}
		/// <summary>
		/// The delegate is read once into the parameter, so the null check and the call see the
		/// same instance even if the event field changes in between.
		/// </summary>
		public static void InvokeIfNotNull(this Action A) {
			if (A != null) A();
		}
		public static void InvokeIfNotNull(this EventHandler EH, object sender) {
			if (EH != null) EH(sender, EventArgs.Empty);
		}
		public static void InvokeIfNotNull<T>(this EventHandler<T> EH, object sender, T param) where T : EventArgs {
			if (EH != null) EH(sender, param);
		}
		public static void InvokeIfNotNull<T>(this Action<T> A, T param1) {
			if (A != null) A(param1);
		}
		public static void InvokeIfNotNull<T1, T2>(this Action<T1, T2> A, T1 param1, T2 param2) {
			if (A != null) A(param1, param2);
		}
		public static void InvokeIfNotNull<T1, T2, T3>(this Action<T1, T2, T3> A, T1 param1, T2 param2, T3 param3) {
			if (A != null) A(param1, param2, param3);
		}

		public static string FormatWith(this string s, params object[] p) {
			return String.Format(s, p);
		}

		/// <summary>
		/// ISynchronizeInvoke.Invoke waits until the delegate has run on the owner's thread, and an
		/// exception thrown there reaches the caller.
		/// </summary>
		public static void InvokeAction(this System.ComponentModel.ISynchronizeInvoke C, Action A) {
			C.Invoke(A, null);
		}
		public static T InvokeFunc<T>(this System.ComponentModel.ISynchronizeInvoke C, Func<T> F) {
			return (T)C.Invoke(F, null);
		}
		/// <summary>
		/// Every exception is swallowed; in a multicast delegate, a throwing handler stops the
		/// handlers after it.
		/// </summary>
		public static void InvokeProtected(this Action A) {
			try {
				if (A != null) A();
			} catch { }
		}
		public static void InvokeProtected(this EventHandler EH, object sender) {
			try {
				if (EH != null) EH(sender, EventArgs.Empty);
			} catch { }
		}
		public static void InvokeProtected<T>(this EventHandler<T> EH, object sender, T param) where T : EventArgs {
			try {
				if (EH != null) EH(sender, param);
			} catch { }
		}

		public static void InvokeProtected<T1>(this Action<T1> A, T1 p1) {
			try {
				if (A != null) A(p1);
			} catch { }
		}
		public static void InvokeProtected<T1, T2>(this Action<T1, T2> A, T1 p1, T2 p2) {
			try {
				if (A != null) A(p1, p2);
			} catch { }
		}
		public static void InvokeProtected<T1, T2, T3>(this Action<T1, T2, T3> A, T1 p1, T2 p2, T3 p3) {
			try {
				if (A != null) A(p1, p2, p3);
			} catch { }
		}
		public static void InvokeProtected<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> A, T1 p1, T2 p2, T3 p3, T4 p4) {
			try {
				if (A != null) A(p1, p2, p3, p4);
			} catch { }
		}

	}
	[System.Diagnostics.DebuggerStepThrough]
	internal static class ByteArray {
		/// <summary>
		/// Compares two byte arrays using `memcmp` library function (http://msdn.microsoft.com/en-us/library/z50k9bft(VS.80).aspx)
		/// </summary>
		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);

		/// <summary>
		/// For {0x0A, 0xFF} and ":" this gives "0A:FF".
		/// </summary>
		public static string ToString(this byte[] A, string separator) {
			var result = BitConverter.ToString(A);
			if (result != "-")
				result = result.Replace("-", separator);
			return result;
		}

		public static byte[] Concat(IEnumerable<byte[]> parts) {
			return ByteArray.Concat(parts.ToArray());
		}
		public static byte[] Concat(params byte[][] args) {
			int sum = 0;
			// A null part throws NullReferenceException here, before anything is allocated.
			foreach (var i in args) sum += i.Length;

			byte[] result = new byte[sum];
			int n = 0;
			foreach (var i in args) {
				i.CopyTo(result, n);
				n += i.Length;
			}
			return result;
		}

		public static byte[][] Split(byte[] data, int sz) {
			// Rounds the chunk count up: 10 bytes with sz 4 give 3 chunks of 4, 4 and 2. sz must
			// not be 0, and empty data gives an empty array.
			int count = data.Length / sz;
			if (count * sz < data.Length)
				count++;

			var result = new byte[count][];
			// One buffer is reused for every read; each result gets its own copy of the n bytes
			// read.
			byte[] chunk = new byte[sz];
			var ms = new MemoryStream(data);
			for (int i = 0; i < count; i++) {
				var n = ms.Read(chunk, 0, sz);
				result[i] = new byte[n];
				Array.Copy(chunk, result[i], n);
			}
			return result;
		}

		/// <summary>
		/// The result has the length of a; b must be at least as long, or indexing throws.
		/// </summary>
		public static byte[] xor(byte[] a, byte[] b) {
			byte[] res = new byte[a.Length];
			for (int i = 0; i < a.Length; i++) {
				res[i] = (byte)(a[i] ^ b[i]);
			}
			return res;
		}

		/// <summary>
		/// Each byte keeps its bit pattern, so values above 127 become negative in the default
		/// unchecked context, e.g. 200 becomes -56.
		/// </summary>
		public static sbyte[] ToSbyteArray(byte[] a) {
			var res = new sbyte[a.Length];
			for (int i = 0; i < a.Length; i++) {
				res[i] = (sbyte)a[i];
			}
			return res;
		}

		public static byte[] FromSbyteArray(sbyte[] s) {			
			byte[] a = new byte[s.Length];
			for (int i = 0; i < s.Length; i++) {
				a[i] = (byte)s[i];
			}
			return a;
		}

		/// <summary>
		/// For {0x0A, 0xFF} this gives "0AFF".
		/// </summary>
		public static string ToString(byte[] data) {
			return BitConverter.ToString(data).Replace("-", "");
		}

		/// <summary>
		/// Instance methods win over extension methods, so a.Equals(b) binds to object.Equals
		/// (reference equality); call ByteArray.Equals(a, b) to reach this method.
		/// </summary>
		public static bool Equals(this byte[] a, byte[] b) {
			return Compare(a, b);
		}


		/// <summary>
		/// Compares two byte arrays using `memcmp` library function (http://msdn.microsoft.com/en-us/library/z50k9bft(VS.80).aspx)
		/// </summary>
		public static bool Compare(this byte[] a, byte[] b) {
			// Two references to the same array, or two nulls, are equal without a memcmp call.
			if (a == b) return true;
			if (a == null || b == null) return false;

			if (a.Length != b.Length) return false;

			// Lengths are equal here, so memcmp reads only within both arrays; two empty arrays
			// compare with count 0 and are equal.
			return memcmp(a, b, (UIntPtr)a.Length) == 0;
		}

		[Obsolete("bad performance, do not use it")]
		public static bool Compare(byte[] a, int aoffs, byte[] b, int boffs, int len) {
			if ((a == b) && (aoffs == boffs)) return true;
			if (a == null || b == null) return false;

			for (int i = 0; i < len; i++) {
				if (a[aoffs + i] != b[boffs + i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the params array itself, so callers can write a byte array as an argument list.
		/// </summary>
		public static byte[] New(params byte[] data) {
			return data;
		}
		/// <summary>
		/// Buffer.BlockCopy throws ArgumentException when offset plus length runs past the end of
		/// A.
		/// </summary>
		public static byte[] GetBytes(this byte[] A, int offset, int length) {
			byte[] bytes = new byte[length];
			Buffer.BlockCopy(A, offset, bytes, 0, length);
			return bytes;
		}

		public static string ToString(params byte[][] parts) {
			// Parts are joined with '-', so the text equals BitConverter.ToString of their
			// concatenation; each byte takes up to three characters.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(parts.Sum(i => i.Length) * 3);
			for (int i = 0; i < parts.Length; i++) {
				sb.Append(BitConverter.ToString(parts[i]));
				if (i != parts.Length - 1)
					sb.Append('-');
			}
			return sb.ToString();
		}

		public static byte[] SubArray(this byte[] array, int offset, int length) {
			byte[] result = new byte[length];
			Buffer.BlockCopy(array, offset, result, 0, length);
			return result;
		}

	}
	internal enum Options { None, Compact }

	[System.Diagnostics.DebuggerDisplay("{Text}")]
	internal class Compact {
		public string Text {
			get;
			private set;
		}
		/// <summary>
		/// The private constructor means instances come only from the conversion operators.
		/// </summary>
		Compact() { }
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2225:OperatorOverloadsHaveNamedAlternates")]
		public static explicit operator Compact(Exception E) {
			// A null exception gives a null Compact; otherwise the compact text is wrapped through
			// the string conversion.
			return E == null ? null : E.ToString(Options.Compact);
		}
		/// <summary>
		/// A null string still gives a Compact object, whose Text is null.
		/// </summary>
		public static implicit operator Compact(string s) {
			return new Compact { Text = s };
		}
		public override string ToString() {
			return Text;
		}
	}

}

namespace Brivato.Internal.JetBrains.Annotations {
	/// <summary>
	/// Indicates that marked element could be <c>null</c> or not.
	/// <para>When set element could be <c>null</c>.</para>
	/// <para>When unset element could be <c>null</c> or not, but this is not specified.</para>
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property |
			AttributeTargets.Field | AttributeTargets.Parameter |
			AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
	internal sealed class CanBeNullAttribute : Attribute { }

	/// <summary>
	/// Indicates that marked element should be <c>not null</c> or <c>true</c>.
	/// <para>When set element should be <c>not null</c> or <c>true</c>.</para>
	/// <para>When unset this is not specified.</para>
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property |
			AttributeTargets.Field | AttributeTargets.Parameter |
			AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
	internal sealed class NotNullAttribute : Attribute { }

	/// <summary>
	/// Indicates that marked method accepts format string with de-facto standard syntax
	/// e.g. <see cref="string.Format(string,object[])"/>, 
	/// <see cref="System.Console.WriteLine(string,object[])"/>,
	/// <see cref="System.IO.TextWriter.WriteLine(string,object[])"/>
	/// </summary>
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method,
			AllowMultiple = false, Inherited = true)]
	internal sealed class StringFormatMethodAttribute : Attribute {
		/// <param name="formatParameterName">Specify which parameter of annotated method should be used as format string</param>
		public StringFormatMethodAttribute(string formatParameterName) {
			FormatParameterName = formatParameterName;
		}

		/// <value>Format paramater name.</value>
		public string FormatParameterName { get; private set; }
	}

	/// <summary>
	/// Indicates that marked parameter is an invoker, e.g. <see cref="System.Action{T}"/>.
	/// This attribute must be explicitly specify in special cases as detecting invoker parameter in methods 
	/// that contain more than 2 such params with different signature is ambiguous
	/// 
	/// Usage example:
	/// <code>
	/// public static TResult Using&lt;T,TResult>(this T o, [InvokerParameterName] Func&lt;T,TResult> function) { return function(o); }
	/// </code>
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter,
			AllowMultiple = false, Inherited = true)]
	internal sealed class InvokerParameterNameAttribute : Attribute { }

	/// <summary>
	/// Indicates that marked method raises a property change notification.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	internal sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
		public NotifyPropertyChangedInvocatorAttribute() { }
		public NotifyPropertyChangedInvocatorAttribute(string parameterName) {
			ParameterName = parameterName;
		}

		public string ParameterName { get; private set; }
	}

	/// <summary>
	/// Describes dependency between method input and output
	/// 
	/// <para>Function Definition Table syntax:</para>
	/// 
	/// <list>
	/// <item>FDT      ::= FDTRow [;FDTRow]*</item>
	/// <item>FDTRow   ::= Input =&gt; Output | Output &lt;= Input</item>
	/// <item>Input    ::= ParameterName: Value [, Input]*</item>
	/// <item>Output   ::= [ParameterName: Value]* {halt|stop|void|nothing|Value}</item>
	/// <item>Value    ::= true | false | null | notnull | canbenull</item>
	/// </list>
	/// 
	/// If method has single input parameter, it's name could be omitted.<br/>
	/// Using <c>halt</c> (or <c>void</c>/<c>nothing</c>, which is the same) 
	/// for method output means that methos doesn't return normally.<br/>
	/// <c>canbenull</c> annotation is only applicable for output parameters.<br/>
	/// You can use multiple <c>[ContractAnnotation]</c> for each FDT row, or use single attribute
	/// with rows separated by semicolon. There is no notion of order rows, all rows are checked
	/// for applicability and applied per each program state tracked by R# analysis.<br/>
	/// </summary>
	/// 
	/// <example><para>Pure function definitions :</para>
	/// <code>
	/// [ContractAnnotation("=> true")]
	/// public bool IsNull() { return x == null; } // single output
	/// 
	/// [ContractAnnotation("s:null => true")]
	/// public bool IsNullOrEmpty(string s) // single input
	/// 
	/// [ContractAnnotation("halt &lt;= condition: false")]
	/// public void Assert(bool condition) // input to unhandled exception mapping
	/// 
	/// [ContractAnnotation("s:null => true; =>false")]
	/// public bool IsNullOrEmpty(string s) // two fdt rows
	/// 
	/// [ContractAnnotation("s:null => null; s:notnull => notnull")]
	/// public string TrimOnNullsString(string s) // string trim preserving null value
	/// </code>
	/// </example>
	/// 
	/// <example><para>Functions with side-effects :</para>
	/// <code>
	/// [ContractAnnotation("s:null=>null; s:notnull=>notnull")]
	/// public void TrimOnNullsString(ref string s) { s = s?.Trim(); }
	/// 
	/// [ContractAnnotation("condition: false => halt")]
	/// public void Assert(bool condition) // verification and throwing
	/// </code>
	/// </example>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
	internal sealed class ContractAnnotationAttribute : Attribute {
		/// <param name="contract">
		/// Function Definition Table (FDT) notation, FDF rows are separated by ';' 
		/// </param>
		/// <param name="forceFullStates">
		/// Whether R# code analysis should take into consideration all possible execution paths 
		/// through marked method. Execution paths would be traversed all over project code and 
		/// its referenced libraries.
		/// </param>
		public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates) {
			Contract = contract;
			ForceFullStates = forceFullStates;
		}

		/// <param name="contract">
		/// Function Definition Table (FDT) notation, FDF rows are separated by ';' 
		/// </param>
		public ContractAnnotationAttribute([NotNull] string contract)
				: this(contract, false) { }

		public string Contract { get; private set; }
		public bool ForceFullStates { get; private set; }
	}

	/// <summary>
	/// Indicates that marked method or parameter value should be localized
	/// </summary>
	[AttributeUsage(AttributeTargets.All,
			AllowMultiple = false, Inherited = true)]
	internal sealed class LocalizationRequiredAttribute : Attribute {
		public LocalizationRequiredAttribute() : this(true) { }
		public LocalizationRequiredAttribute(bool required) { Required = required; }

		public bool Required { get; private set; }
	}

	/// <summary>
	/// Indicates that marked element should avoid equality operators application
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
			AllowMultiple = false, Inherited = true)]
	internal sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

	/// <summary>
	/// Indicates that marked parameter means derived type instance
	/// </summary>
	[BaseTypeRequired(typeof(Attribute))]
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	internal sealed class BaseTypeRequiredAttribute : Attribute {
		public BaseTypeRequiredAttribute([NotNull] Type baseType) { BaseType = baseType; }

		[NotNull]
		public Type BaseType { get; private set; }
	}

	/// <summary>
	/// Indicates that value of marked element could be implicitly used
	/// </summary>
	[AttributeUsage(AttributeTargets.All,
			AllowMultiple = false, Inherited = true)]
	internal sealed class UsedImplicitlyAttribute : Attribute {
		public UsedImplicitlyAttribute() : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }

		public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags) : this(useKindFlags, ImplicitUseTargetFlags.Default) { }

		public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags) : this(ImplicitUseKindFlags.Default, targetFlags) { }

		public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags) {
			UseKindFlags = useKindFlags;
			TargetFlags = targetFlags;
		}

		public ImplicitUseKindFlags UseKindFlags { get; private set; }

		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}

	/// <summary>
	/// Should be used on attributes and causes ReSharper to not mark symbols marked with such attributes 
	/// as unused (as well as by other usage inspections)
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	internal sealed class MeansImplicitUseAttribute : Attribute {
		public MeansImplicitUseAttribute() : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }

		public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags) : this(useKindFlags, ImplicitUseTargetFlags.Default) { }

		public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags) : this(ImplicitUseKindFlags.Default, targetFlags) { }

		public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags) {
			UseKindFlags = useKindFlags;
			TargetFlags = targetFlags;
		}

		[UsedImplicitly]
		public ImplicitUseKindFlags UseKindFlags { get; private set; }

		[UsedImplicitly]
		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}

	[Flags]
	internal enum ImplicitUseKindFlags { Default = 0 }

	[Flags]
	internal enum ImplicitUseTargetFlags { Default = 0 }
}
