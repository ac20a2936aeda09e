/*
 * Stands in for an interface method that has no implementation. Invoke ignores the target and the
 * arguments and returns a default value for the method's return type. proxy_interceptor_ole builds
 * one when the called method carries StubAttribute and no other lookup found a method. Name,
 * ReturnType and GetParameters pass through to the wrapped method, and most other reflection
 * members throw NotImplementedException.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace Brivato.Internal
{
    internal class StubMethodInfo : MethodInfo
    {
        readonly object returnValue;
        readonly MethodInfo mi;
        public StubMethodInfo(MethodInfo mi)
        {
            this.mi = mi;

            // The result is fixed once, here. Void and reference return types give null, and a
            // value type gets the zeroed instance from Activator.CreateInstance, for example 0 for
            // int and false for bool.
            if (mi.ReturnType == typeof(void) || !mi.ReturnType.IsValueType)
                returnValue = null;
            else
                returnValue = Activator.CreateInstance(mi.ReturnType);
        }
        /// <summary>
        /// The prefix sets a stub apart from a real method wherever this object is printed.
        /// </summary>
        public override string ToString()
        {
            return "STUB: " + mi.ToString();
        }
        public override MethodInfo GetBaseDefinition()
        {
            throw new NotImplementedException();
        }

        public override ICustomAttributeProvider ReturnTypeCustomAttributes
        {
            get { throw new NotImplementedException(); }
        }

        public override MethodAttributes Attributes
        {
            get { throw new NotImplementedException(); }
        }

        public override MethodImplAttributes GetMethodImplementationFlags()
        {
            throw new NotImplementedException();
        }

        public override ParameterInfo[] GetParameters()
        {
            return mi.GetParameters();
        }

        /// <summary>
        /// Returns the value chosen in the constructor, whatever object, binder or arguments are
        /// passed.
        /// </summary>
        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture)
        {
            return returnValue;
        }

        public override RuntimeMethodHandle MethodHandle
        {
            get { throw new NotImplementedException(); }
        }

        public override Type DeclaringType
        {
            get { throw new NotImplementedException(); }
        }

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            throw new NotImplementedException();
        }

        public override object[] GetCustomAttributes(bool inherit)
        {
            throw new NotImplementedException();
        }

        public override bool IsDefined(Type attributeType, bool inherit)
        {
            throw new NotImplementedException();
        }

        public override string Name
        {
            get { return mi.Name; }
        }

        public override Type ReflectedType
        {
            get { throw new NotImplementedException(); }
        }

        public override Type ReturnType
        {
            get { return mi.ReturnType; }
        }
    }
}
