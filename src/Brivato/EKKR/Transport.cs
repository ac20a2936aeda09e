/*
 * Defines what the serial and TCP transports share: open, close, a blocking command call, and
 * events through which they report requests sent, reply messages received and a lost connection.
 */
using System;
using System.Threading;

namespace Brivato.EKKR
{
	internal abstract class Transport
	{
		/// <summary>
		/// The read timeout in milliseconds that the serial transport sets before each command.
		/// </summary>
		protected const int ekkr_response_timeout = 3000;

		public event Action<string> RequestSent;
		public event Action<string, ResponseMessage> ResponseReceived;
		internal event Action ConnectionLost;

		/// <summary>
		/// Counts loss reports. ConnectionLost fires only when the count first reaches 1, so it is
		/// raised at most once per instance, even when several threads report the loss.
		/// </summary>
		int ConnectionLostCalled;

		protected void OnRequestSent(string cmd)
		{
			RequestSent.InvokeIfNotNull(cmd);
		}
		protected void OnResponseReceived(string cmd, ResponseMessage response)
		{
			ResponseReceived.InvokeIfNotNull(cmd, response);
		}

		protected void OnConnectionLost()
		{
			if (1 == Interlocked.Increment(ref ConnectionLostCalled))
			{
				ConnectionLost.InvokeIfNotNull();
			}
		}

		public abstract void Open();
		public abstract void Close();
		public abstract ResponseMessageList Command(string command);
	}
}
