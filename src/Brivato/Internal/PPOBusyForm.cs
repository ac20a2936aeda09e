using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Brivato.Internal
{
	/// <summary>
	/// The status dialog shown while the register works on a call: a small window with the call's
	/// description, run on a thread of its own until the call ends or HideNow closes it.
	/// </summary>
	class PPOBusyForm : Form
	{
		static volatile PPOBusyForm current;

		PPOBusyForm(string text)
		{
			Text = "РРО";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ControlBox = false;
			ShowInTaskbar = false;
			TopMost = true;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(320, 60);
			Controls.Add(new Label { Text = text + "...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
		}

		/// <summary>
		/// Shows the text until the returned context is disposed.
		/// </summary>
		public static IDisposable CreateContext(string text) => CreateContext(text, null);

		/// <summary>
		/// While status dialogs are on, shows the [Description] of the method a call runs, owned by
		/// the caller's ParentWindow; otherwise, or for a method without one, shows nothing.
		/// </summary>
		public static IDisposable CreateContext(maria_internal target, MethodInfo m)
		{
			if (!target._showStatusDialogs || m is StubMethodInfo)
				return null;
			var description = m.GetAttribute<DescriptionAttribute>();
			return description == null ? null : CreateContext(description.Description, (Win32Window)target.ParentWindow);
		}

		static IDisposable CreateContext(string text, IWin32Window owner)
		{
			// A context opened while the dialog already shows (Init inside InitEx) keeps that one.
			if (current != null)
				return null;
			var form = new PPOBusyForm(text);
			var shown = new ManualResetEvent(false);
			form.Shown += (o, e) => shown.Set();
			var thread = new Thread(() =>
			{
				if (owner != null)
					form.Show(owner);
				Application.Run(form);
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			shown.WaitOne();
			current = form;
			return new context(form);
		}

		public static void HideNow()
		{
			current?.close();
		}

		void close()
		{
			if (current == this)
				current = null;
			try
			{
				// Hidden first: a window only closed as its thread's loop ends can stay on the screen.
				if (!IsDisposed)
					Invoke((Action)(() => { Hide(); Close(); }));
			}
			catch (ObjectDisposedException) { }
			catch (InvalidOperationException) { }
		}

		sealed class context : IDisposable
		{
			readonly PPOBusyForm form;
			public context(PPOBusyForm form) { this.form = form; }
			public void Dispose() { form.close(); }
		}
	}
}
