/*
 * Declares a date-driven lookup of XMLDocument records: FindFirst by date followed by repeated
 * FindNext calls, plus a range Search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;


namespace Brivato.Internal
{
	[ComVisible(false)]
	interface IКСЕФ
	{
		XMLDocument FindFirst(DateTime date);
		
		string FindFirstXML(DateTime date);

		string FindFirstXML(object date);

		XMLDocument FindNext();

		string FindNextXML();
		
		IEnumerable<XMLDocument> Search(DateTime from, DateTime to, bool fast = false);

	}
}
