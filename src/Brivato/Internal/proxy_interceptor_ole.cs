/*
 * Resolves calls on a Castle DynamicProxy to methods of maria_internal and fits their results to
 * what the called interface method returns. resolve_method tries, in order, an exact match, a Get
 * or Set method for a property accessor, the name given in a ProxyHint attribute, and finally a
 * stub. marshal_result turns a void result into a success value. OnException uses the target's
 * ThrowExceptionsOnError flag to decide whether an error is rethrown or replaced by a failure
 * value of the return type.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Castle.DynamicProxy;

namespace Brivato.Internal
{
    // ReSharper disable once InconsistentNaming
    internal class proxy_interceptor_ole : proxy_interceptor
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public proxy_interceptor_ole(maria_internal M, object comobj) : base(M, comobj) {}

        protected override MethodInfo resolve_method(IInvocation invocation)
        {
            // Сначала ищем точное совпадение имени и сигнатуры метода в реализации
            MethodInfo mi = find_exact_match(invocation);
            if (mi != null)
                return mi;

            // Обработка свойств. Мы генерировали для них методы Set... и Get....
            if (invocation.Method.IsSpecialName)
            {
                // A getter such as get_Speed is looked up as GetSpeed, and a setter such as
                // set_Speed as SetSpeed. Because Type.GetMethod is called by name alone, it throws
                // AmbiguousMatchException if maria_internal has overloads of that name.
                if (invocation.Method.Name.StartsWith("get_"))
                {
                    string name = "Get" + invocation.Method.Name.Substring("get_".Length);
                    MethodInfo result = typeof(maria_internal).GetMethod(name);
                    if (result != null)
                        return result;
                }
                else if (invocation.Method.Name.StartsWith("set_"))
                {
                    string name = "Set" + invocation.Method.Name.Substring("set_".Length);
                    MethodInfo result = typeof(maria_internal).GetMethod(name);
                    if (result != null)
                        return result;
                }
            }

            // Теперь пытаемся использовать ProxyHint
            ProxyHintAttribute ph = invocation.Method.GetAttribute<ProxyHintAttribute>();
            if (ph != null)
            {
                MethodInfo result = typeof(maria_internal).GetMethod(ph.MethodName);
                if (result != null)
                    return result;
            }

            // И наконец смотрим, нет ли здесь заглушки
            if (invocation.Method.GetAttribute<StubAttribute>() != null)
                return new StubMethodInfo(invocation.Method);

            // Null means that none of the four lookups found an implementation.
            return null;
        }
        protected override ExceptionHandlingMode OnException(IInvocation invocation, Exception E)
        {
            // The base handler runs first, whichever mode is chosen afterwards.
            base.OnException(invocation, E);

            // With exceptions turned off, the caller gets the failure value from return_error
            // instead of the exception.
            if (!target.ThrowExceptionsOnError)
            {
                invocation.ReturnValue = return_error(invocation);
                return ExceptionHandlingMode.Return;
            }
            else return ExceptionHandlingMode.Throw;
        }
        static object return_error(IInvocation invocation)
        {
            // Type.GetTypeCode reports an enum by its underlying type, so an int-backed enum also
            // lands in the Int32 case. Only int and OperationResult are handled there, and any
            // other goes to default. A void method gets null, because System.Void reports Object.
            switch (Type.GetTypeCode(invocation.Method.ReturnType))
            {
                case TypeCode.Int32:
                    if (invocation.Method.ReturnType == typeof(int))
                        return 0;
                    else if (invocation.Method.ReturnType == typeof(OperationResult))
                        return OperationResult.Error;
                    else
                        goto default;
                case TypeCode.Object:
                case TypeCode.String:
                    return null;
                case TypeCode.Boolean:
                    return false;
                case TypeCode.Decimal:
                    return (decimal)0;
                default:
                    // An unsupported return type stops in an attached debugger, then throws
                    // NotSupportedException in place of the original exception.
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    throw new NotSupportedException();
            }
        }
        protected override object marshal_result(object result, IInvocation invocation, MethodInfo m)
        {
            MethodInfo intercepted = invocation.Method;

            // A target that returns void counts as success, which is shown as 1, true or
            // OperationResult.Success depending on the intercepted return type. For example, an
            // interface method returning int that maps to a void method returns 1.
            if (intercepted.ReturnType == typeof(int) && m.ReturnType == typeof(void))
                return 1;
            else if (intercepted.ReturnType == typeof(bool) && m.ReturnType == typeof(void))
                return true;
            else if (intercepted.ReturnType == typeof(OperationResult) && m.ReturnType == typeof(void))
                return OperationResult.Success;
            else if (intercepted.ReturnType == m.ReturnType)
                return result;
            else if (intercepted.ReturnType.IsInstanceOfType(result))
                return result;
            else
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                throw new NotSupportedException();
            }
        }
        protected override void validate_parameters(MethodInfo intercepted, MethodInfo target, object[] actual_parameters)
        {
            // Arguments missing from the call are reported as warnings.
            Validation.ValidationAttribute.ValidateParameters(intercepted, target, actual_parameters, warn_on_missing_params: true);
        }
    }
}
