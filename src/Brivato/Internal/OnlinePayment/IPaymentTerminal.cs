using System;

namespace Brivato.Internal.OnlinePayment
{
	/// <summary>
	/// A card payment terminal as a receipt paid online uses it.
	/// </summary>
	interface IPaymentTerminal
	{
		bool IsOpen { get; }
		void Open();
		void Close();
		void CheckConnection();
		TransactionInfo Purchase(decimal amount);
		TransactionInfo Refund(decimal amount, string RRN);
		TransactionInfo Void(TransactionInfo orig);
		void Cancel();
		event Action<string> StatusChanged;
	}

	interface ITransactionInfo
	{
		string AuthCode { get; }
		string RRN { get; }
		string Receipt { get; }
	}

	/// <summary>
	/// A terminal's settings form: gets the stored settings and gives back the edited ones.
	/// </summary>
	interface ITerminalConfig
	{
		TerminalConfig TerminalConfig { get; set; }
	}
}
