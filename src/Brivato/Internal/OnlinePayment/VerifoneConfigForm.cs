using System.Drawing;
using System.Windows.Forms;

namespace Brivato.Internal.OnlinePayment
{
	/// <summary>
	/// Settings of a terminal on a serial port: the port (empty: found by the driver) and the bit rate.
	/// </summary>
	class VerifoneConfigForm : Form, ITerminalConfig
	{
		readonly TextBox port = new TextBox { Location = new Point(120, 12), Width = 120 };
		readonly TextBox bitrate = new TextBox { Location = new Point(120, 42), Width = 120 };

		public VerifoneConfigForm()
		{
			Text = "Платёжный терминал";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ClientSize = new Size(260, 110);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(84, 76) };
			var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(168, 76) };
			Controls.AddRange(new Control[] {
				new Label { Text = "Порт", Location = new Point(12, 15), AutoSize = true }, port,
				new Label { Text = "Скорость", Location = new Point(12, 45), AutoSize = true }, bitrate, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public TerminalConfig TerminalConfig
		{
			get
			{
				int rate;
				return new TerminalConfig { Port = port.Text == "" ? null : port.Text, Bitrate = int.TryParse(bitrate.Text, out rate) ? rate : (int?)null };
			}
			set
			{
				port.Text = value?.Port ?? "";
				bitrate.Text = value?.Bitrate?.ToString() ?? "";
			}
		}
	}

	/// <summary>
	/// The ECRCommX terminal takes the same settings.
	/// </summary>
	class ECRCommXConfigForm : VerifoneConfigForm
	{
	}
}
