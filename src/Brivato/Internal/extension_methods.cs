/*
 * Extension helpers used across the library: they read an exception's HResult through a compiled
 * expression, format proxy invocations as readable call signatures with a one-entry cache, log
 * stub calls by inspecting the caller's stack frame, poll a payment terminal until it is idle,
 * match tax sets against two tax indexes, read typed values from XML, compare method parameter
 * lists, and test values for emptiness. Most helpers are independent; only the signature
 * formatting shares state, the static field holding the last formatted invocation.
 */
using Castle.DynamicProxy;
using Brivato.EKKR.Data;
using NLog;
using Brivato.Internal;
using Brivato.Internal.BLToolkit.Common;
using Brivato.Internal.KKM;
using Brivato.Internal.OnlinePayment;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Brivato.Internal
{
    [System.Diagnostics.DebuggerStepThrough]
    static class extension_methods
    {
        /// <summary>
        /// The getter reads the HResult property by name through an expression tree compiled on
        /// first use; ExecutionAndPublication lets only one thread build and compile it, and every
        /// later call reuses the delegate.
        /// </summary>
        static readonly Lazy<Func<Exception, int>> hresult_getter = new Lazy<Func<Exception, int>>(
            () =>
            {
                var E = System.Linq.Expressions.Expression.Parameter(typeof(Exception), "E");
                return System.Linq.Expressions.Expression.Lambda<Func<Exception, int>>(
                    /*body = */ System.Linq.Expressions.Expression.Property(E, "HResult"),
                    /*parameters = */ E
                    ).Compile();
            },
            LazyThreadSafetyMode.ExecutionAndPublication
            );

        public static int GetHResult(this Exception E)
        {
            return hresult_getter.Value(E);
        }

        /// <summary>
        /// Pairs an invocation with its text, which is formatted once in the constructor and reused
        /// by ToString and Signature.
        /// </summary>
        private class sig
        {
            public readonly IInvocation invocation;
            public readonly string Text;

            public sig(IInvocation invocation)
            {
                this.invocation = invocation;
                Text = "{0}({1})".FormatWith(invocation.Method.Name, fmt_args(invocation.Arguments));
            }

            public override string ToString()
            {
                return Text;
            }
            private static string fmt_args(object[] args)
            {
                return String.Join(", ", Array.ConvertAll(args, fmt_single_arg));
            }
        }

        /// <summary>
        /// One-entry cache: repeated calls for the same invocation object, compared by reference,
        /// reuse the text. The field is copied into a local first, so the check and the returned
        /// text come from the same object even if another thread replaces it meanwhile.
        /// </summary>
        private static volatile sig prev_sig;
        public static string Signature(this IInvocation invocation)
        {
            var sig = prev_sig;
            if (sig != null && sig.invocation == invocation)
                return sig.Text;
            return (prev_sig = new sig(invocation)).Text;
        }

        /// <summary>
        /// Null and DBNull become null, strings are quoted, formattable values use the invariant
        /// culture, and one-dimensional arrays are formatted element by element and joined with a
        /// comma and no space. For example, new object[]{"a", 1.5m, new[]{1,2}} gives "a", 1.5,
        /// 1,2. Other arrays and objects fall back to ToString.
        /// </summary>
        private static string fmt_single_arg(object a)
        {
            if (a == null || a is System.DBNull)
                return "null";
            if (a is string)
                return "\"{0}\"".FormatWith((string)a);
            if (a is IFormattable)
                return ((IFormattable)a).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            if (a is System.Array)
            {
                var arr = (System.Array)a;
                if (arr.Rank == 1)
                {
                    var rv = new string[arr.GetLength(0)];
                    // Subtracting the lower bound lets arrays that do not start at zero fill rv
                    // from index 0.
                    for (int lb = arr.GetLowerBound(0), ub = arr.GetUpperBound(0), i = lb; i <= ub; i++)
                        rv[i - lb] = fmt_single_arg(arr.GetValue(i));
                    return String.Join(",", rv);
                }
            }
            return a.ToString();
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame, so StackFrame(1) is the method that
        /// called Stub and its name is logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Stub<T>(this Logger logger, T value)
        {
            var frame = new System.Diagnostics.StackFrame(1);
            var caller = frame.GetMethod();
            logger.Warn("STUB: {0}.{1}", caller.DeclaringType.FullName, caller.Name);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Stub(this Logger logger)
        {
            var frame = new System.Diagnostics.StackFrame(1);
            var caller = frame.GetMethod();
            logger.Warn("STUB: {0}.{1}", caller.DeclaringType.FullName, caller.Name);
        }

        /// <summary>
        /// Polls GetState every 50 ms and returns as soon as it reads 0. After 30 seconds of any
        /// other state, it throws instead.
        /// </summary>
        public static void wait_idle(this PosKKM t)
        {
            var give_up_time = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (DateTime.UtcNow < give_up_time)
            {
                var state = t.GetState();
                if (state == 0)
                    return;
                VeriFoneTerminal.logger.Debug("wait_idle(): GetState() = {0}", state);
                Thread.Sleep(50);
            }
            throw new InvalidOperationException("Платёжный терминал недоступен");
        }

        /// <summary>
        /// Index 0 means an empty slot. One tax matches (3,0) or (0,3) but not (3,3). Two taxes
        /// match two distinct nonzero indexes in either order, so [1,2] matches (2,1). Three or
        /// more taxes never match.
        /// </summary>
        internal static bool Matches(this Tax[] tax, int vat1index, int vat2index)
        {
            switch (tax.Length)
            {
                case 0:
                    return (vat1index == 0) && (vat2index == 0);
                case 1:
                    return (vat1index != 0 && vat2index == 0 && vat1index == (int)tax[0] ||
                            vat1index == 0 && vat2index != 0 && vat2index == (int)tax[0]);
                case 2:
                    var t1 = (int)tax[0];
                    var t2 = (int)tax[1];
                    return (vat1index != 0) &&
                           (vat2index != 0) &&
                           (vat1index != vat2index) &&
                           (vat1index == t1 && vat2index == t2 || vat1index == t2 && vat2index == t1);
                default:
                    return false;
            }
        }
        /// <summary>
        /// The overloads without a default throw BadКСЕФDataException when the attribute or element
        /// is missing; the ones with a default return it. A node that is present is always
        /// converted, even if it is empty.
        /// </summary>
        public static T AttributeValue<T>(this XElement xe, XName name)
        {
            var attr = xe.Attribute(name);
            if (attr != null)
                return ConvertTo<T>.From(attr.Value);
            throw new BadКСЕФDataException();
        }
        public static T AttributeValue<T>(this XElement xe, XName name, T default_value)
        {
            var attr = xe.Attribute(name);
            if (attr != null)
                return ConvertTo<T>.From(attr.Value);
            return default_value;
        }
        public static T ElementValue<T>(this XElement xe, XName name)
        {
            var e = xe.Element(name);
            if (e != null)
                return ConvertTo<T>.From(e.Value);
            throw new BadКСЕФDataException();
        }
        public static T ElementValue<T>(this XElement xe, XName name, T default_value)
        {
            var e = xe.Element(name);
            if (e != null)
                return ConvertTo<T>.From(e.Value);
            return default_value;
        }
        public static T GetValueOrFail<T>(this Nullable<T> nullable, string errorText) where T : struct
        {
            if (nullable.HasValue)
                return nullable.Value;
            throw new InvalidOperationException(errorText);
        }

        public static bool is_compatible_with(
                                    this MethodInfo m,
                                    IInvocation invocation,
                                    bool allow_missing_parameters = false)
        {
            var target_parameters = m.GetParameters();
            var call_parameters = invocation.Method.GetParameters();
            return is_compatible_with(target_parameters, call_parameters, allow_missing_parameters);
        }

        /// <summary>
        /// A holds the target's parameters and B the caller's. With A of three and B of two, the
        /// lists are compatible only when allow_missing_parameters is set; each shared position
        /// needs B's type assignable to A's.
        /// </summary>
        public static bool is_compatible_with(
                                    this ParameterInfo[] A,
                                    ParameterInfo[] B,
                                    bool allow_missing_parameters = false)
        {
            if (A.Length < B.Length)
                return false; // A не имеет необходимого числа параметров
            if (A.Length > B.Length && !allow_missing_parameters)
                return false; // B передаёт недостаточно параметров
            for (int i = 0; i < Math.Min(A.Length, B.Length); i++)
                if (!A[i].ParameterType.IsAssignableFrom(B[i].ParameterType))
                    return false;
            return true;
        }

        /// <summary>
        /// Unwraps only one level, and only when the aggregate holds exactly one inner exception;
        /// otherwise E is returned as is.
        /// </summary>
        public static Exception Unwrap(this Exception E)
        {
            if (E is AggregateException && (E as AggregateException).InnerExceptions.Count == 1)
                return (E as AggregateException).InnerExceptions[0];
            return E;
        }

        /// <summary>
        /// Null, DBNull, a missing COM argument, a blank string and a numeric zero count as not given.
        /// </summary>
        public static bool is_empty_or_missing_or_zero(this object value)
        {
            if (value == null || value is DBNull || value is Missing)
                return true;
            var tc = Type.GetTypeCode(value.GetType());
            if (tc == TypeCode.String)
                return ((string)value).Trim() == "";
            // The TypeCode range from SByte to Decimal covers the integer and floating types and
            // leaves out Boolean and Char. A double outside the decimal range makes
            // Convert.ToDecimal throw.
            return tc >= TypeCode.SByte && tc <= TypeCode.Decimal && System.Convert.ToDecimal(value) == 0;
        }

        /// <summary>
        /// Null and strings of at most maxlen characters are returned unchanged.
        /// </summary>
        public static string Cut(this string s, int maxlen)
        {
            return (s != null && s.Length > maxlen) ? s.Substring(0, maxlen) : s;
        }

        public static int get_frac_digits(this decimal d)
        {
            // Element 3 of GetBits holds the scale in bits 16 to 23, which on little-endian
            // machines is byte 2 of GetBytes. Trailing zeros count, so 1.50m gives 2 and 1.5m
            // gives 1.
            return System.BitConverter.GetBytes(System.Decimal.GetBits(d)[3])[2];
        }
    }
}
