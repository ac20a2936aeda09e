/*
 * Gives late-bound access to a COM object. It keeps the runtime callable wrapper and its type, and
 * both indexers go through Type.InvokeMember, so member names are resolved at each call rather
 * than at compile time.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Brivato.Internal;

namespace Brivato.Internal
{
	internal interface IComMethod
	{
		invocation this [string methodName]
		{
			get;
		}
	}

	internal interface IComProperty
	{
		object this [string propertyName]
		{
			get;
		}
	}

	internal sealed class comobject : IComMethod, IComProperty, IDisposable
	{
		public readonly object rcw;
		readonly Type type;
		
		public IComMethod Method {
			get { return this; }
		}
		public IComProperty Property {
			get { return this; }
		}
		
		public comobject (object rcw)
		{
			this.rcw = rcw;
			this.type = rcw.GetType ();
		}

		public void Dispose()
		{
			Marshal.ReleaseComObject (rcw);
		}
		
		invocation IComMethod.this [string methodName]
		{
			get {
				// The delegate captures the name and binds anew on every call.
				// OptionalParamBinding lets callers leave out trailing optional COM parameters.
				return delegate (object[] args) {
					return type.InvokeMember (
						methodName, 
							BindingFlags.InvokeMethod |
							BindingFlags.Public |
							BindingFlags.Instance |
							BindingFlags.FlattenHierarchy |
							BindingFlags.OptionalParamBinding, 
						null, rcw, args);
				};
			}
		}

		object IComProperty.this [string propertyName]
		{
			get {
				// Reads a property with no arguments, so indexed properties can't be read this
				// way.
				return type.InvokeMember (propertyName,
						BindingFlags.Public |
						BindingFlags.Instance |
						BindingFlags.FlattenHierarchy |
						BindingFlags.GetProperty,
					null, rcw, null);
			}
		}
	}

	internal delegate object invocation (params object[] args);
}
