/*
 * Read-only snapshot of a business day's state, exposed to COM as an AutoDispatch class. Its
 * setters are internal, so only this assembly fills it.
 */
using System;
using Brivato;
using Brivato.Internal;

using System.Runtime.InteropServices;


namespace Brivato {
	[ComVisible(true), Guid("77069BF2-B522-4FB3-AA34-1AFAB9F449C7"), ClassInterface(ClassInterfaceType.AutoDispatch)]
	public sealed class RROBussinessDayState
	{
		public bool IsOpen { get; internal set; }
		public int Number { get; internal set; }
		public int FiscalMemoryAvailable { get; internal set; }

		/// <summary>
		/// Nullable, so any of these timestamps may be absent.
		/// </summary>
		public DateTime? Opened { get; internal set; }
		public DateTime? LastFiscalOperationTimestamp { get; internal set; }
		public DateTime? Stored { get; internal set; }

		/// <summary>
		/// For Number 12 and IsOpen true, this yields "смена #12 (открыта)".
		/// </summary>
		public override string ToString()
		{
			var open_state = IsOpen ? "открыта" : "закрыта";
			return string.Format("смена #{0} ({1})", Number, open_state);
		}
	}

}
