/*
 * Attribute for methods that carries a single method name, which is given when it is applied.
 */
using System;

namespace Brivato.Internal
{
	[AttributeUsage(AttributeTargets.Method)]
	class ProxyHintAttribute : Attribute
	{
		public readonly string MethodName;
		public ProxyHintAttribute( string methodName )
		{
			MethodName = methodName;
		}
	}
}
