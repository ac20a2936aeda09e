/*
 * Wraps a reflected method that carries an AddinMethodAttribute. Its parameters and whether any of
 * them is by-ref are read once, in the constructor. It exposes the method's public names, whether
 * a value goes back to the caller, and a pass-through Invoke that callers can use after selecting
 * it by Index or Name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Brivato.Internal
{
	class AddinMethod
	{
		public readonly int Index;
		readonly AddinMethodAttribute attribute;
		public readonly ParameterInfo[] Parameters;
		internal readonly MethodInfo method;
		public readonly bool HasByRefParams;
		public readonly bool IsMixIn;

		public AddinMethod(int index, AddinMethodAttribute addinMethodAttribute, MethodInfo methodInfo, bool IsMixIn)
		{
			Index = index;
			attribute = addinMethodAttribute;
			method = methodInfo;
			Parameters = methodInfo.GetParameters();
			this.IsMixIn = IsMixIn;
			HasByRefParams = Parameters.Any(a => a.ParameterType.IsByRef);
		}

		public string[] PublicNames
		{
			get
			{
				// An empty Names array makes the method's own name the single public name, so Name
				// always has a first element to return.
				if (attribute.Names.Any())
					return attribute.Names;
				else
					return new string[] { method.Name };
			}
		}

		public int ParametersCount { get { return Parameters.Length; } }

		public bool HasRetVal
		{
			get
			{
				// A void method with the flag set still counts as having a return value, and
				// ReturnsTrueOnSuccess below marks that case.
				return method.ReturnType != typeof(void) || attribute.ReturnsTrueOnSuccess;
			}
		}

		public override string ToString()
		{
			return string.Format("#{0} ({1})", Index, string.Join(",", PublicNames));
		}

		public bool IsByRefParam(int index)
		{
			// An index past the last parameter yields false instead of throwing.
			return (index < Parameters.Length) ? Parameters[index].ParameterType.IsByRef : false;
		}

		internal object Invoke(object target, object[] args)
		{
			return method.Invoke(target, args);
		}

		public string Name
		{
			get
			{
				return PublicNames.First();
			}
		}

		public bool ReturnsTrueOnSuccess
		{
			get
			{
				return method.ReturnType == typeof(void) && attribute.ReturnsTrueOnSuccess;
			}
		}
	}
}
