/*
 * Shows a fixed-size modal dialog that asks whether stack traces may go into the archive before
 * collection starts. The caller shows it, checks for OK, then reads the choice through
 * IncludeStackTraces. The checkbox is the only state kept after the constructor.
 */
using System.Drawing;
using System.Windows.Forms;

using Diagnostic.Properties;

namespace Diagnostic
{
	/// <summary>The options asked from the user before collecting.</summary>
	internal sealed class OptionsForm : Form
	{
		private readonly CheckBox stackTracesCheckbox;

		public OptionsForm()
		{
			this.Text = Strings.WindowTitle;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new Size(460, 150);
			Font = SystemFonts.MessageBoxFont;
			var description = new Label
			{
				AutoSize = false,
				Location = new Point(12, 12),
				Size = new Size(436, 50),
				Text = Strings.DescriptionLabel
			};
			// Unchecked by default, so stack traces stay out unless the user opts in.
			stackTracesCheckbox = new CheckBox
			{
				AutoSize = false,
				Location = new Point(12, 66),
				Size = new Size(436, 36),
				Checked = false,
				Text = Strings.StackTracesCheckbox,
			};
			var ok = new Button
			{
				Text = Strings.CollectButton,
				DialogResult = DialogResult.OK,
				Location = new Point(272, 112),
				Size = new Size(85, 27),
			};
			var cancel = new Button
			{
				Text = Strings.CancelButton,
				DialogResult = DialogResult.Cancel,
				Location = new Point(363, 112),
				Size = new Size(85, 27),
			};
			// Each button's DialogResult closes the dialog, and AcceptButton and CancelButton bind
			// Enter and Esc to them, so no click handlers are needed.
			this.Controls.AddRange(new Control[] { description, stackTracesCheckbox, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// Whether stack traces go into the archive. The user decides what goes to the archive.
		/// </summary>
		public bool IncludeStackTraces
		{
			// Valid only while the form is alive, so the caller reads it before disposing the
			// dialog.
			get { return stackTracesCheckbox.Checked; }
		}
	}
}
