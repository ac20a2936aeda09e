/*
 * Pairs the getter of IEkkrAnswer.EkkrAnswer with one shared instance that reads its value from a
 * raw response; the static constructor creates both.
 */
using System.Reflection;

namespace Brivato.EKKR.DynamicProxy
{
    class ekkrAnswer_property_getter : Iproperty_getter
    {
        public static System.Reflection.MethodInfo MethodInfo { get; private set; }
        public static Iproperty_getter Getter { get; private set; }

        private ekkrAnswer_property_getter()
        { }

        public object GetValue(string response, int data_offset)
        {
            // Returns everything from data_offset on; a negative offset or one past the end
            // throws.
            return response.Substring(data_offset);
        }

        static ekkrAnswer_property_getter()
        {
            MethodInfo = System.extension_methods.GetPropertyInfo<IEkkrAnswer, string>(_ => _.EkkrAnswer).GetGetMethod();
            Getter = new ekkrAnswer_property_getter();
        }
    }
}
