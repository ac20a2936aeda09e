/*
 * Intercepts calls on a Castle DynamicProxy proxy of КСЕФ and, by flags read from maria_internal,
 * either lets exceptions escape or turns them into a stored error message and code, an optional
 * message box and a null return. Options names this object as selector, so only КСЕФ-declared
 * methods reach Intercept.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Castle.DynamicProxy;
using NLog;

namespace Brivato.Internal
{
    /// <summary>
    /// Интерцептор для класса КСЕФ
    /// </summary>
    internal class proxy_interceptor_ксеф : IInterceptor, IInterceptorSelector
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private maria_internal target;

        public readonly ProxyGenerationOptions Options;

        public proxy_interceptor_ксеф(maria_internal maria_internal)
        {
            target = maria_internal;
            Options = new ProxyGenerationOptions
            {
                Selector = this
            };
        }

        public void Intercept(IInvocation invocation)
        {
            logger.Debug("КСЕФ.{0}(...)", invocation.Method.Name);

            // The flag is read on every call, so changing it on the target applies from the next
            // intercepted call.
            if (target.ThrowExceptionsOnError)
            {
                invocation.Proceed();
                return;
            }

            try
            {
                invocation.Proceed();
            }
            catch (Exception ex)
            {
                var text = format(ex, invocation);
                target.SetLastErrorMessage(text);

                // An EkkrOperationErrorException supplies the text of its first response error as
                // the code, only when a response with errors exists; a CustomErrorCodeException
                // supplies its own code; other exceptions set only the message.
                if (ex is EkkrOperationErrorException)
                {
                    var operation_error = (EkkrOperationErrorException)ex;
                    if (operation_error.Response != null && operation_error.Response.Errors.Any())
                        target.SetLastErrorCode(operation_error.Response.Errors[0].Text);
                }
                else if (ex is CustomErrorCodeException)
                {
                    var custom = (CustomErrorCodeException)ex;
                    target.SetLastErrorCode(custom.ErrorCode);
                }

                if (target.ShowErrorMessages)
                    MessageBox.Show(null, text, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Swallowing the exception needs a return value: null fits reference types and
                // void, but a value-type return has none, so such methods still end in an
                // exception, after breaking into an attached debugger.
                if (invocation.Method.ReturnType.IsClass || invocation.Method.ReturnType == typeof(void))
                    invocation.ReturnValue = null;
                else
                {
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                    throw new NotImplementedException();
                }
            }
        }

        private string format(Exception E, IInvocation invocation)
        {
            return target.VerboseErrorMessages
                ? "Ошибка при выполнении вызова {0}.{1}: {2}".FormatWith(
                    "M304Manager.Application.КСЕФ",
                    invocation.Signature(),
                    E.Message)
                : "Ошибка при работе с ЭККА: {0}".FormatWith(E.Message);
        }

        #region IInterceptorSelector

        public IInterceptor[] SelectInterceptors(Type type, System.Reflection.MethodInfo method, IInterceptor[] interceptors)
        {
            // GetBaseDefinition maps an override back to its first declaration, so overrides of
            // КСЕФ methods in derived types are intercepted too; every other method gets an empty
            // interceptor list.
            if (method.GetBaseDefinition().DeclaringType == typeof(КСЕФ))
                return interceptors;
            else
                return new IInterceptor[] { };
        }

        #endregion
    }
}
