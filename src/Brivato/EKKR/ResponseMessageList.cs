/*
 * Collects the messages parsed from one command's reply in arrival order and answers queries over
 * them: text matches, error and info subsets, and success, which means a message whose text is
 * exactly "DONE" is present. The transports fill it through the internal Add while they read a
 * reply, then return it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivato.EKKR
{
	[System.Diagnostics.DebuggerNonUserCode, System.Diagnostics.DebuggerStepThrough]
	public class ResponseMessageList : IEnumerable<ResponseMessage>
	{
		/// <summary>
		/// Each message is wrapped in braces and appended with no separator, so messages A and B
		/// give "{A}{B}". An empty list gives a fixed placeholder text.
		/// </summary>
		public override string ToString()
		{
			if (Count == 0)
			{
				return "(нет данных)";
			}
			var s = "";
			foreach (var m in this)
			{
				s += string.Format("{{{0}}}", m);
			}
			return s;
		}

		private readonly List<ResponseMessage> messages = new List<ResponseMessage>();

		public bool ContainsMessage(string msg)
		{
			return this.Any(m => m.Text == msg);
		}
		public bool ContainsMessageStartsWith(string msg)
		{
			return this.Any(m => m.Text.StartsWith(msg));
		}

		/// <summary>
		/// Errors and Info build a new list on each read, so changing the returned list does not
		/// change this collection.
		/// </summary>
		public IList<ResponseMessage> Errors
		{
			get
			{
				return messages.Where(msg => msg.IsError).ToList();
			}
		}

		public IList<ResponseMessage> Info
		{
			get
			{
				return messages.Where(msg => WellKnownResponses.IsInfo(msg.Text)).ToList();
			}
		}

		/// <summary>
		/// Returns the first message whose text begins with the prefix. When no message does, it
		/// throws a connection exception that names the prefix, so a returned value is never null.
		/// </summary>
		public ResponseMessage GetMessageStartsWith(string msg)
		{
			var result = this.FirstOrDefault(m => m.Text.StartsWith(msg));
			if (result != null)
			{
				return result;
			}

			throw new EkkrConnectionException("Ответ не содержит сообщения " + msg);
		}

		internal void Add(ResponseMessage msg)
		{
			messages.Add(msg);
		}
		public int Count
		{
			get { return messages.Count; }
		}

		public bool IsSuccessful
		{
			get { return messages.Exists(m => m.Text == "DONE"); }
		}

		#region IEnumerable<ResponseMessage> Members

		public IEnumerator<ResponseMessage> GetEnumerator()
		{
			return messages.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return messages.GetEnumerator();
		}

		#endregion
	}
}
