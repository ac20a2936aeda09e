using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;

namespace Brivato.Internal
{
    /// <summary>
    /// Interceptor of the older Maria301 classes. Their calls may have fewer parameters than the
    /// maria_internal method of the same name: the rest get default values (normalize_args).
    /// Errors reach the caller as exceptions.
    /// </summary>
    internal class proxy_interceptor_com : proxy_interceptor
    {
        public proxy_interceptor_com(maria_internal M, object comobj) : base(M, comobj) {}

        /// <summary>
        /// The exact match first, else the overload with the fewest parameters that the call's
        /// parameters begin.
        /// </summary>
        protected override MethodInfo resolve_method(IInvocation invocation)
        {
            return find_exact_match(invocation)
                ?? typeof(maria_internal).GetMethods()
                    .Where(m => m.Name == invocation.Method.Name && m.is_compatible_with(invocation, allow_missing_parameters: true))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
        }

        protected override void validate_parameters(MethodInfo intercepted, MethodInfo target, object[] actual_parameters)
        {
            Validation.ValidationAttribute.ValidateParameters(intercepted, target, actual_parameters, warn_on_missing_params: false);
        }
    }
}
