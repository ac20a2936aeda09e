namespace System
{
	using Diagnostics;

	[DebuggerDisplay("{Text}")]
	class Compact
	{
		public string Text { get; private set; }

		Compact() { }

		public static implicit operator Compact(string s)
		{
			return new Compact() { Text = s };
		}

		/// <summary>
		/// Gives the "TypeName: Message" form. A null exception gives a null Compact.
		/// </summary>
		public static explicit operator Compact(Exception E)
		{
			if(E == null)
				return null;
			else
				return (Compact)E.ToString(Options.Compact);
		}

		public override string ToString()
		{
			return this.Text;
		}
	}	
}
