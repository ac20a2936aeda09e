// Stand-in for BLToolkit's Convert and ConvertTo<T>, which the original build merged in under this
// namespace and that no package registry serves: only the conversions the library calls, done with
// System.Convert. Null, DBNull and a missing COM argument give null for a nullable type, else its default.
using System;
using System.Globalization;
using System.Reflection;
using Brivato.Internal.BLToolkit.Reflection;

namespace Brivato.Internal.BLToolkit.Common
{
	internal static class ConvertTo<T>
	{
		public static T From<P>(P value) => (T)Convert.ChangeType(value, typeof(T));
	}

	internal static class Convert
	{
		static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

		public static object ChangeType(object value, Type type)
		{
			if (type == typeof(object) || value != null && type.IsInstanceOfType(value))
				return value;
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (value is string s && s.Trim() == "" && target != typeof(string))
				value = null;
			if (value == null || value is DBNull || value is Missing)
				return TypeHelper.IsNullable(type) || !type.IsValueType ? null : Activator.CreateInstance(type);
			if (value is string text)
				return ChangeTypeFromString(text, target);
			if (target.IsEnum)
				return Enum.ToObject(target, System.Convert.ChangeType(value, Enum.GetUnderlyingType(target), invariant));
			return System.Convert.ChangeType(value, target, invariant);
		}

		/// <summary>
		/// The register's one-character flags read as booleans: 1/0, Y/N.
		/// </summary>
		public static object ChangeTypeFromString(string s, Type type)
		{
			if (type == typeof(string))
				return s;
			s = s.Trim();
			if (type == typeof(bool))
				switch (s.ToUpperInvariant())
				{
					case "1": case "Y": case "TRUE": return true;
					case "0": case "N": case "FALSE": return false;
					default: throw new FormatException("Недопустимое логическое значение: " + s);
				}
			if (type.IsEnum)
				return Enum.Parse(type, s, true);
			return System.Convert.ChangeType(s, type, invariant);
		}

		public static decimal ToDecimal(object value) => (decimal)ChangeType(value, typeof(decimal));

		public static decimal? ToNullableDecimal(object value) => (decimal?)ChangeType(value, typeof(decimal?));

		public static int ToInt32(object value) => (int)ChangeType(value, typeof(int));
	}
}
