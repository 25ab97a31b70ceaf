using System.Threading;
using System.Windows.Forms;

namespace Wave.Utilities
{
	/// <summary>
	/// A small window with a running progress bar, saying whether keys are being archived or
	/// restored. It runs on a thread of its own, so it stays responsive while the work runs on the
	/// caller's thread.
	/// </summary>
	public class ProgressBarForm : Form
	{
		private static ProgressBarForm form = null;

		private ProgressBarForm(bool isArchiving)
		{
			Text = isArchiving ? "Archiving keys" : "Restoring keys";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new System.Drawing.Size(320, 60);
			ProgressBar bar = new ProgressBar();
			bar.Style = ProgressBarStyle.Marquee;
			bar.Dock = DockStyle.Bottom;
			Label label = new Label();
			label.Text = Text + "...";
			label.Dock = DockStyle.Fill;
			label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			Controls.Add(label);
			Controls.Add(bar);
		}

		public static void ShowProgressBar(bool isArchiving)
		{
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread t = new Thread(delegate()
			{
				form = new ProgressBarForm(isArchiving);
				form.Shown += delegate { shown.Set(); };
				Application.Run(form);
			});
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Start();
			shown.WaitOne();
		}

		public static void CloseForm()
		{
			if (form != null)
			{
				form.Invoke(new MethodInvoker(form.Close));
				form = null;
			}
		}
	}
}
