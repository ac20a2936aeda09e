using System;
using Brivato.EKKR;

namespace Brivato.Internal
{
	/// <summary>
	/// Article numbers of the four-character article table (article mode 0): written and read as
	/// four digits, so 1 to 9999 fit.
	/// </summary>
	class M4CACConverter : CustomConverter<int>
	{
		public static string Convert(int article)
		{
			if (article < 1 || article > 9999)
				throw new ArgumentOutOfRangeException("Код артикула {0} не помещается в 4 знака".FormatWith(article));
			return article.ToString("D4");
		}

		protected override int Convert(string s) => int.Parse(s);
	}
}
