/*
 * Wraps an add-in object, by default a new FR, as a COM-visible object that a host drives by name
 * and number. The discovery methods forward to a MetaData built from both the target's type and
 * Wrapper's own type. Call then invokes a method by its index in that metadata. Methods flagged as
 * mix-ins run on the Wrapper and all others run on the target. Call stores the unwrapped exception
 * from a failed target call for GetLastError, logs it and rethrows. Disposing the wrapper disposes
 * the target when the target supports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;
using Brivato.Internal;
using Brivato;

namespace Brivato.Internal
{
    /// <summary>
    /// The FR add-in as a host creates it: the host finds a method by name, then calls it by number.
    /// </summary>
    [ProgId("AddIn.FR")]
    [Guid("8CF7F4F0-7146-449B-8E91-45027C038E7F")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class Wrapper : IDisposable
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Method and property tables built once in the constructor. Every discovery method and
        /// Call read from it.
        /// </summary>
        readonly MetaData Meta;
        readonly object Target;

        /// <summary>
        /// COM creation through the ProgId uses this public parameterless constructor, which wraps
        /// a fresh FR.
        /// </summary>
        public Wrapper()
            : this(new FR())
        {
        }

        /// <summary>
        /// A null target fails at target.GetType(), before any field is set.
        /// </summary>
        public Wrapper(object target)
        {
            Console.WriteLine("new Wrapper()");
            Target = target;
            Meta = new MetaData(target.GetType(), GetType());
        }

        #region call
        /// <returns>
        /// VT_EMPTY <c>null</c>
        /// VT_I4	<c>int</c>
        /// VT_R8	<c>double</c>
        /// VT_ARRAY <c>object[]</c>
        /// VT_BSTR	<c>string</c>
        /// VT_DECIMAL	<c>decimal</c>
        /// VT_DISPATCH	<c>Component.IDispatch</c>
        /// VT_BOOL	<c>bool</c>
        /// VT_VARIANT	_Variant
        /// VT_CY	_CyVar
        /// VT_DATE	<c>DateTime</c>
        /// VT_ERROR
        /// DBNull.Value
        /// VT_UI1	<c>byte</c>
        /// VT_UI2	<c>ushort</c>
        /// VT_UI4	<c>uint</c>
        /// VT_I1	<c>sbyte</c>
        /// VT_I2	<c>short</c>
        /// VT_I8	<c>long</c>
        /// VT_UI8	<c>ulong</c>
        /// VT_INT	<c>int</c>
        /// VT_UINT	<c>uint</c>
        /// VT_R4	<c>float</c>
        /// VT_CARRAY
        /// VT_USERDEFINED
        /// VT_PTR
        /// VT_SAFEARRAY
        /// VT_VOID
        /// VT_HRESULT
        /// VT_PTR
        /// VT_SAFEARRAY
        /// VT_CARRAY
        /// VT_USERDEFINED
        /// </returns>
        public object Call(int id, object[] P)
        {
            // The arguments are formatted once and reused in the console traces and the log
            // entries.
            var args_text = fmt_args(P);
            Console.WriteLine("{0}.Call(#{1}, {2})", Target.GetType().Name, id, args_text);
            // id indexes Meta.Methods; mix-in methods run on this Wrapper, others on Target.
            var m = Meta.Methods[id];
            // Only this branch records errors. Exceptions from mix-in methods pass out without
            // touching last_error or the logger.
            if (!m.IsMixIn)
            {
                try
                {
                    Console.WriteLine("{0}.{1}({2})", Target.GetType().Name, m.Name, args_text);
                    var rv = m.Invoke(Target, P);
                    Console.WriteLine("{0}.{1}({2}) = {3}", Target.GetType().Name, m.Name, args_text, rv);
                    // Methods marked ReturnsTrueOnSuccess report true to the caller instead of
                    // their own result; failures surface as exceptions.
                    return m.ReturnsTrueOnSuccess ? true : rv;
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps the method's exception, so the inner one is stored for
                    // GetLastError.
                    last_error = (e.InnerException ?? e);
                    // Logged as an error, then rethrown with the reflection wrapper intact.
                    logger.Error("{0}.{1}({2}): {3}, {4}", Target.GetType().Name, m.Name, args_text, last_error.GetType().Name, last_error.Message);
                    throw;
                }
                catch (Exception e)
                {
                    // Any exception not wrapped by reflection is stored as it is and logged as
                    // fatal.
                    last_error = e;
                    logger.Fatal("{0}.{1}({2}): {3}, {4}", Target.GetType().Name, m.Name, args_text, last_error.GetType().Name, last_error.Message);
                    throw;
                }
            }
            else
            {
                Console.WriteLine("{0}.{1}({2})", GetType().Name, m.Name, args_text);
                var rv = m.Invoke(this, P);
                Console.WriteLine("{0}.{1}({2}) = {3}", GetType().Name, m.Name, args_text, rv);
                return m.ReturnsTrueOnSuccess ? true : rv;
            }
        }

        /// <summary>
        /// Returns 1 and the message of the last recorded target failure, or 0 and null if none was
        /// recorded. Nothing in the shown code clears last_error, so a later successful call still
        /// reports the earlier failure.
        /// </summary>
        [AddinMethod("GetLastError", "ПолучитьОшибку")]
        public int GetLastError(out string ErrorDescription)
        {
            if (last_error != null)
            {
                ErrorDescription = last_error.Message;
                return 1;
            }
            else
            {
                ErrorDescription = null;
                return 0;
            }
        }

        /// <summary>
        /// Written only by the target branch of Call and read by GetLastError.
        /// </summary>
        Exception last_error;
        #endregion

        #region диагностика
        public string ExtensionName
        {
            get {
                // Falls back to the class name when Target has no AddinName attribute.
                var attribute = (AddinNameAttribute)Attribute.GetCustomAttribute(Target.GetType(), typeof(AddinNameAttribute));
                // Falls back to the type name, so a target without the attribute is reported as,
                // for example, FR.
                return attribute != null ? attribute.Name : Target.GetType().Name;
            }
        }

        /// <summary>
        /// Renders each argument as its value followed by its type name: {5, null, "x"} gives
        /// 5(Int32), (null), x(String). A null array gives null, not an empty string.
        /// </summary>
        static string fmt_args(object[] args)
        {
            if (args == null)
                return null;
            else
                return String.Join(", ", fmt_args_internal(args).ToArray());
        }

        static IEnumerable<string> fmt_args_internal(object[] args)
        {
            foreach (var a in args)
                if (a != null)
                    yield return String.Format("{0}({1})", a, a.GetType().Name);
                else
                    yield return "(null)";
        }
        #endregion

        #region Автообход категорий
        /// <summary>
        /// Each discovery call forwards unchanged to Meta, so the numbers the host gets here are
        /// resolved against the same Meta that Call indexes.
        /// </summary>
        public int GetNProps()
        {
            return Meta.GetNProps();
        }

        public int FindProp(string wsPropName)
        {
            return Meta.FindProp(wsPropName);
        }

        public string GetPropName(int lPropNum, long lPropAlias)
        {
            return Meta.GetPropName(lPropNum, lPropAlias);
        }

        public bool IsPropReadable(int lPropNum)
        {
            return Meta.IsPropReadable(lPropNum);
        }

        public bool IsPropWritable(int lPropNum)
        {
            return Meta.IsPropWritable(lPropNum);
        }

        public int GetNMethods()
        {
            return Meta.GetNMethods();
        }

        public int FindMethod(string wsMethodName)
        {
            return Meta.FindMethod(wsMethodName);
        }

        public string GetMethodName(int lMethodNum, int lMethodAlias)
        {
            return Meta.GetMethodName(lMethodNum, lMethodAlias);
        }

        public int GetNParams(int lMethodNum)
        {
            return Meta.GetNParams(lMethodNum);
        }

        public object GetParamDefValue(int lMethodNum, int lParamNum)
        {
            return Meta.GetParamDefValue(lMethodNum, lParamNum);
        }

        public bool HasRetVal(int lMethodNum)
        {
            return Meta.HasRetVal(lMethodNum);
        }

        public bool IsByRefParam(int methodNum, int paramNum)
        {
            return Meta.IsByRefParam(methodNum, paramNum);
        }

        public bool HasByRefParams(int methodNum)
        {
            return Meta.HasByRefParams(methodNum);
        }
        #endregion

        /// <summary>
        /// FR implements IDisposable explicitly, and the cast reaches that implementation, which
        /// closes its pooled devices. A target that is not IDisposable is left as it is.
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("{0}.Dispose()", GetType());
            if (Target is IDisposable)
                (Target as IDisposable).Dispose();
        }

        public static int GetHResult(Exception E)
        {
            return E.GetHResult();
        }
    }
}
