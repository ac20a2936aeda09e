/*
 * Tells Castle DynamicProxy which methods of T pass through the interceptors. Each closed generic
 * builds one static set of getters and returns either the supplied interceptors or a shared empty
 * array. The non-generic base holds that empty array, so every T shares it. Methods outside the
 * set run their own bodies, which keeps concrete computed properties on abstract response classes
 * working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;

namespace Brivato.EKKR.DynamicProxy
{
    internal abstract class interceptorSelector : IInterceptorSelector
    {
        protected static readonly IInterceptor[] none = new IInterceptor[0];
        public abstract IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors);
    }

    internal class interceptorSelector<T> : interceptorSelector
    {
        /// <summary>
        /// One stateless selector per T, shared by all proxies of that type.
        /// </summary>
        public static readonly IInterceptorSelector Instance = new interceptorSelector<T>();

        /// <summary>
        /// Only abstract getters of properties carrying a field attribute, and of the raw answer, are
        /// intercepted; concrete ones such as computed properties run normally.
        /// </summary>
        private static readonly HashSet<MethodInfo> intercepted_methods = create_hashset();

        static HashSet<MethodInfo> create_hashset()
        {
            // Non-public properties are scanned too, and getters are fetched with nonPublic true,
            // so protected abstract getters also count.
            return System.extension_methods.ToHashSet(from p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    where p.CanRead
                    let getter = p.GetGetMethod(true)
                    where getter.IsAbstract
                    let attributes = p.GetAttributes<Attribute>()
                    where attributes.OfType<IFieldAttribute>().Any() || p.Name == "EkkrAnswer"
                    select getter);
        }

        public override IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors)
        {
            // A returned empty array means the proxy calls the method's own implementation
            // directly.
            if (intercepted_methods.Contains(method))
                return interceptors;
            else
                return none;
        }
    }
}
