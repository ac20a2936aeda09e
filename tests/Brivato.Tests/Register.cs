using System;
using Xunit;

namespace Brivato.Tests
{
	/// <summary>
	/// The register stand-in, started on a free port of 127.0.0.1 for one test class.
	/// </summary>
	public sealed class Register : IDisposable
	{
		public readonly EkkrDevice.Device Device = new EkkrDevice.Device();

		public Register() { Device.Start(); }

		public string Address => "127.0.0.1:" + Device.Port;

		/// <summary>
		/// A start class as a host creates it, connected to the stand-in, with error boxes off.
		/// </summary>
		public T Connect<T>() where T : Internal.ApplicationBase, new()
		{
			var app = new T { ShowErrorMessages = 0 };
			if (app.Init(Address) != 1)
				throw new InvalidOperationException(app.LastErrorMessage);
			return app;
		}

		public void Dispose() { Device.Stop(); }
	}

	/// <summary>
	/// The test classes that change what the whole process shares (NLog's configuration, the
	/// display, forms) run alone, after the others.
	/// </summary>
	[CollectionDefinition("Alone", DisableParallelization = true)]
	public class Alone { }
}
