// ReSharper disable InconsistentNaming
using System;

namespace Brivato.Internal.OnlinePayment
{
	static class convert
	{
		/// <summary>
		/// 12.34 gives 1234, while 12.345 gives 1234.5 and throws.
		/// </summary>
		public static int to_коп(decimal s)
		{
			var kop = s * 100;
			if ((kop % 1m) != 0)
				throw new InvalidOperationException("Сумма не может иметь дробное количество копеек");

			return (int)kop;
		}
	}
}
