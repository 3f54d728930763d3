using System;
using System.Windows.Forms;

namespace QCImage
{
	/// <summary>
	/// Lets the user pick the marker picture to put on the image
	/// </summary>
	public class OverlayChooser : Form
	{
		public string selected_image = "";

		public OverlayChooser() { throw new NotImplementedException("#8"); }
	}
}
