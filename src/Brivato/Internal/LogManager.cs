using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;

namespace Brivato.Internal
{
	/// <summary>
	/// NLog loggers for the library's classes: Create and GetCurrentClassLogger name the logger after
	/// the class whose code calls them.
	/// </summary>
	internal static class LogManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Logger Create() => GetLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Logger GetCurrentClassLogger() => GetLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);

		public static Logger GetLogger(string name) => NLog.LogManager.GetLogger(name);
	}
}
