using System;

namespace Brivato.Internal
{
	[AttributeUsage(AttributeTargets.Method)]
	class AddinMethodAttribute : Attribute
	{
		public readonly string[] Names;

		/// <summary>
		/// Установить этот флаг если метод void но возративает тру (типа 1С так хочет)
		/// </summary>
		public bool ReturnsTrueOnSuccess { get; set; }

		/// <summary>
		/// No names means the CLR method name is published, as AddinMethod.PublicNames shows.
		/// </summary>
		public AddinMethodAttribute(params string[] names)
		{
			Names = names;
		}
	}
}
