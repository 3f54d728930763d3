using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;
using System.IO;
using System.Diagnostics.Contracts;
using System.Xml;
using System.Text.RegularExpressions;
using Pacsgear.DicomLib;

namespace QCImage
{
    public partial class Viewport : PictureBox
    {
        private void presetsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tp = (ToolStripMenuItem)sender;
            string preset = (string)tp.Tag;
            if (preset == null)
            {
                ColorPalette ncp = img.bm.Palette;
                for (int i = 0; i < ncp.Entries.Length; i++)
                    ncp.Entries[i] = Color.FromArgb(i, i, i);
                this.Palette = ncp;
                Invalidate(false);
                if (wlChanged != null)
                    wlChanged(this, img.m_window, img.m_level);
                return;
            }
            else if ((preset != null) && !preset.StartsWith("<") && preset.Contains("/"))
            {
                string[] twoVals = ((string)tp.Tag).Split(new char[] { '/' }, 2);
                if (img != null)
                {
                    img.SetPresentation(this);
                    img.SetWindowLevel(twoVals[0], twoVals[1], img.m_rescale_intercept.ToString(), img.m_rescale_slope.ToString());
                    img.bm = img.GetBitmap(img.m_window, img.m_level, true);
                    Invalidate(false);
                    Update();
                    ApplyWindowLevelToAllSlices(img);
                    if (wlChanged != null)
                        wlChanged(this, img.m_window, img.m_level);
                }
            }
            else
            {
                Bitmap thumb = new Bitmap(1, 1, PixelFormat.Format8bppIndexed);
                ColorPalette cp = thumb.Palette;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(preset);
                XmlElement rt = doc.DocumentElement;

                int[] rv = new int[256];
                int[] gv = new int[256];
                int[] bv = new int[256];
                foreach (XmlNode n in rt.SelectNodes("//LUT/COMPONENT"))
                {
                    XmlNode compnode = n.Attributes.GetNamedItem("name");
                    string[] numSet = Regex.Replace(n.InnerText, @"\s", "").Split(',');
                    if (compnode.Value == "R")
                        for (int i = 0; i < Math.Min(256, numSet.Length); i++)
                            rv[i] = QCImage.Image.atoi(numSet[i]);
                    if (compnode.Value == "G")
                        for (int i = 0; i < Math.Min(256, numSet.Length); i++)
                            gv[i] = QCImage.Image.atoi(numSet[i]);
                    if (compnode.Value == "B")
                        for (int i = 0; i < Math.Min(256, numSet.Length); i++)
                            bv[i] = QCImage.Image.atoi(numSet[i]);
                }
                for (int i = 0; i < cp.Entries.Length; i++)
                {
                    cp.Entries[i] = Color.FromArgb(rv[i], gv[i], bv[i]);
                }
                this.Palette = cp;
                Invalidate(false);
                if (wlChanged != null)
                    wlChanged(this, -1, -1);
            }
        }

        public void loadOrigToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ArrayList orig = new ArrayList();
            int w;
            int c;

