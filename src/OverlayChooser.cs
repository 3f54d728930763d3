/*
 * Modal dialog that lists the file names in the markers folder under the startup directory and
 * preselects the first one. OK, by click or by Enter, stores the full path of the selected file in
 * selected_image for the caller to read after the dialog closes. Cancel, Escape or an empty list
 * leave selected_image as the empty string.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QCImage
{
	/// <summary>
	/// Lets the user pick the marker picture to put on the image
	/// </summary>
	public class OverlayChooser : Form
	{
		public string selected_image = "";
		private string folder = Path.Combine(Application.StartupPath, "markers");	// the picture is opened by GDI+: no Windows path
		private ListBox list = new ListBox();

		public OverlayChooser()
		{
			Text = Viewport.mLocalizer.Format("Add Marker");
			ClientSize = new Size(250, 200);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			list.SetBounds(10, 10, 230, 145);
			// Directory.GetFiles throws DirectoryNotFoundException when the folder is missing, so
			// construction fails. The names are listed in the order the file system returns them.
			foreach (string file in Directory.GetFiles(folder))
				list.Items.Add(Path.GetFileName(file));
			if (list.Items.Count > 0)
				list.SelectedIndex = 0;
			Button ok = new Button();
			ok.Text = Viewport.mLocalizer.Format("OK");
			ok.SetBounds(84, 165, 75, 25);
			ok.DialogResult = DialogResult.OK;
			ok.Click += delegate { if (list.SelectedItem != null) selected_image = Path.Combine(folder, (string)list.SelectedItem); };
			Button cancel = new Button();
			cancel.Text = Viewport.mLocalizer.Format("Cancel");
			cancel.SetBounds(165, 165, 75, 25);
			cancel.DialogResult = DialogResult.Cancel;
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.AddRange(new Control[] { list, ok, cancel });
		}
	}
}
