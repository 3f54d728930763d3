/*
 * Shows the DICOM files named on the command line in a QCImage Viewport inside one window. Main
 * reads the flags into a QC switch, an optional password and a file list, then runs the form. The
 * form wires up the viewport events: menu clicks are printed, a GSPS load turns on GSPS drawing,
 * and each image load tries to assign a waveform.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QCImage;

namespace QCImageExample
{
    /// <summary>
    /// The example host: one form holding a Viewport that shows the DICOM files named on the command line.
    /// Usage: QCImageExample.exe [--qc] [--password P] file.dcm ...
    /// </summary>
    public class ViewerForm : Form
    {
        private readonly Viewport viewport;

        public ViewerForm(string[] files, bool qc, string password)
        {
            Text = "QCImage";
            ClientSize = new Size(800, 800);
            viewport = new Viewport(ClientSize, true);
            viewport.Dock = DockStyle.Fill;
            if (qc)
                viewport.QCMode = 1;
            viewport.VPmenuItemClicked += (v, menuItem, extra) => Console.WriteLine(menuItem);
            viewport.LoadGSPS += sender => viewport.DrawGSPS = true;
            viewport.VPImageLoaded += sender => AssignWaveform();
            Controls.Add(viewport);
            if (files.Length > 0)
                Load += (sender, e) =>
                {
                    // the viewer refreshes itself from its loading thread: start once the window exists
                    viewport.Init(files, password);
                    viewport.ContinueLoading();
                    AssignWaveform();
                };
        }

        /// <summary>
        /// Takes the first unassigned waveform only while none is set, so repeated calls never
        /// replace one already chosen; an empty list leaves it null.
        /// </summary>
        private void AssignWaveform()
        {
            if (viewport.waveform == null && viewport.waveforms_unassigned.Count > 0)
                viewport.waveform = (QCImage.Image)viewport.waveforms_unassigned[0];
        }

        [STAThread]
        public static void Main(string[] args)
        {
            bool qc = false;
            string password = null;
            List<string> files = new List<string>();
            // A trailing "--password" with no value after it fails the bounds check and is added
            // as a file name.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--qc")
                    qc = true;
                else if (args[i] == "--password" && i + 1 < args.Length)
                    password = args[++i];
                else
                    files.Add(args[i]);
            }
            Application.EnableVisualStyles();
            Application.Run(new ViewerForm(files.ToArray(), qc, password));
        }
    }
}
