namespace Brivato.Internal.Helpers.Translate
{
	/// <summary>
	/// Maps orig_value through parallel arrays: its position in map picks the value at the same
	/// position in the target list.
	/// </summary>
	class Translator<T>
	{
		public T orig_value;
		public T[] map;

		public Translator(T value, params T[] map)
		{
			orig_value = value;
			this.map = map;
		}

		/// <summary>
		/// The target list must match map in length. When the value is not in map, it comes back
		/// unchanged.
		/// </summary>
		public T To(params T[] new_values)
		{
			if(new_values.Length != map.Length)
				throw new System.ArgumentException();

			// IndexOf uses the first match, so duplicates in map resolve to the earliest position.
			var old_idx = System.Array.IndexOf(map, orig_value);

			if(old_idx == -1)
				return orig_value;

			return new_values[old_idx];
		}

		public Q To<Q>(Q default_value, params Q[] new_values)
		{
			return ToType(default_value, new_values);
		}

		/// <summary>
		/// Like To, but the target can be another type. An unmatched value returns default_value.
		/// </summary>
		public Q ToType<Q>(Q default_value, params Q[] new_values)
		{
			if(new_values.Length != map.Length)
				throw new System.ArgumentException();

			var old_idx = System.Array.IndexOf(map, orig_value);

			if(old_idx == -1)
				return default_value;

			return new_values[old_idx];
		}
	}

	static class Translator
	{
		public static Translator<T> TranslateFrom<T>(this T value, params T[] map)
		{
			return new Translator<T>(value, map);
		}
	}
}
