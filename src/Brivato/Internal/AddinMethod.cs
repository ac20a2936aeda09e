using System;
using System.Linq;
using System.Reflection;

namespace Brivato.Internal
{
	/// <summary>
	/// Describes one method published to the add-in host: its index, public names, parameters and
	/// return behaviour, taken from the attribute and reflection.
	/// </summary>
	class AddinMethod
	{
		public readonly int Index;
		readonly AddinMethodAttribute A;
		public readonly ParameterInfo[] Parameters;
		internal readonly MethodInfo M;
		public readonly bool HasByRefParams;
		public readonly bool IsMixIn;

		public AddinMethod(int index, AddinMethodAttribute addinMethodAttribute, MethodInfo methodInfo, bool IsMixIn)
		{
			Index = index;
			A = addinMethodAttribute;
			M = methodInfo;
			Parameters = methodInfo.GetParameters();
			this.IsMixIn = IsMixIn;
			HasByRefParams = Parameters.Any(a => a.ParameterType.IsByRef);
		}

		public string[] PublicNames
		{
			get
			{
				// An attribute with no names falls back to the CLR method name, so PublicNames is
				// never empty, and Name relies on that.
				if (A.Names.Any())
					return A.Names;
				else
					return new string[] { M.Name };
			}
		}

		public int ParametersCount { get { return Parameters.Length; } }

		public bool HasRetVal
		{
			get
			{
				// A void method flagged ReturnsTrueOnSuccess still reports a return value to the
				// host.
				return M.ReturnType != typeof(void) || A.ReturnsTrueOnSuccess;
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

		internal object Invoke(object Target, object[] P)
		{
			return M.Invoke(Target, P);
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
				// True only for void methods. A non-void method with the flag returns its own
				// value.
				return M.ReturnType == typeof(void) && A.ReturnsTrueOnSuccess;
			}
		}
	}
}
