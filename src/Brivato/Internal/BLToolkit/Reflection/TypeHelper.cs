using System;

namespace Brivato.Internal.BLToolkit.Reflection
{

	/// <summary>
	/// Contains type-related extensions and comprehensions.
	/// </summary>
	internal class TypeHelper
	{
		/// <summary>
		/// Checks if a specified type is Nullable.
		/// </summary>
		/// <param name="type">Type to check.</param>
		public static bool IsNullable(Type type)
		{
			while (type.IsArray) type = type.GetElementType();

			// Array types are unwrapped first, so an array of Nullable counts as nullable.
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
		}

		/// <summary>
		/// Checks if specified types are the same or one is a parent of another.
		/// </summary>
		/// <param name="parent">Parent type.</param>
		/// <param name="child">Child type.</param>
		public static bool IsSameOrParent(Type parent, Type child)
		{
			if (parent == null) throw new ArgumentNullException("parent");
			if (child  == null) throw new ArgumentNullException("child");

			// An enum counts as related to its underlying integer type.
			if (parent == child || child.IsEnum && Enum.GetUnderlyingType(child) == parent || child.IsSubclassOf(parent))
				return true;

			// For an open generic parent, walk the base chain for a constructed form of it.
			if (parent.IsGenericTypeDefinition)
				for (Type t = child; t != typeof(object) && t != null; t = t.BaseType)
					if (t.IsGenericType && t.GetGenericTypeDefinition() == parent)
						return true;

			// Interfaces are matched either exactly or by generic definition.
			if (parent.IsInterface)
				foreach (Type intf in child.GetInterfaces())
					if (parent.IsGenericTypeDefinition)
					{
						if (intf.IsGenericType && intf.GetGenericTypeDefinition() == parent)
							return true;
					}
					else if (intf == parent)
						return true;

			return false;
		}
	}
}
