// Stand-in for the maker's Pacsgear.DicomLib ImageDetails dialog: lists a DICOM object's elements,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Pacsgear.DicomLib
{
    public class ImageDetails : Form
    {
        private static readonly string[] BinaryVRs = { "OB", "OW", "OF", "OD", "OL" };
        private ListView list = new ListView();

        /// <summary>One row per element (tag, VR, value), in tag order so the meta group comes first;
        /// sequence items indented below their sequence; all false leaves the private (odd-group) elements out.</summary>
        public ImageDetails(DicomObject dicomObject, bool all)
        {
            Text = "Image Details";
            ClientSize = new Size(640, 520);
            StartPosition = FormStartPosition.CenterParent;
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Columns.Add("Tag", 150);
            list.Columns.Add("VR", 40);
            list.Columns.Add("Value", 430);
            AddRows(dicomObject, all, "");
            Button close = new Button();
            close.Text = "Close";
            close.Dock = DockStyle.Bottom;
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            Controls.Add(list);
            Controls.Add(close);
        }

        private void AddRows(DicomObject o, bool all, string indent)
        {
            foreach (DicomElement el in o.elements.Values)
            {
                if (!all && el.group % 2 == 1)
                    continue;
                string value = el.items != null ? el.items.Count + " item(s)" : Show(el);
                list.Items.Add(new ListViewItem(new string[] { indent + string.Format("({0:X4},{1:X4})", el.group, el.element), el.vr, value }));
                if (el.items != null)
                    foreach (object item in el.items)
                    {
                        list.Items.Add(new ListViewItem(new string[] { indent + "  (FFFE,E000)", "", item is byte[] ? Shorten((byte[])item) : "" }));
                        if (item is DicomObject)
                            AddRows((DicomObject)item, all, indent + "    ");
                    }
            }
        }

        // text as it reads; binary values (and implicit-VR values that are not text) as their first bytes
        private static string Show(DicomElement el)
        {
            if (el.raw != null && el.text == null && (Array.IndexOf(BinaryVRs, el.vr) >= 0 ||
                (el.vr == "UN" && Array.Exists(el.raw, c => c < 0x20 && c != 0 && c != 0x1B && c != 0x0D && c != 0x0A && c != 0x09))))
                return Shorten(el.raw);
            return el.Text();
        }

        private static string Shorten(byte[] b)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < b.Length && i < 16; i++)
                s.Append(b[i].ToString("x2")).Append(i + 1 < b.Length ? "\\" : "");
            if (b.Length > 16)
                s.Append("... (" + b.Length + " bytes)");
            return s.ToString();
        }
    }
}
