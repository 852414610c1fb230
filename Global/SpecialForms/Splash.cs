using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Global.SpecialForms
{
	/// <summary>
	/// A small borderless window with a text, shown on its own UI thread so it paints while the creating
	/// thread is busy; <see cref="Dispose"/> closes it.
	/// </summary>
	public sealed class Splash : IDisposable
	{
		private readonly Thread thread;
		private Form form;

		public Splash(string text, bool topMost)
		{
			var shown = new ManualResetEvent(false);
			thread = new Thread(() =>
			{
				form = new Form
				{
					FormBorderStyle = FormBorderStyle.None,
					StartPosition = FormStartPosition.CenterScreen,
					ShowInTaskbar = false,
					TopMost = topMost,
					ClientSize = new Size(320, 80),
				};
				form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter });
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			shown.WaitOne(5000);
		}

		public void Dispose()
		{
			var f = form;
			if (f != null && f.IsHandleCreated)
				try { f.Invoke((Action)f.Close); } catch (Exception) { /* already closed */ }
			thread.Join(5000);
		}
	}
}
