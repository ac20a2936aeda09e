using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Brivato.Tests")]

namespace OleManager2013_control
{
	/// <summary>
	/// Writes the library's NLog configuration so that its calls are logged to the file named on the
	/// command line, or removes it when none is named.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			ConfigWriter.TryRunElevationHelper();
			ConfigWriter.LogFile = args.Length > 0 ? args[0] : null;
		}
	}

	/// <summary>
	/// The NLog configuration the library reads: NLog.dll.nlog beside NLog.dll, which NLog loads by
	/// itself when the library first logs.
	/// </summary>
	static class nlog
	{
		public static readonly string config = Path.Combine(Path.GetDirectoryName(typeof(NLog.LogManager).Assembly.Location), "NLog.dll.nlog");
	}
}
