/*
 * Declares two attributes for fields, each recording a System.Type passed to its constructor.
 * ImplementationAttribute keeps the type in a private field, while ConfigureAttribute exposes it
 * as FormType.
 */
using System;

namespace Brivato.Internal.OnlinePayment
{
	/// <summary>
	/// Определяет имя класса, которое обеспечивает функциональность системы оплаты.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	internal class ImplementationAttribute : System.Attribute
	{
		private readonly System.Type implementationClass;
		public ImplementationAttribute(System.Type implementationClass)
		{
			this.implementationClass = implementationClass;
		}
	}

    [AttributeUsage(AttributeTargets.Field)]
    internal class ConfigureAttribute : System.Attribute
    {
        /// <summary>
        /// Only the constructor assigns this, because the setter is private.
        /// </summary>
        public System.Type FormType { get; private set; }

        public ConfigureAttribute(System.Type cfgtype)
        {
            FormType = cfgtype;
        }
    }
}
