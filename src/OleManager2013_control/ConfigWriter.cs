/*
 * Points NLog at a chosen log file by writing an NLog config and loading it. When this process may
 * not write the file or its access list, the setter starts the same program elevated with an
 * elevation-helper argument. The helper publishes a ConfigWriter over an IPC channel that only the
 * caller's account may use, signals a named event, and waits on a named mutex the caller owns, so
 * it lives until the caller exits. The caller then calls SetLogFile through a remoting proxy and
 * still loads the config in its own process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Brivato.Internal;

namespace OleManager2013_control
{
	internal class ConfigWriter : MarshalByRefObject
	{
		/// <summary>
		/// Holds either a local object or, after elevation, a proxy to the helper's object. Once it
		/// is a proxy, every later set goes straight to the helper.
		/// </summary>
		static ConfigWriter instance;
		static Process elevated;
		static EventWaitHandle elevated_instance_ready;
		static Mutex parent_alive;

		public void SetLogFile (string filename)
		{
			if (filename != null)
				Console.WriteLine ("SetLogFile(\"{0}\")", filename);
			else
				Console.WriteLine ("SetLogFile(null)");
			// Appending an empty string creates the file if needed and leaves an existing log
			// intact, so GetAccessControl has a file to read. Granting everyone full control lets
			// the unelevated process write to a file the elevated helper created.
			if (filename != null) {
				File.AppendAllText (filename, "");
				var fs = File.GetAccessControl (filename);
				var everyone = new SecurityIdentifier (WellKnownSidType.WorldSid, null);
				var rule = new FileSystemAccessRule (everyone, FileSystemRights.FullControl, AccessControlType.Allow);
				fs.AddAccessRule (rule);
				File.SetAccessControl (filename, fs);
				var ns = (XNamespace)"http://www.nlog-project.org/schemas/NLog.xsd";
				var xsi = (XNamespace)"http://www.w3.org/2001/XMLSchema-instance";
				new XDocument (
					new XElement (ns + "nlog",
						new XAttribute (XNamespace.Xmlns + "xsi", xsi.NamespaceName),
						new XElement (ns + "targets",
							new XElement (ns + "target",
								new XAttribute ("name", "file"),
								new XAttribute (xsi + "type", "File"),
								new XAttribute ("layout", ApplicationBase.log_layout),
								new XAttribute ("fileName", filename)
							)
						),
						new XElement (ns + "rules",
							new XElement (ns + "logger",
								new XAttribute ("name", "*"),
								new XAttribute ("minlevel", "Debug"),
								new XAttribute ("writeTo", "file")
							)
						)
					)
				).Save (nlog.config);
			} else {
				// Turning logging off deletes the config; the setter also clears its own process's
				// configuration after this returns.
				File.Delete (nlog.config);
				NLog.LogManager.Configuration = null;
			}
		}

		public static string LogFile {
			set {
				if (instance == null)
					instance = new ConfigWriter();
				try {
					instance.SetLogFile (value);
					if (value != null)
						NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration (nlog.config);
					else
						NLog.LogManager.Configuration = null;
					return;
				} catch (UnauthorizedAccessException) {
					if (RemotingServices.IsTransparentProxy (instance))
						throw;
				}

				// create instance in elevated process
				ChannelServices.RegisterChannel (new IpcClientChannel(), false);
				// The GUID makes the event (#1), mutex (#2) and IPC port names unique to this run.
				// It is passed to the helper so both sides open the same objects.
				string id = Guid.NewGuid().ToString();
				string exe = new Uri (Assembly.GetEntryAssembly().CodeBase).LocalPath;

				elevated_instance_ready = new EventWaitHandle (false, EventResetMode.AutoReset, id + "#1");
				// The mutex is created already owned and is never released, so the helper's wait
				// ends only when this process exits and the mutex is abandoned.
				parent_alive = new Mutex (true, id + "#2");

				try {
					string user = WindowsIdentity.GetCurrent().User.Value;
					// If starting the elevated process throws, the named handles are closed and
					// the exception goes to the caller.
					elevated = Process.Start (new ProcessStartInfo (exe, "elevation-helper " + id + " " + user) {
						Verb = "runas",
						CreateNoWindow = true,
					});
				} catch {
					elevated_instance_ready.Close();
					parent_alive.Close();
					throw;
				}

				Console.WriteLine ("process started, pid={0}", elevated.Id);

				// Blocks until the helper has marshaled its object and set the event, so the proxy
				// below has an object to connect to.
				elevated_instance_ready.WaitOne();
				instance = Activator.GetObject (typeof (ConfigWriter), client_url (id)) as ConfigWriter;
				instance.SetLogFile (value);

				if (value != null)
					NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration (nlog.config);
				else
					NLog.LogManager.Configuration = null;
			}
		}

		static string client_url (string id)
		{
			return string.Format ("ipc://olemanagerfx#{0}/instance", id);
		}

		static string server_portname (string id)
		{
			return string.Format ("olemanagerfx#{0}", id);
		}

		static string parent_account (string id)
		{
			var args = Environment.GetCommandLineArgs();
			// The search starts at index 1 to skip the program path. The SID that follows the id
			// is translated into an account name, which the server channel takes as its only
			// authorized group.
			int i = Array.IndexOf (args, id, 1);
			if (i < 0 || i + 1 >= args.Length)
				throw new ArgumentException ("missing user for elevation helper");
			var sid = new SecurityIdentifier (args[i + 1]);
			return ((NTAccount)sid.Translate (typeof (NTAccount))).Value;
		}

		static void RunElevationHelper (string id)
		{
			try {
				var group = parent_account (id);
				var remote = new BinaryServerFormatterSinkProvider();
				remote.TypeFilterLevel = TypeFilterLevel.Low;
				ChannelServices.RegisterChannel (new IpcServerChannel (
					new Hashtable {
						{ "portName", server_portname (id) },
						{ "authorizedGroup", group }
					},
					remote
				), false);
				RemotingServices.Marshal (new ConfigWriter(), "instance");
				var ready = EventWaitHandle.OpenExisting (id + "#1");
				var alive = Mutex.OpenExisting (id + "#2");
				ready.Set();
				alive.WaitOne();
			} catch (AbandonedMutexException) {
				// The parent owned it, that means it has exited. (The OS abandons the mutex when releasing the handle.) We're done.
			} catch (Exception e) {
				Console.WriteLine ("fatal error: {0}", e);
			}
			Console.WriteLine ("exiting");
		}

		/// <summary>
		/// When the arguments hold elevation-helper followed by an id, this process serves as the
		/// helper and then exits with code 0 instead of going on. Otherwise it returns and normal
		/// start-up continues.
		/// </summary>
		internal static void TryRunElevationHelper()
		{
			var args = Environment.GetCommandLineArgs();
			int i = Array.IndexOf (args, "elevation-helper", 1);
			if (i >= 0 && i + 1 < args.Length) {
				RunElevationHelper (args[i + 1]);
				Environment.Exit (0);
			}
		}
	}
}
