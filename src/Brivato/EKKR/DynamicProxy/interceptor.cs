/*
 * Answers property reads on a Castle DynamicProxy of response type T by slicing values out of one
 * response string. The static constructor runs once per T. It orders the field-attributed
 * properties by number, checks that the numbering has no gaps, gives each field a cumulative
 * character offset, and builds a method-to-getter map shared by all instances. It also adds the
 * raw-answer getter and an optional tail string getter to that map. Each instance holds one
 * response text and its own cache, so repeat reads of a property skip parsing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;
using System.Reflection;

namespace Brivato.EKKR.DynamicProxy
{
    internal class interceptor<T> : IInterceptor
    {
        static interceptor()
        {
            var type = typeof(T);
            // Only interfaces and abstract classes can be proxied here; any other type fails the
            // type initializer, which surfaces as TypeInitializationException on first use.
            if (!type.IsInterface && !(type.IsClass && type.IsAbstract))
                throw new NotSupportedException("Тип {0} должен быть интерфейсом или абстрактным классом".FormatWith(type.Name));

            // A property with several field attributes yields one entry per attribute, and sorting
            // by Number fixes the layout regardless of declaration order.
            var infos = from prop in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        select new { prop, attrs = prop.GetAttributes<FieldAttribute>() }
                            into a
                            from fa in a.attrs
                            orderby fa.Number
                            select new { a.prop, fa };

            var pgs = (from a in infos select property_getter.create(a.prop, a.fa)).ToArray();

            {
                int offset = 0;
                int expected_order = 1;
                foreach(var pg in pgs)
                {
                    // A multi-field getter advances the expected number by its Fields count: for
                    // example, field 3 with Fields 4 means the next must be 7, and any gap throws.
                    if (pg.order != expected_order) throw new InvalidOperationException("Кривой тип {0}, отсутствует поле с номером {1}".FormatWith(typeof(T).Name, expected_order));
                    expected_order += pg.fields;

                    // Offsets are running sums of widths in number order, so widths 10, 10 and 1
                    // give offsets 0, 10 and 20.
                    pg.offset = offset;
                    offset += pg.length;
                }
            }

            // Unused placeholders are dropped only after they have shifted the offsets. Two used
            // attributes on one property would share a method key and make ToDictionary throw.
            var getters = pgs.Where(k => !k.Unused).ToDictionary(k => k.method, v => (Iproperty_getter)v);

            // A class proxy is called through the class's own getter, not the interface's.
            var answer = type.GetProperty("EkkrAnswer");
            getters.Add(answer != null ? answer.GetGetMethod() : ekkrAnswer_property_getter.MethodInfo, ekkrAnswer_property_getter.Getter);

            var tail_prop = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(p => p.GetAttribute<TailAttribute>() != null);

            if (tail_prop != null && tail_prop.CanRead && tail_prop.PropertyType == typeof(string))
            {
                // The tail begins right after the highest-numbered field still in the map. First
                // throws if the map holds no field getters.
                var tail_offset = getters.Values.OfType<property_getter>().OrderByDescending(g => g.order).Select(g => g.offset + g.length).First();

                var getter = TailAttribute.CreateStringGetter(tail_offset);

                var method = tail_prop.GetGetMethod(true);

                // An abstract getter, a virtual getter or an interface getter is accepted; a
                // non-virtual class getter throws.
                if (method != null && method.IsAbstract || (method.IsVirtual || type.IsInterface)) // virtual property with no setter or interface property
                    getters.Add(method, getter);
                else
                    throw new InvalidOperationException("Поле {0}.{1} должно быть абстрактным или виртуальным".FormatWith(typeof(T).Name, tail_prop.Name));
            }
            getters_dict = getters;
        }

        /// <summary>
        /// Field offsets are measured from data_offset, and this overload skips the first 4
        /// characters of the message text.
        /// </summary>
        public interceptor(ResponseMessage response) : this(response.Text, 4) { }

        /// <summary>
        /// The cache is kept per instance, because each proxy wraps a different response text.
        /// </summary>
        private readonly ConcurrentDictionary<MethodInfo, object> cache = new ConcurrentDictionary<MethodInfo, object>();
        public interceptor(string response_text, int dataoffset = 4)
        {
            this.response_text = response_text;
            data_offset = dataoffset;
        }

        private readonly string response_text;
        private readonly int data_offset;

        private static readonly Dictionary<MethodInfo, Iproperty_getter> getters_dict;

        public void Intercept(IInvocation invocation)
        {

            object value;
            // A cached value is returned even when it is null, so a field is converted only on its
            // first read.
            if (cache.TryGetValue(invocation.Method, out value))
            {
                invocation.ReturnValue = value;
                return;
            }

            Iproperty_getter getter;

            if (getters_dict.TryGetValue(invocation.Method, out getter))
            {
                var result = getter.GetValue(response_text, data_offset);
                // If two threads parse at once, TryAdd keeps the first stored result and the later
                // one is not cached.
                cache.TryAdd(invocation.Method, result);
                invocation.ReturnValue = result;
            }
            else
            {
                // Reached by an intercepted method that has no getter, such as a property marked
                // only as an unused field.
                throw new NotImplementedException("Не реализовано: " + invocation.Method.Name);
            }
        }
    }
}
