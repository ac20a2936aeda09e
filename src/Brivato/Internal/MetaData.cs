/*
 * Gathers the methods marked with AddinMethodAttribute from a declared type and its mixins into
 * one indexed array, then answers count, name and parameter queries by that index. Property
 * queries always report none.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Brivato.Internal {
	internal class MetaData {
		private readonly Type type;
		public readonly AddinMethod[] Methods;

		public MetaData(Type type, params Type[] mixins) {
			this.type = type;
			this.Methods = get_methods(type, mixins).ToArray();
		}

		/// <summary>
		/// Walks the declared type first, then each mixin in the given order, keeping public
		/// methods that carry the attribute; each is numbered by its position in that sequence and
		/// flagged when it comes from a type other than the declared one.
		/// </summary>
		private static AddinMethod[] get_methods(Type declared_type, Type[] mixins) {
			return
				(from t in new[] {declared_type}.Concat(mixins) from m in t.GetMethods()
					select Tuple.Create(t, m)
					into a
					select Tuple.Create(a, Attribute.GetCustomAttribute(a.Item2, typeof (AddinMethodAttribute)))
					into a
					where a.Item2 != null
					select Tuple.Create(a.Item1.Item2, (AddinMethodAttribute) a.Item2, !ReferenceEquals(a.Item1.Item1, declared_type)))
					.Select((a, index) => new AddinMethod(index, a.Item2, a.Item1, a.Item3)).ToArray();
		}

		public int GetNProps() {
			return 0;
		}

		public int FindProp(string wsPropName) {
			return -1;
		}

		public string GetPropName(int lPropNum, long lPropAlias) {
			return null;
		}

		public bool IsPropReadable(int lPropNum) {
			return false;
		}

		public bool IsPropWritable(int lPropNum) {
			return false;
		}

		public int GetNMethods() {
			return Methods.Length;
		}

		/// <summary>
		/// Single throws when no public name matches, or when the name, ignoring case, matches more
		/// than once.
		/// </summary>
		public int FindMethod(string wsMethodName) {
			return Methods
				.SelectMany(m => m.PublicNames, (m, n) => Tuple.Create(m, n))
				.Where(a => a.Item2.Equals(wsMethodName, StringComparison.CurrentCultureIgnoreCase))
				.Select(a => a.Item1.Index)
				.Single();
		}

		public string GetMethodName(int lMethodNum, int lMethodAlias) {
			var aliases = Methods[lMethodNum].PublicNames;
			// Aliases are 1-based: with two names, alias 1 gives the first and alias 2 the second,
			// while alias 3 (3 - 1 >= 2) falls back to the first.
			return lMethodAlias - 1 >= aliases.Length ? aliases.First() : aliases[lMethodAlias - 1];
		}

		public int GetNParams(int lMethodNum) {
			return Methods[lMethodNum].ParametersCount;
		}

		public object GetParamDefValue(int lMethodNum, int lParamNum) {
			return Methods[lMethodNum].Parameters[lParamNum].DefaultValue;
		}

		public bool HasRetVal(int lMethodNum) {
			return Methods[lMethodNum].HasRetVal;
		}

		public bool IsByRefParam(int methodNum, int paramIndex) {
			return Methods[methodNum].IsByRefParam(paramIndex);
		}

		public bool HasByRefParams(int methodNum) {
			return Methods[methodNum].HasByRefParams;
		}

		internal AddinMethod GetMethodById(int id) {
			return Methods[id];
		}
	}
}
