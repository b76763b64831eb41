using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeldeRa
{
	// The manual-update window: a status line, a progress bar and a Cancel button.
	// Program drives it from its own thread through Invoke with the delegates below.
	public class Progress : Form
	{
		public Action<string> updateTextDelegate;
		public Action<int> updateDelegate;
		public Action<string> alertDelegate;
		public Func<string, DialogResult> alertYNDelegate;
		public Action endUIDelegate;

		private Label status = new Label();
		private ProgressBar progressBar = new ProgressBar();
		private Button cancelButton = new Button();

		public Progress()
		{
			Text = "MeldeRa";
			ClientSize = new Size(360, 100);
			status.SetBounds(10, 10, 340, 20);
			progressBar.SetBounds(10, 35, 340, 20);
			cancelButton.SetBounds(275, 65, 75, 25);
			cancelButton.Text = "Cancel";
			// Sets the window's DialogResult, which Program's download loop reads.
			cancelButton.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { status, progressBar, cancelButton });

			updateTextDelegate = text => status.Text = text;
			updateDelegate = percent => progressBar.Value = percent;
			alertDelegate = text => MessageBox.Show(this, text, Text, MessageBoxButtons.OK);
			alertYNDelegate = text => MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo);
			endUIDelegate = Close;

			// Program invokes as soon as the window exists, so the handle is made here.
			CreateHandle();
		}

		// Shows the window and runs its message loop until endUIDelegate closes it.
		public void Run()
		{
			Application.Run(this);
		}
	}
}
