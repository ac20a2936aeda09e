using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brivato.Tests
{
	public class HelperProgramTests
	{
		static string run(string dir, string exe, string args, string input = "")
		{
			var p = Process.Start(new ProcessStartInfo("mono", Path.Combine(dir, exe) + " " + args)
			{
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
			});
			p.StandardInput.Write(input);
			p.StandardInput.Close();
			var output = p.StandardOutput.ReadToEndAsync();
			var error = p.StandardError.ReadToEndAsync();
			if (!p.WaitForExit(120000))
				p.Kill();
			return output.Result + error.Result;
		}

		/// <summary>
		/// In a copy of the program's folder: the library started with the configuration where the
		/// helper writes it logs to the file it names; the helper started with no file removes it.
		/// </summary>
		[Fact]
		public void The_library_logs_where_the_helpers_configuration_says_and_the_helper_removes_it()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			foreach (var f in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory))
				File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			var config = Path.Combine(dir, Path.GetFileName(OleManager2013_control.nlog.config));
			var log = Path.Combine(dir, "calls.log");
			File.WriteAllText(config, "<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
				+ "<targets><target name='file' xsi:type='File' layout='" + Internal.ApplicationBase.log_layout + "' fileName='" + log + "'/></targets>"
				+ "<rules><logger name='*' minlevel='Debug' writeTo='file'/></rules></nlog>");

			Assert.Equal("4.1.0", run(dir, "Host.exe", "M301Manager.Application", "Version\n").Trim());
			Assert.Contains("|Debug|вызов: get_Version()", File.ReadAllText(log));

			run(dir, "OleManager2013_control.exe", "");
			Assert.False(File.Exists(config));
			Directory.Delete(dir, true);
		}
	}
}