            for (int k = 0; k < imgs.Count; k++)
            {
                if ((((Image)imgs[k]).m_location != null) && (((Image)imgs[k]).frame_index == 0))
                    orig.Add(((Image)imgs[k]).m_location);
            }
            use_compressed = false;
            ReplaceImage(0);
            pbar = new ProgressIndicator(0, orig.Count, 1);
            m_size = 0;
            w = (int)Math.Round(img.m_window * img.m_rescale_slope);
            c = (int)Math.Round(img.m_level * img.m_rescale_slope + img.m_rescale_intercept);
            Init((string[])orig.ToArray(typeof(string)), null, w, c, img.enc_pswd);
            ContinueLoading();
            if (VPFullFidelityLoaded != null)
                VPFullFidelityLoaded(this);

        }
        private void dumpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem i = (ToolStripMenuItem)sender;
            if ((i.Tag != null) && !(i.Tag is Viewport) )
            {
                try
                {
                    VPmenuItemClicked(i.Tag, "Image Details", null);
                }
                catch { }
                return;
            }
            else
            {
                DisplayImageDetails(true);
            }
        }
        private void TransparencyStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem m = (ToolStripMenuItem)sender;
            m_transparency = (float)m.Tag;
            Invalidate();
            Update();
        }

        public void DisplayImageDetails(bool all)
        {
            if (img != null)
            {
                using (ImageDetails d = new ImageDetails(img.DO, all))
                    d.ShowDialog(this);
            }
            else
            {
                VPmenuItemClicked(this, "Image Details", null);
            }
        }
        public void DisplayEditImageDetails(bool all)
        {
            try
            {
                VPmenuItemClicked(this, "Edit Image Details", null);
            }
            catch { }
        }
        private void videoEditMenuItem_Click(object sender, EventArgs e)
        {
           ToolStripMenuItem i = (ToolStripMenuItem )sender;
           VPmenuItemClicked(i.Tag, i.Name, null);
        }
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            LocalizeMenuItems(contextMenuStrip1.Items);
            loadOrigToolStripMenuItem.Visible = img != null && img.loaded_compressed;
            if (VPmenuOpening != null)
                VPmenuOpening(this, e);
        }
        private void LocalizeMenuItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                if (string.IsNullOrEmpty(item.Text) && !string.IsNullOrEmpty(item.Name))
                    item.Text = mLocalizer.Format(item.Name);
                if (item is ToolStripMenuItem)
                    LocalizeMenuItems(((ToolStripMenuItem)item).DropDownItems);
            }
        }
        private void resetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Reset();
        }
        private void windowLevelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_WL;
        }
        private void zoomToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_ZOOM;
        }
        private void panToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_PAN;
        }
        private void cineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Cine();
        }
        private void measureLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MEASURE_LINE;
        }
        private void measurePtToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MEASURE_POINT;
        }
        private void measureAngleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MEASURE_ANGLE;
        }
        private void measureCobbAngleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MEASURE_COBBANGLE;
        }
        private void measureROIToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MEASURE_ROI;
        }
        private void maskToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_MASK;
        }
        private void shutterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_SHUTTER;
        }
        private void reassignToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tool = ToolType.TOOL_REASSIGN;
        }
        private void rotate90ToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            transform = RotateFlipType.Rotate90FlipNone;
        }
        private void rotate270ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            transform = RotateFlipType.Rotate270FlipNone;
        }
        private void rotate180ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            transform = RotateFlipType.Rotate180FlipNone;
        }
        private void flipToolStripMenuItem_Click(object sender, EventArgs e)
        {
            transform = RotateFlipType.RotateNoneFlipX;
        }
        private void flipVerticalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            transform = RotateFlipType.Rotate180FlipX;
        }
        private void invertColorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Invert();
        }
        private void toggleTextToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Viewport_KeyDown(this, new KeyEventArgs(Keys.A));
        }
        private void toggleScoutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Viewport_KeyDown(this, new KeyEventArgs(Keys.S));
        }
        private void deleteImageToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void copySeriesToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void deleteSeriesToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void reconcileSeriesToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void splitSeriesToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void editImgToolStripMenuItem_Click(object sender, EventArgs e) { DisplayEditImageDetails(true); }
        private void qcsaveWLToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void qcsavemodsToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void validateToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void exportImageJPGToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "JPEG (*.jpg)|*.jpg";
            if (img != null && d.ShowDialog(this) == DialogResult.OK)
                ExportJPEG(img, d.FileName);
        }
        private void exportSeriesJPGToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog d = new FolderBrowserDialog();
            if (d.ShowDialog(this) == DialogResult.OK)
                for (int i = 0; i < imgs.Count; i++)
                    ExportJPEG((QCImage.Image)imgs[i], Path.Combine(d.SelectedPath, (i + 1).ToString("0000") + ".jpg"));
        }
        private void exportImageDCMToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "DICOM (*.dcm)|*.dcm";
            if (img != null && d.ShowDialog(this) == DialogResult.OK)
                img.DO.Write(d.FileName);
        }
        private void exportSeriesDCMToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog d = new FolderBrowserDialog();
            if (d.ShowDialog(this) == DialogResult.OK)
                ExportSeriesDICOM(d.SelectedPath);
        }
        private void printToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (PrintDialog d = new PrintDialog())
            using (d.Document = new System.Drawing.Printing.PrintDocument())
            {
                d.Document.PrintPage += printDocument_PrintPage;
                if (img != null && d.ShowDialog(this) == DialogResult.OK)
                    d.Document.Print();
            }
        }
        private void printDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs pe)
        {   // drawn at 300 dpi (the margins are in 1/100 inch), then placed: Mono's printer graphics measure text wrongly
            using (Bitmap b = PaintOffScreen(img, new Size(pe.MarginBounds.Width * 3, pe.MarginBounds.Height * 3)))
                pe.Graphics.DrawImage(b, pe.MarginBounds);
        }
        private void dicomprintToolStripMenuItem_Click(object sender, EventArgs e) { HandToHost(sender); }
        private void HandToHost(object sender)
        {
            try
            {
                VPmenuItemClicked(this, ((ToolStripItem)sender).Name, null);
            }
            catch { }
        }
        // one file per object: the frames of a multi-frame object share its DO
        public void ExportSeriesDICOM(string folder)
        {
            for (int i = 0; i < imgs.Count; i++)
                if (((QCImage.Image)imgs[i]).frame_index == 0)
                    ((QCImage.Image)imgs[i]).DO.Write(Path.Combine(folder, (i + 1).ToString("0000") + ".dcm"));
        }
        // the image as the viewer shows it, at the size of its bitmap or, when larger, of its cell on the screen
        // (so that its text reads as there); GDI+ writes the file: no Windows path
        public void ExportJPEG(QCImage.Image im, string file)
        {
            Bitmap bm = im.GetBitmap();
            Rectangle c = get_cell_client_rect(0);
            float f = Math.Max(1f, Math.Min((float)c.Width / bm.Width, (float)c.Height / bm.Height));
            using (Bitmap b = PaintOffScreen(im, new Size((int)(bm.Width * f), (int)(bm.Height * f))))
                b.Save(file, ImageFormat.Jpeg);
        }
        // one image painted through the viewer's own drawing into a picture of that size; the screen keeps its cell
        private Bitmap PaintOffScreen(QCImage.Image im, Size sz)
        {
            Bitmap b = new Bitmap(sz.Width, sz.Height);
            Rectangle cell = cells[0];
            cells[0] = new Rectangle();
            using (Graphics g = Graphics.FromImage(b))
            {
                g.FillRectangle(Brushes.Black, 0, 0, sz.Width, sz.Height);
                PaintOneImage(this, g, 0, im, new Rectangle(Point.Empty, sz), true);
            }
            cells[0] = cell;
            return b;
        }
        //
        // Clean up any resources being used.
        //
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();

            }
            Cleanup();
            m_tool = ToolType.TOOL_NONE;
            UnRegisterEvents();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.resetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.windowLevelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.zoomToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measureLineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measurePtToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measureAngleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measureCobbAngleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measureROIToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.maskToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shutterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reassignToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.transformsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rotate90ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rotate270ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rotate180ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.flipToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.flipVerticalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.invertColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.layoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.x1ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.x2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.x3ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toggleTextToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PresentationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toggleScoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadOrigToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.presetsMenuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dumpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.qcStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.transparencyStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteImageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copySeriesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteSeriesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reconcileSeriesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitSeriesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editImageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.validateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.gliffToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.textToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.qcsavewlToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.qcsavemodsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportImageJPGToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportSeriesJPGToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportImageDCMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportSeriesDCMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dicomprintToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.p0TransparentStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.p25TransparentStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.p50TransparentStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.p75TransparentStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.p100TransparentStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.resetToolStripMenuItem,
            this.openFileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.transformsToolStripMenuItem,
            this.layoutToolStripMenuItem,
            this.toggleTextToolStripMenuItem,
            this.PresentationToolStripMenuItem,
            this.toggleScoutToolStripMenuItem,
            this.presetsMenuToolStripMenuItem,
            this.dumpToolStripMenuItem,
            this.transparencyStripMenuItem,
            new System.Windows.Forms.ToolStripSeparator(), 
            this.exportToolStripMenuItem,
            this.printToolStripMenuItem,
            this.loadOrigToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(143, 158);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // resetToolStripMenuItem
            // 
            this.resetToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.resetToolStripMenuItem.Name = "Reset";
            this.resetToolStripMenuItem.Click += new System.EventHandler(this.resetToolStripMenuItem_Click);
            // 
            // openFileToolStripMenuItem
            // 
            this.openFileToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.openFileToolStripMenuItem.Name = "Open File";
            this.openFileToolStripMenuItem.Visible = false;
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.windowLevelToolStripMenuItem,
            this.zoomToolStripMenuItem,
            this.panToolStripMenuItem,
            this.cineToolStripMenuItem,
            this.measureLineToolStripMenuItem,
            this.measurePtToolStripMenuItem,
            this.measureAngleToolStripMenuItem,
            this.measureCobbAngleToolStripMenuItem,
            this.measureROIToolStripMenuItem,
            this.invertColorToolStripMenuItem});
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.toolsToolStripMenuItem.Name = "Tools";
            // 
            // windowLevelToolStripMenuItem
            // 
            this.windowLevelToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.windowLevelToolStripMenuItem.Name = "Window/Level";
            this.windowLevelToolStripMenuItem.Click += new System.EventHandler(this.windowLevelToolStripMenuItem_Click);
            this.windowLevelToolStripMenuItem.ShortcutKeyDisplayString = "W";
            // 
            // zoomToolStripMenuItem
            // 
            this.zoomToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.zoomToolStripMenuItem.Name = "Zoom";
            this.zoomToolStripMenuItem.Click += new System.EventHandler(this.zoomToolStripMenuItem_Click);
            this.zoomToolStripMenuItem.ShortcutKeyDisplayString = "Z";
            // 
            // panToolStripMenuItem
            // 
            this.panToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.panToolStripMenuItem.Name = "Pan";
            this.panToolStripMenuItem.Click += new System.EventHandler(this.panToolStripMenuItem_Click);
            this.panToolStripMenuItem.ShortcutKeyDisplayString = "P";
            // 
            // cineToolStripMenuItem
            // 
            this.cineToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.cineToolStripMenuItem.Name = "Cine";
            this.cineToolStripMenuItem.Click += new System.EventHandler(this.cineToolStripMenuItem_Click);
            this.cineToolStripMenuItem.ShortcutKeyDisplayString = "C";
            // 
            // measureLineToolStripMenuItem
            // 
            this.measureLineToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.measureLineToolStripMenuItem.Name = "Measure";
            this.measureLineToolStripMenuItem.Click += new System.EventHandler(this.measureLineToolStripMenuItem_Click);
            this.measureLineToolStripMenuItem.ShortcutKeyDisplayString = "M";
            // 
            // measurePtToolStripMenuItem
            // 
            this.measurePtToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.measurePtToolStripMenuItem.Name = "Measure Pixel";
            this.measurePtToolStripMenuItem.Click += new System.EventHandler(this.measurePtToolStripMenuItem_Click);
            this.measurePtToolStripMenuItem.ShortcutKeyDisplayString = "N";
            // 
            // measureAngleToolStripMenuItem
            // 
            this.measureAngleToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.measureAngleToolStripMenuItem.Name = "Measure Angle";
            this.measureAngleToolStripMenuItem.Click += new System.EventHandler(this.measureAngleToolStripMenuItem_Click);
            this.measureAngleToolStripMenuItem.ShortcutKeyDisplayString = "V";
            // 
            // measureCobbAngleToolStripMenuItem
            // 
            this.measureCobbAngleToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.measureCobbAngleToolStripMenuItem.Name = "Measure Cobb Angle";
            this.measureCobbAngleToolStripMenuItem.Click += new System.EventHandler(this.measureCobbAngleToolStripMenuItem_Click);
            this.measureCobbAngleToolStripMenuItem.ShortcutKeyDisplayString = "B";
            // 
            // measureROIToolStripMenuItem
            // 
            this.measureROIToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.measureROIToolStripMenuItem.Name = "Measure ROI";
            this.measureROIToolStripMenuItem.Click += new System.EventHandler(this.measureROIToolStripMenuItem_Click);
            this.measureROIToolStripMenuItem.ShortcutKeyDisplayString = "O";
            // 
            // transformsToolStripMenuItem
            // 
            this.transformsToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.transformsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.rotate90ToolStripMenuItem,
            this.rotate270ToolStripMenuItem,
            this.rotate180ToolStripMenuItem,
            this.flipToolStripMenuItem,
            this.flipVerticalToolStripMenuItem});
            this.transformsToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.transformsToolStripMenuItem.Name = "Flip/Rotate";
            // 
            // rotate90ToolStripMenuItem
            // 
            this.rotate90ToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.rotate90ToolStripMenuItem.Name = "Rotate Right 90";
            this.rotate90ToolStripMenuItem.Click += new System.EventHandler(this.rotate90ToolStripMenuItem_Click_1);
            // 
            // rotate270ToolStripMenuItem
            // 
            this.rotate270ToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.rotate270ToolStripMenuItem.Name = "Rotate Left 90";
            this.rotate270ToolStripMenuItem.Click += new System.EventHandler(this.rotate270ToolStripMenuItem_Click);
            // 
            // rotate180ToolStripMenuItem
            // 
            this.rotate180ToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.rotate180ToolStripMenuItem.Name = "Rotate 180";
            this.rotate180ToolStripMenuItem.Click += new System.EventHandler(this.rotate180ToolStripMenuItem_Click);
            // 
            // flipToolStripMenuItem
            // 
            this.flipToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.flipToolStripMenuItem.Name = "Flip Horizontal";
            this.flipToolStripMenuItem.Click += new System.EventHandler(this.flipToolStripMenuItem_Click);
            // 
            // flipVerticalToolStripMenuItem
            // 
            this.flipVerticalToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.flipVerticalToolStripMenuItem.Name = "Flip Vertical";
            this.flipVerticalToolStripMenuItem.Click += new System.EventHandler(this.flipVerticalToolStripMenuItem_Click);
            // 
            // invertColorToolStripMenuItem
            // 
            this.invertColorToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.invertColorToolStripMenuItem.Name = "Invert";
            this.invertColorToolStripMenuItem.Click += new System.EventHandler(this.invertColorToolStripMenuItem_Click);
            this.invertColorToolStripMenuItem.ShortcutKeyDisplayString = "I";
            // 
            // layoutToolStripMenuItem
            // 
            this.layoutToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.x1ToolStripMenuItem,
            this.x2ToolStripMenuItem,
            this.x3ToolStripMenuItem});
            this.layoutToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.layoutToolStripMenuItem.Name = "Layout";
            // 
            // x1ToolStripMenuItem
            // 
            this.x1ToolStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.x1ToolStripMenuItem.Text = "1 x 1";
            this.x1ToolStripMenuItem.Click += new System.EventHandler(this.x1ToolStripMenuItem_Click);
            // 
            // x2ToolStripMenuItem
            // 
            this.x2ToolStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.x2ToolStripMenuItem.Text = "2 x 2";
            this.x2ToolStripMenuItem.Click += new System.EventHandler(this.x2ToolStripMenuItem_Click);
            // 
            // x3ToolStripMenuItem
            // 
            this.x3ToolStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.x3ToolStripMenuItem.Text = "3 x 3";
            this.x3ToolStripMenuItem.Click += new System.EventHandler(this.x3ToolStripMenuItem_Click);
            // 
            // toggleTextToolStripMenuItem
            // 
            this.toggleTextToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.toggleTextToolStripMenuItem.Name = "Text On/Off";
            this.toggleTextToolStripMenuItem.Click += new System.EventHandler(this.toggleTextToolStripMenuItem_Click);
            this.toggleTextToolStripMenuItem.ShortcutKeyDisplayString = "A";
            // 
            // toggleScoutToolStripMenuItem
            // 
            this.toggleScoutToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.toggleScoutToolStripMenuItem.Name = "Scout On/Off";
            this.toggleScoutToolStripMenuItem.Click += new System.EventHandler(this.toggleScoutToolStripMenuItem_Click);
            this.toggleScoutToolStripMenuItem.ShortcutKeyDisplayString = "S";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.exitToolStripMenuItem.Name = "Exit";
            this.exitToolStripMenuItem.Visible = false;
            // 
            // loadOrigToolStripMenuItem
            // 
            this.loadOrigToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.loadOrigToolStripMenuItem.Name = "Load original";
            this.loadOrigToolStripMenuItem.Visible = false;
            this.loadOrigToolStripMenuItem.Click += new System.EventHandler(this.loadOrigToolStripMenuItem_Click);
            //
            // presetsMenuToolStripMenuItem
            //
            this.presetsMenuToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.presetsMenuToolStripMenuItem.Name = "Window/Level Presets";
            //
            // qcStripMenuItem
            //
            this.qcStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.qcStripMenuItem.Name = "QC";
            this.qcStripMenuItem.Visible = false;
            //
            // transparencyStripMenuItem
            //
            this.transparencyStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.transparencyStripMenuItem.Name = "Fusion Blend";
            this.transparencyStripMenuItem.Visible = false;
            this.transparencyStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                        this.p0TransparentStripMenuItem,
                        this.p25TransparentStripMenuItem,
                        this.p50TransparentStripMenuItem,
            this.p75TransparentStripMenuItem,
            this.p100TransparentStripMenuItem });
            //
            // p0TransparentStripMenuItem
            // 
            this.p0TransparentStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.p0TransparentStripMenuItem.Text = "0 %";
            this.p0TransparentStripMenuItem.Tag = 0.0f;
            this.p0TransparentStripMenuItem.Click += new System.EventHandler(this.TransparencyStripMenuItem_Click);
            // 
            // p25TransparentStripMenuItem
            // 
            this.p25TransparentStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.p25TransparentStripMenuItem.Text = "25 %";
            this.p25TransparentStripMenuItem.Tag = 0.25f;
            this.p25TransparentStripMenuItem.Click += new System.EventHandler(this.TransparencyStripMenuItem_Click);
            // 
            // p50TransparentStripMenuItem
            // 
            this.p50TransparentStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.p50TransparentStripMenuItem.Text = "50 %";
            this.p50TransparentStripMenuItem.Tag = 0.5f;
            this.p50TransparentStripMenuItem.Click += new System.EventHandler(this.TransparencyStripMenuItem_Click);
            //
            // p75TransparentStripMenuItem
            //
            this.p75TransparentStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.p75TransparentStripMenuItem.Text = "75 %";
            this.p75TransparentStripMenuItem.Tag = 0.75f;
            this.p75TransparentStripMenuItem.Click += new System.EventHandler(this.TransparencyStripMenuItem_Click);
            //
            // p100TransparentStripMenuItem
            //
            this.p100TransparentStripMenuItem.Size = new System.Drawing.Size(109, 22);
            this.p100TransparentStripMenuItem.Text = "100 %";
            this.p100TransparentStripMenuItem.Tag = 1.0f;
            this.p100TransparentStripMenuItem.Click += new System.EventHandler(this.TransparencyStripMenuItem_Click);


            // deleteImageToolStripMenuItem
            // 
            this.deleteImageToolStripMenuItem.Name = "Delete Image";
            this.deleteImageToolStripMenuItem.Click += new System.EventHandler(this.deleteImageToolStripMenuItem_Click);
            // 
            // copySeriesToolStripMenuItem
            // 
            this.copySeriesToolStripMenuItem.Name = "Copy Series";
            this.copySeriesToolStripMenuItem.Click += new System.EventHandler(this.copySeriesToolStripMenuItem_Click);
            // 
            // deleteSeriesToolStripMenuItem
            // 
            this.deleteSeriesToolStripMenuItem.Name = "Delete Series";
            this.deleteSeriesToolStripMenuItem.Click += new System.EventHandler(this.deleteSeriesToolStripMenuItem_Click);
            // 
            // reconcileSeriesToolStripMenuItem
            // 
            this.reconcileSeriesToolStripMenuItem.Name = "Reconcile Series";
            this.reconcileSeriesToolStripMenuItem.Click += new System.EventHandler(this.reconcileSeriesToolStripMenuItem_Click);
            //
            // splitSeriesToolStripMenuItem
            //
            this.splitSeriesToolStripMenuItem.Name = "Split Series";
            this.splitSeriesToolStripMenuItem.Click += new System.EventHandler(this.splitSeriesToolStripMenuItem_Click);
            // 
            // editImageToolStripMenuItem
            // 
            this.editImageToolStripMenuItem.Name = "Edit Image Details";
            this.editImageToolStripMenuItem.Click += new System.EventHandler(this.editImgToolStripMenuItem_Click);
            // 
            // maskToolStripMenuItem
            // 
            this.maskToolStripMenuItem.Name = "Mask Tool";
            this.maskToolStripMenuItem.Click += new System.EventHandler(this.maskToolStripMenuItem_Click);
            // 
            // shutterToolStripMenuItem
            // 
            this.shutterToolStripMenuItem.Name = "Shutter Tool";
            this.shutterToolStripMenuItem.Click += new System.EventHandler(this.shutterToolStripMenuItem_Click);
            // 
            this.reassignToolStripMenuItem.Name = "QC Drag/Drop Tool";
            this.reassignToolStripMenuItem.Click += new System.EventHandler(this.reassignToolStripMenuItem_Click);
            this.reassignToolStripMenuItem.ShortcutKeyDisplayString = "Q";
            // 
            // gliffToolStripMenuItem
            // 
            this.gliffToolStripMenuItem.Name = "Add Marker Tool";
            this.gliffToolStripMenuItem.Click += new System.EventHandler(this.gliffToolStripMenuItem_Click);
            // 
            // textToolStripMenuItem
            // 
            this.textToolStripMenuItem.Name = "Add Text Tool";
            this.textToolStripMenuItem.Click += new System.EventHandler(this.textToolStripMenuItem_Click);
            this.textToolStripMenuItem.Visible = false;
            // 
            // qcsaveWLToolStripMenuItem
            // 
            this.qcsavewlToolStripMenuItem.Name = "QC Save W/L";
            this.qcsavewlToolStripMenuItem.Click += new System.EventHandler(this.qcsaveWLToolStripMenuItem_Click);
            // 
            // qcsavemodsToolStripMenuItem
            // 
            this.qcsavemodsToolStripMenuItem.Name = "QC Save All Image Edits";
            this.qcsavemodsToolStripMenuItem.Click += new System.EventHandler(this.qcsavemodsToolStripMenuItem_Click);
            // 
            // validateToolStripMenuItem
            // 
            this.validateToolStripMenuItem.Name = "Validate";
            this.validateToolStripMenuItem.Click += new System.EventHandler(this.validateToolStripMenuItem_Click);
            // 
            // exportToolStripMenuItem
            // 
            this.exportToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exportImageJPGToolStripMenuItem,
            this.exportSeriesJPGToolStripMenuItem,
            this.exportImageDCMToolStripMenuItem,
            this.exportSeriesDCMToolStripMenuItem});
            this.exportToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.exportToolStripMenuItem.Name = "Export As";
            // 
            // exportImageJPGToolStripMenuItem
            // 
            this.exportImageJPGToolStripMenuItem.Name = "Export Image as JPEG";
            this.exportImageJPGToolStripMenuItem.Click += new System.EventHandler(this.exportImageJPGToolStripMenuItem_Click);
            // 
            // exportSeriesJPGToolStripMenuItem
            // 
            this.exportSeriesJPGToolStripMenuItem.Name = "Export Series as JPEGs";
            this.exportSeriesJPGToolStripMenuItem.Click += new System.EventHandler(this.exportSeriesJPGToolStripMenuItem_Click);
            this.exportSeriesJPGToolStripMenuItem.Visible = false;
            // 
            // exportImageDCMToolStripMenuItem
            // 
            this.exportImageDCMToolStripMenuItem.Name = "Export Image as DICOM";
            this.exportImageDCMToolStripMenuItem.Click += new System.EventHandler(this.exportImageDCMToolStripMenuItem_Click);
            // 
            // exportSeriesDCMToolStripMenuItem
            // 
            this.exportSeriesDCMToolStripMenuItem.Name = "Export Series as DICOM";
            this.exportSeriesDCMToolStripMenuItem.Click += new System.EventHandler(this.exportSeriesDCMToolStripMenuItem_Click);
            // 
            // printToolStripMenuItem
            // 
            this.printToolStripMenuItem.Name = "Print Image";
            this.printToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.P;
            this.printToolStripMenuItem.Click += new System.EventHandler(this.printToolStripMenuItem_Click);
            // 
            // dicomPrintToolStripMenuItem
            // 
            this.dicomprintToolStripMenuItem.Name = "DICOM Print";
            this.dicomprintToolStripMenuItem.Click += new System.EventHandler(this.dicomprintToolStripMenuItem_Click);
            // 
            // dumpToolStripMenuItem
            // 
            this.dumpToolStripMenuItem.Name = "Image Details";
            this.dumpToolStripMenuItem.Click += new System.EventHandler(this.dumpToolStripMenuItem_Click);
            this.dumpToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.D;

            this.openFileDialog1.FileName = "openFileDialog1";

            this.VideoEditToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.VideoEditToolStripMenuItem.Name = "Edit Video";
            this.VideoEditToolStripMenuItem.Click += new System.EventHandler(this.videoEditMenuItem_Click);
            this.VideoEditToolStripMenuItem.Visible = false;
            
            this.VideoTakeSnapshotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.VideoTakeSnapshotToolStripMenuItem.Name = "Take Snapshot";
            this.VideoTakeSnapshotToolStripMenuItem.Click += new System.EventHandler(this.videoEditMenuItem_Click);
            this.VideoTakeSnapshotToolStripMenuItem.Visible = false;

            this.VideoSaveSnippetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.VideoSaveSnippetToolStripMenuItem.Name = "Save Snippet";
            this.VideoSaveSnippetToolStripMenuItem.Click += new System.EventHandler(this.videoEditMenuItem_Click);
            this.VideoSaveSnippetToolStripMenuItem.Visible = false;

            this.ContextMenuStrip = this.contextMenuStrip1;
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
        }
        public void InitalizePresets()
        {
            string p = "";
            try
            {
                if ((img != null) && (img.DO != null))
                {
                    img.DO.GetS(0x8, 0x0060, ref p);
                    InitializePresets(p);
                }
            }
            catch { }
        }

    }
}
