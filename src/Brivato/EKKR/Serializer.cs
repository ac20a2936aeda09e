/*
 * Builds typed views over a response string with Castle DynamicProxy. Unserialize creates an
 * interceptor holding the string and data offset and wraps it in a proxy of T, so member calls on
 * the proxy go through the interceptor. GetEkkrCommand reads the command template from a type's
 * EkkrCommandAttribute and fills in any parameters.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using Brivato.EKKR.DynamicProxy;
using Castle.DynamicProxy;

namespace Brivato.EKKR
{
    static class Serializer
    {
        /// <param name="response">Ответ ЭККР</param>
        /// <returns>Созданный экземпляр класса, представляющего данные ЭККР</returns>
        [Obsolete]
        public static T Create<T>(string response, int data_offset) where T : class
        {
            return Unserialize<T>(response, data_offset);
        }

        /// <summary>
        /// Создает экземпляр, представляющий данные ЭККР
        /// </summary>
        /// <typeparam name="T">Тип данных ЭККР</typeparam>
        /// <param name="response">Байтовые данные</param>
        /// <param name="data_offset">Смещение данных для чтения</param>
        /// <returns>Объект, представляющий данные</returns>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public static T Unserialize<T>(string response, int data_offset = 0) where T : class
        {
            if (response == null)
                throw new ArgumentNullException();

            IInterceptor dynamic = new interceptor<T>(response, data_offset);
            // Interfaces get a proxy with no target. Abstract classes get a subclass proxy whose
            // interceptors per member are picked by interceptorSelector. Any other class type
            // throws.
            if (typeof(T).IsInterface)
                return PG.CreateInterfaceProxyWithoutTarget<T>(dynamic);
            else if (typeof(T).IsClass && typeof(T).IsAbstract)
                return PG.CreateClassProxy<T>(new ProxyGenerationOptions { Selector = interceptorSelector<T>.Instance },
                    dynamic);
            else throw new TypeInitializationException(typeof(T).FullName,
                        new NotSupportedException("Тип {0} должен быть интерфейсом или абстрактным классом".FormatWith(typeof(T).Name)));
        }
        /// <summary>
        /// One shared generator, so Castle can reuse the proxy type it built for each T instead of
        /// generating it again.
        /// </summary>
        private static readonly Castle.DynamicProxy.ProxyGenerator PG = new Castle.DynamicProxy.ProxyGenerator();

        public static string GetEkkrCommand<T1>(params object[] parameters)
        {
            var attrib = typeof(T1).GetAttribute<EkkrCommandAttribute>(true);
            if (attrib != null)
            {
                // With no parameters, the template skips FormatWith and is returned unchanged. A
                // type without the attribute gives null.
                if (parameters == null || !parameters.Any())
                    return attrib.Command;
                else
                    return attrib.Command.FormatWith(parameters);
            }
            return null;
        }
    }
}
