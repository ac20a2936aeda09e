/*
 * Wraps an ISO 8583 host response code, converts implicitly from int, and formats it with short
 * Russian text for codes in the lookup table.
 */
using System.Collections.Generic;

namespace Brivato.Internal.OnlinePayment
{
	struct ISO8583_ResponseCode
	{
		public readonly int Value;

		ISO8583_ResponseCode(int code)
		{
			this.Value = code;
		}

		public static implicit operator ISO8583_ResponseCode(int code)
		{
			return new ISO8583_ResponseCode(code);
		}

		public static explicit operator int(ISO8583_ResponseCode code)
		{
			return code.Value;
		}

		static readonly Dictionary<int, string> well_known_error_codes = new Dictionary<int, string>
		{
			{  0, "Операция завершена успешно" },
			{ 12, "Недопустимая транзакция" },
			
		};

		public string Description
		{
			get
			{
				string s;
				if (well_known_error_codes.TryGetValue(this.Value, out s))
					return s;

				return string.Format("Код ответа: {0:D2}", Value);
			}
		}

		/// <summary>
		/// 12 gives "Код ответа: 12 (Недопустимая транзакция)"; an unlisted 5 gives "Код ответа:
		/// 05".
		/// </summary>
		public override string ToString()
		{
			string s;
			if (well_known_error_codes.TryGetValue(this.Value, out s))
				return string.Format("Код ответа: {0:D2} ({1})", Value, s);

			return string.Format("Код ответа: {0:D2}", Value);
		}
	}
}
