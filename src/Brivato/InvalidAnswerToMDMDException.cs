using Brivato.EKKR;

namespace Brivato
{
	/// <summary>
	/// Получили неверный ответ от ККМ на команду MDMD
	/// </summary>
	public class InvalidAnswerToMDMDException : EkkrException
	{
		/// <summary>
		/// The raw response is kept for diagnosis. It stays null when the parameterless constructor
		/// is used.
		/// </summary>
		public readonly ResponseMessageList answer;

		public InvalidAnswerToMDMDException() : base("Некорректный ответ на команду MDMD") { }

		public InvalidAnswerToMDMDException(ResponseMessageList answer)
			: this()
		{
			this.answer = answer;
		}
	}
}
