using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace System
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[DebuggerNonUserCode]
	[DebuggerStepThrough]
	internal static class extention_methods
	{
		/// <summary>
		/// Shared by every thread; all reads and writes happen under lock(cache). Entries are never
		/// removed, so each member looked up with use_cache stays referenced for the process
		/// lifetime.
		/// </summary>
		static readonly Dictionary<MemberInfo, object> cache = new Dictionary<MemberInfo, object>();

		public static T GetAttribute<T>(this MemberInfo I, bool use_cache) where T : Attribute
		{
			if(use_cache)
				lock(cache)
				{
					object o;
					if(cache.TryGetValue(I, out o))
						return (T)o;

					// A missing attribute is cached as null too, so later calls return null from
					// the cache without reflecting again.
					var a = I.getAttributeWithReflection<T>();
					// Add cannot hit a duplicate key here because the lookup and the insert run
					// under the same lock.
					cache.Add(I, a);
					return a;
				}
			else
				return I.getAttributeWithReflection<T>();
		}

		/// <summary>
		/// Uncached lookup. Attribute.GetCustomAttribute throws AmbiguousMatchException when more
		/// than one matching attribute is applied.
		/// </summary>
		public static T GetAttribute<T>(this MemberInfo I) where T : Attribute
		{
			return I.getAttributeWithReflection<T>();
		}

		static T getAttributeWithReflection<T>(this MemberInfo I) where T : Attribute
		{
			return (T)(object)I.getAttributeWithReflection(typeof(T));
		}

		static Attribute getAttributeWithReflection(this MemberInfo I, Type attributeType)
		{
			return Attribute.GetCustomAttribute(I, attributeType);
		}

		public static bool IsDefined<T>(this MemberInfo I) where T : Attribute
		{
			return Attribute.IsDefined(I, typeof(T));
		}

		public static T[] GetAttributes<T>(this MemberInfo I) where T : Attribute
		{
			var A = Attribute.GetCustomAttributes(I, typeof(T));
			return Array.ConvertAll(A, a => (T)a);
		}

		public static T[] GetAttributes<T>(this MemberInfo I, bool inherit) where T : Attribute
		{
			var A = Attribute.GetCustomAttributes(I, typeof(T), inherit);
			return Array.ConvertAll(A, a => (T)a);
		}

		/// <summary>
		/// Reads the attribute from typeof(T2) with no caching.
		/// </summary>
		public static T1 GetAttribute<T1, T2>() where T1 : Attribute
		{
			return GetAttribute<T1>(typeof(T2));
		}

		public static bool Between(this int K, int k1, int k2) { return K >= k1 && K <= k2; }
		public static bool Between(this uint K, uint k1, uint k2) { return K >= k1 && K <= k2; }
		/// <summary>
		/// Bounds are int, so a byte value can be tested against limits outside 0..255 without
		/// casting.
		/// </summary>
		public static bool Between(this byte K, int k1, int k2) { return K >= k1 && K <= k2; }
		public static bool Between(this ushort K, ushort k1, ushort k2) { return K >= k1 && K <= k2; }
		public static bool Between(this short K, short k1, short k2) { return K >= k1 && K <= k2; }
		public static bool Between(this long K, long k1, long k2) { return K >= k1 && K <= k2; }
		public static bool Between(this ulong K, ulong k1, ulong k2) { return K >= k1 && K <= k2; }
		public static bool Between(this char K, char k1, char k2) { return K >= k1 && K <= k2; }

		/// <summary>
		/// Inclusive on both ends, like the typed overloads. If k1 &gt; k2 the result is always
		/// false.
		/// </summary>
		public static bool Between<T>(this T K, T k1, T k2) where T : IComparable
		{
			var x1 = k1.CompareTo(K);
			var x2 = k2.CompareTo(K);

			return x1 <= 0 && x2 >= 0;
		}

		/// <summary>
		/// A null K gives false, because lifted comparisons with null are false.
		/// </summary>
		public static bool Between(this int? K, int k1, int k2) { return K >= k1 && K <= k2; }

		public static void Dispose(this IDisposable D, bool ignore_exceptions)
		{
			if(ignore_exceptions)
				try
				{
					D.Dispose();
				}
				catch { }
			else
				D.Dispose();
		}

		public static string Join<T>(this IEnumerable<T> seq, string separator)
		{
			// Null elements become null strings, which String.Join writes as empty, so { 1, null,
			// 3 } with "," gives "1,,3".
			return String.Join(separator, seq.Select(a => (a == null) ? null : a.ToString()).ToArray());
		}

		public static string Join(this IEnumerable<string> ss, string separator)
		{
			return String.Join(separator, ss.ToArray());
		}

		public static string Join(this string[] ss, string separator)
		{
			return String.Join(separator, ss);
		}

		public static bool IsNullOrEmpty(this string s) { return String.IsNullOrEmpty(s); }
		/// <summary>
		/// A string of only whitespace counts as empty.
		/// </summary>
		public static bool IsNullOrEmptyOrSpaces(this string s) { return String.IsNullOrEmpty(s) || s.Trim() == ""; }

		public static bool In<T>(this T x, HashSet<T> items) { return items.Contains(x); }

		public static bool In<T>(this T x, params T[] items) { return items.Contains(x); }

		public static PropertyInfo GetPropertyInfo<T1, T2>(this Expression<Func<T1, T2>> propertyExpression)
		{
			return getPropertyInfo(propertyExpression.Body);
		}

		/// <summary>
		/// UnaryExpression covers the Convert node the compiler adds when a value-type property is
		/// boxed to object, e.g. x =&gt; (object)x.Id.
		/// </summary>
		static PropertyInfo getPropertyInfo(Expression expr)
		{
			if(expr is MemberExpression)
			{
				var me = (MemberExpression)expr;
				var member = me.Member;
				// A field access such as x => x.Name on a field is also a MemberExpression, and it
				// ends up here.
				if(member is PropertyInfo)
					return (PropertyInfo)member;
				else
					throw new NotImplementedException();
			}
			else if(expr is UnaryExpression)
			{
				var ue = (UnaryExpression)expr;
				return getPropertyInfo(ue.Operand);
			}
			else
				throw new NotSupportedException("Ошибка преобразования ExpressionTree в PropertyInfo: " + expr);
		}

		public static HashSet<T> ToHashSet<T>(this IEnumerable<T> L)
		{
			return new HashSet<T>(L);
		}

		public static T GetValue<T>(this FieldInfo fi, object obj)
		{
			return (T)fi.GetValue(obj);
		}

		public static T GetValue<T>(this PropertyInfo pi, object obj, object[] index)
		{
			return (T)pi.GetValue(obj, index);
		}

		public static string ToString(this Exception E, Options o)
		{
			switch(o)
			{
				case Options.Compact:
					return "{0}: {1}".FormatWith(E.GetType().Name, E.Message);

				case Options.None:
				default:
					return E.ToString();
			}
		}

		/// <summary>
		/// One run of consecutive ints: start, and cnt further values after it. eof marks the last
		/// run in the source.
		/// </summary>
		struct seq
		{
			public int start, cnt;
			public bool eof;

			public override string ToString()
			{
				// A single value prints alone. For start 5 and cnt 3 the run 5,6,7,8 prints "5-8".
				if(cnt <= 0)
					return start.ToString();
				else
				{
					return String.Format("{0}-{1}", start, start + cnt);
				}
			}
		}

		/// <summary>
		/// Compact joins ascending runs: 1,2,3,7,9,10 gives "1-3,7,9-10". A null source gives "".
		/// </summary>
		public static string ToString(this IEnumerable<int> src, Options o)
		{
			if(src == null)
				return "";

			switch(o)
			{
				case Options.Compact:
					return _toStringCompact(src);

				case Options.None:
				default:
					return String.Join(",", src.Select(i => i.ToString()).ToArray());
			}
		}

		static string _toStringCompact(IEnumerable<int> src)
		{
			var arr = tostr(src).ToArray();
			return String.Join(",", arr);
		}

		/// <summary>
		/// An empty source yields nothing, so the compact text is "".
		/// </summary>
		static IEnumerable<string> tostr(IEnumerable<int> list)
		{
			var L = list.GetEnumerator();
			if(L.MoveNext())
				for(;;)
				{
					var seq = next_sequence(L);
					yield return seq.ToString();

					if(seq.eof)
						break;
				}
		}

		/// <summary>
		/// The enumerator must already be on the run's first value. On return without eof it sits
		/// on the first value that broke the run, and that value starts the next run.
		/// </summary>
		static seq next_sequence(IEnumerator<int> E)
		{
			var seq = new seq() { start = E.Current };

			while(E.MoveNext())
				try
				{
					// At int.MaxValue the next expected value overflows. Catching that ends the
					// run without setting eof, and the following call starts a run from the
					// current value.
					var expected = checked((seq.start + seq.cnt + 1));
					if(E.Current != expected)
						return seq;
					seq.cnt++;
				}
				catch(OverflowException)
				{
					return seq;
				}

			seq.eof = true;
			return seq;
		}

		public static string ForceLength(this string s, int L)
		{
			return s.ForceLength(L, ' ');
		}

		public static string ForceLength(this string s, int L, char padding_char)
		{
			// A null string pads with spaces and ignores padding_char.
			if(s == null)
				return new string(' ', L);

			var ss = s ?? String.Empty;
			// Longer strings are cut to L. A negative L throws from Substring.
			if(ss.Length >= L)
				return ss.Substring(0, L);
			else
				return ss.PadRight(L, padding_char);
		}

		public static void InvokeIfNotNull(this Action A)
		{
			if(A != null)
				A();
		}

		public static void InvokeIfNotNull(this EventHandler EH, object sender)
		{
			if(EH != null)
				EH(sender, EventArgs.Empty);
		}

		public static void InvokeIfNotNull<T>(this EventHandler<T> EH, object sender, T param) where T : EventArgs
		{
			if(EH != null)
				EH(sender, param);
		}

		public static void InvokeIfNotNull<T>(this Action<T> A, T param1)
		{
			if(A != null)
				A(param1);
		}

		public static void InvokeIfNotNull<T1, T2>(this Action<T1, T2> A, T1 param1, T2 param2)
		{
			if(A != null)
				A(param1, param2);
		}

		public static void InvokeIfNotNull<T1, T2, T3>(this Action<T1, T2, T3> A, T1 param1, T2 param2, T3 param3)
		{
			if(A != null)
				A(param1, param2, param3);
		}

		public static string FormatWith(this string s, params object[] p)
		{
			return String.Format(s, p);
		}

		public static void InvokeAction(this System.ComponentModel.ISynchronizeInvoke C, Action A)
		{
			// Invoke blocks until A has run on the thread that owns C.
			C.Invoke(A, null);
		}

		public static T InvokeFunc<T>(this System.ComponentModel.ISynchronizeInvoke C, Func<T> F)
		{
			return (T)C.Invoke(F, null);
		}

		/// <summary>
		/// Any exception from A is swallowed, so callers never see handler failures.
		/// </summary>
		public static void InvokeProtected(this Action A)
		{
			try
			{
				if(A != null)
					A();
			}
			catch { }
		}

		public static void InvokeProtected(this EventHandler EH, object sender)
		{
			try
			{
				if(EH != null)
					EH(sender, EventArgs.Empty);
			}
			catch { }
		}

		public static void InvokeProtected<T>(this EventHandler<T> EH, object sender, T param) where T : EventArgs
		{
			try
			{
				if(EH != null)
					EH(sender, param);
			}
			catch { }
		}

		public static void InvokeProtected<T1>(this Action<T1> A, T1 p1)
		{
			try
			{
				if(A != null)
					A(p1);
			}
			catch { }
		}

		public static void InvokeProtected<T1, T2>(this Action<T1, T2> A, T1 p1, T2 p2)
		{
			try
			{
				if(A != null)
					A(p1, p2);
			}
			catch { }
		}

		public static void InvokeProtected<T1, T2, T3>(this Action<T1, T2, T3> A, T1 p1, T2 p2, T3 p3)
		{
			try
			{
				if(A != null)
					A(p1, p2, p3);
			}
			catch { }
		}

		public static void InvokeProtected<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> A, T1 p1, T2 p2, T3 p3, T4 p4)
		{
			try
			{
				if(A != null)
					A(p1, p2, p3, p4);
			}
			catch { }
		}
	}
}
