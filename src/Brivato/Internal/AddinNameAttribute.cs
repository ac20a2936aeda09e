/*
 * Class attribute that stores one name string in its Name field.
 */
using System;

using Brivato.EKKR;

namespace Brivato.Internal
{
	[AttributeUsage(AttributeTargets.Class)]
	class AddinNameAttribute : Attribute
	{
		public readonly string Name;

		public AddinNameAttribute(string name)
		{
			Name = name;
		}
	}
}
