using System;
using System.Reflection;

namespace Brivato.Internal
{
    internal class StubMethodInfo : MethodInfo
    {
        private readonly object returnValue;
        private readonly MethodInfo mi;

        /// <summary>
        /// The return value is chosen once: null for void and reference types, and a default
        /// instance, such as 0 or false, for value types.
        /// </summary>
        public StubMethodInfo(MethodInfo mi)
        {
            this.mi = mi;
            if (mi.ReturnType == typeof(void))
            {
                returnValue = null;
            }
            else if (mi.ReturnType.IsClass)
            {
                returnValue = null;
            }
            else
            {
                returnValue = Activator.CreateInstance(mi.ReturnType);
            }
        }

        public override string ToString() { return "STUB: " + mi.ToString(); }
        /// <summary>
        /// Only the name, return type, parameters, ToString and Invoke are supported; every other
        /// member throws.
        /// </summary>
        public override MethodInfo GetBaseDefinition() { throw new NotImplementedException(); }
        public override ICustomAttributeProvider ReturnTypeCustomAttributes { get { throw new NotImplementedException(); } }
        public override MethodAttributes Attributes { get { throw new NotImplementedException(); } }
        public override MethodImplAttributes GetMethodImplementationFlags() { throw new NotImplementedException(); }
        public override ParameterInfo[] GetParameters() { return mi.GetParameters(); }
        /// <summary>
        /// Invoke ignores the target and arguments and always returns the precomputed value.
        /// </summary>
        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters,
            System.Globalization.CultureInfo culture) { return returnValue; }
        public override RuntimeMethodHandle MethodHandle { get { throw new NotImplementedException(); } }
        public override Type DeclaringType { get { throw new NotImplementedException(); } }
        public override object[] GetCustomAttributes(Type attributeType, bool inherit) { throw new NotImplementedException(); }
        public override object[] GetCustomAttributes(bool inherit) { throw new NotImplementedException(); }
        public override bool IsDefined(Type attributeType, bool inherit) { throw new NotImplementedException(); }
        public override string Name { get { return mi.Name; } }
        public override Type ReflectedType { get { throw new NotImplementedException(); } }
        public override Type ReturnType { get { return mi.ReturnType; } }
    }
}
