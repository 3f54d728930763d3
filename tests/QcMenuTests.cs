/*
 * Drives the viewport's QC context-menu commands end to end: the image details dialog, JPEG and
 * DICOM export, items the host handles, the marker tool and the mask tool. Each test loads
 * fixtures through User.Load, which waits for loading and paints once so cells exist. It then
 * works the viewport through menu items and raised mouse events and checks the state that results.
 * A modal dialog is answered by Answer, armed before the call that shows it, because that call
 * blocks inside the dialog's own loop until the timer handler closes or accepts it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pacsgear.DicomLib;
using Pacsgear.Lib;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    public class QcMenuTests
    {
        public QcMenuTests()
        {
            // Install is empty; calling it makes the TestHost static constructor run, which copies
            // the config and markers folders beside Application.StartupPath before any Viewport is
            // built.
            TestHost.Install();
        }

        // answers the next modal dialog of type T (and name) from inside its loop
        private static void Answer<T>(Action<T> answer, string text = null) where T : Form
        {
            // A WinForms timer ticks only while a message loop runs, and the modal dialog's loop
            // provides one, so the handler runs while ShowDialog is still blocking the test.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            t.Tick += delegate
            {
                // With text null, any open form of type T matches, so Answer<Form> without a
                // caption takes the first open form of any kind.
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(o => text == null || o.Text == text);
                if (f != null)
                {
                    // Stopping before calling answer keeps a later tick from answering the same
                    // dialog twice while answer pumps messages.
                    t.Stop();
                    answer(f);
                }
            };
            t.Start();
        }

        // the rows of an Image Details dialog: tag|VR|value
        private static string[] Rows(Form details)
        {
            // Single throws unless the dialog has exactly one top-level ListView; the subitems of
            // each row are joined as tag|VR|value, e.g. "(0010,0010)|UN|Doe^Jane".
            return details.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
        }

        private static string TempFolder()
        {
            // A GUID in "N" format gives a fresh folder name for each call, so a run never finds
            // leftover files from another test.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qcmenu-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        // ct1.dcm: implicit VR (so VR UN where the reader knows none), with a private group 0009
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ImageDetailsListsTheShownImagesElementsAndPrivateOnesOnlyWithAll(bool all)
        {
            Viewport v = User.Load("ct1.dcm");
            string[] rows = null;
            // Armed before DisplayImageDetails, which does not return until the handler has read
            // the rows and closed the dialog.
            Answer<ImageDetails>(d => { rows = Rows(d); d.Close(); });
            v.DisplayImageDetails(all);
            v.Dispose();

            // The file meta information group 0002 comes first.
            Assert.StartsWith("(0002,", rows[0]);
            Assert.Contains("(0010,0010)|UN|Doe^Jane", rows);
            // The four-space indent is how an element nested inside a sequence item is listed.
            Assert.Contains("    (0008,1155)|UN|1.2.3.4", rows);
            // Pixel data is not spelled out; its value ends with the byte count.
            Assert.Contains(rows, r => r.StartsWith("(7FE0,0010)|OW|") && r.EndsWith("... (8192 bytes)"));
            // The private group 0009 element is listed only when all is true.
            Assert.Equal(all, rows.Contains("(0009,1001)|UN|private value"));
        }

        [Fact]
        public void ExportImageAsJpegWritesTheImageAsShownWithItsMask()
        {
            Viewport v = User.Load("ct1.dcm");
            // Inverting makes the check below tell the presentation as shown apart from the raw
            // pixels.
            v.img.Invert();
            // With text overlays off, no annotation text lands on the sampled pixels.
            v.DrawTextOverlays = false;
            // A finalized box from image pixel (8,8) to (24,24) acts as the mask.
            BoxOverlay mask = new BoxOverlay();
            mask.ip1 = new Point(8, 8);
            mask.ip2 = new Point(24, 24);
            mask.finalized = true;
            v.img.BoxOverlays.Add(mask);
            string file = Path.Combine(TempFolder(), "ct1.jpg");
            v.ExportJPEG(v.img, file);
            // GetBitmap gives the 64 x 64 image as displayed (inverted) but, as the checks below
            // show, without the mask.
            Bitmap shown = v.img.GetBitmap();
            v.Dispose();

            // 64 x 64 pixels shown in 256 x 256: each is 4 x 4 in the file
            using (Bitmap jpeg = new Bitmap(file))
            {
                Assert.Equal(new Size(256, 256), jpeg.Size);
                // The sampled points all lie outside the mask box, which covers 8..24 on both
                // axes.
                foreach (Point p in new[] { new Point(2, 2), new Point(40, 10), new Point(10, 40), new Point(60, 60) })
                    Assert.InRange(jpeg.GetPixel(4 * p.X + 2, 4 * p.Y + 2).R - shown.GetPixel(p.X, p.Y).R, -12, 12);
                // File pixel (64,64) is image pixel (16,16), inside the mask, and is near black,
                // while the next line shows the same pixel is bright in the displayed bitmap.
                Assert.InRange(jpeg.GetPixel(64, 64).R, 0, 12);
                Assert.True(shown.GetPixel(16, 16).R > 100);
            }
            // Deleted only after the using block, since the Bitmap holds the file open.
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Theory]
        [InlineData("ct1.dcm")]
        [InlineData("bigendian.dcm")]
        [InlineData("multiframe.dcm")]
        [InlineData("encapsulated.dcm")]
        public void ExportSeriesAsDicomWritesEachObjectOnceThatReadsBackTheSame(string name)
        {
            Viewport v = User.Load(name);
            string folder = TempFolder();
            v.ExportSeriesDICOM(folder);
            v.Dispose();

            string[] files = Directory.GetFiles(folder);
            // Each fixture is one object, so exactly one file must be written.
            Assert.Single(files);
            DicomObject original = DICOMHelper.ReadDicomObjFromURL(TestHost.Fixture(name), 0, 0, false, false, true);
            DicomObject back = DICOMHelper.ReadDicomObjFromURL(files[0], 0, 0, false, false, true);
            // Expected rows come from the fixture itself; explicit VR big endian
            // (1.2.840.10008.1.2.2) is swapped for explicit VR little endian
            // (1.2.840.10008.1.2.1), the transfer syntax the export is expected to write in its
            // place.
            string[] expected = Rows(new ImageDetails(original, true)).Select(r => r.Replace("1.2.840.10008.1.2.2", "1.2.840.10008.1.2.1")).ToArray();
            // ct1 is implicit VR, so its name reads as UN; the other fixtures carry PN. This also
            // proves the expected rows are not empty.
            Assert.Contains("(0010,0010)|" + (name == "ct1.dcm" ? "UN" : "PN") + "|Doe^Jane", expected);
            Assert.Equal(expected, Rows(new ImageDetails(back, true)));
            // native pixel data, or the offset table and each fragment of encapsulated data
            Assert.Equal(original.GetSize_ge(0x7FE0, 0x0010), back.GetSize_ge(0x7FE0, 0x0010));
            // Each part counted above is compared byte for byte.
            for (int i = 0; i < original.GetSize_ge(0x7FE0, 0x0010); i++)
            {
                byte[] a = null, b = null;
                original.GetB(0x7FE0, 0x0010, i, ref a);
                back.GetB(0x7FE0, 0x0010, i, ref b);
                Assert.Equal(a, b);
            }
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("Copy Series")]
        [InlineData("Edit Image Details")]
        public void QcItemsHandTheirNameToTheHost(string item)
        {
            using (Viewport v = new Viewport(new Size(256, 256), true))
            {
                List<string> told = new List<string>();
                // Records the menu item name passed to the host for each click.
                v.VPmenuItemClicked += (vp, menuItem, extra) => told.Add(menuItem);
                v.QCMode = 1;
                TestHost.MenuItem(v, item).PerformClick();
                // Exactly one notification, carrying the item's own name.
                Assert.Equal(new[] { item }, told);
            }
        }

        [Fact]
        public void AMarkerIsAddedHitAndDeletedThroughItsMenu()
        {
            Viewport v = User.Load("ct1.dcm");
            v.QCMode = 1;
            string[] offered = null;
            // Records the entries offered in the list box, then accepts the selected one.
            Answer<OverlayChooser>(f => { offered = f.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray(); ((Button)f.AcceptButton).PerformClick(); });
            TestHost.MenuItem(v, "Add Marker Tool").PerformClick();
            // Only the file copied into the markers folder is offered.
            Assert.Equal(new[] { "marker.png" }, offered);
            Assert.Equal(Viewport.ToolType.TOOL_GLIFF, v.tool);
            PacsForm.PgfWidget marker = (PacsForm.PgfWidget)v.img.Widgets.Cast<object>().Single();
            // The paint lays out v.cells, read below.
            v.Repaint();

            // the marker is a tenth of the cell high, in its middle
            Rectangle cell = v.cells[0];
            Point middle = new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
            Assert.True(marker.HitTest(middle.X, middle.Y));
            // A marker a tenth of the cell high reaches only a twentieth above and below the
            // middle; e.g. with a 256-high cell it spans about ±12.8, so 25 pixels down misses it.
            Assert.False(marker.HitTest(middle.X, middle.Y + cell.Height / 10));
            // A press far from the marker leaves no widget focused.
            v.Down(5, 5);
            Assert.Null(v.img.m_FocusedWidget);
            v.Down(middle.X, middle.Y);
            v.Up(middle.X, middle.Y);
            Assert.Same(marker, v.img.m_FocusedWidget);

            marker.ShowMenu(v, middle.X, middle.Y);
            // The widget's menu is private, so it is read by reflection to click its Delete item.
            ContextMenuStrip menu = (ContextMenuStrip)typeof(PacsForm.PgfWidget).GetField("m_menu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(marker);
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Delete").PerformClick();
            Assert.Empty(v.img.Widgets);
            v.Dispose();
        }

        [Fact]
        public void AMaskAppliedToTheEntireSeriesLandsOnEveryImage()
        {
            Viewport v = User.Load("ct1.dcm", "ct2.dcm", "ct3.dcm");
            v.QCMode = 1;
            List<int> counts = new List<int>();
            v.maskChanged += (s, count, tl, br) => counts.Add(count);
            TestHost.MenuItem(v, "Mask Tool").PerformClick();
            // Armed after the menu click, so the "Mask Tool" dialog it answers with Yes comes up
            // during the drag below.
            Answer<Form>(f => f.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick(), "Mask Tool");
            v.Down(60, 60);
            v.Up(150, 150);
            QCImage.Image[] images = v.imgs.Cast<QCImage.Image>().ToArray();
            v.Dispose();

            // A single notification, with count -1 when the mask went to the whole series.
            Assert.Equal(new[] { -1 }, counts);
            Assert.Equal(3, images.Length);
            BoxOverlay mask = (BoxOverlay)images[0].BoxOverlays.Cast<object>().Single();
            Assert.True(mask.fill_inside && mask.propagate_series);
            // All three images hold the very same mask instance.
            Assert.All(images, im => Assert.Same(mask, im.BoxOverlays.Cast<object>().Single()));
        }

        // multiframe.dcm in a 1x2 layout: the mask drawn on its second frame, in the second cell, lands on all four frames
        [Fact]
        public void AMaskOnAFrameInTheSecondCellLandsOnEveryFrame()
        {
            Viewport v = User.Load("multiframe.dcm");
            // One row, two columns; the paint after it lays out both cells.
            v.ChangeLayout(1, 2, EventArgs.Empty);
            v.Repaint();
            v.QCMode = 1;
            TestHost.MenuItem(v, "Mask Tool").PerformClick();
            // Any open form that has an OK button is answered.
            Answer<Form>(f => f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());
            Rectangle cell = v.cells[1];
            // The drag is inset by 20 pixels inside the second cell.
            v.Down(cell.X + 20, cell.Y + 20);
            v.Up(cell.Right - 20, cell.Bottom - 20);
            QCImage.Image[] images = v.imgs.Cast<QCImage.Image>().ToArray();
            v.Dispose();

            Assert.Equal(4, images.Length);
            // The mask is taken from the second frame, the one shown in cell 1.
            BoxOverlay mask = (BoxOverlay)images[1].BoxOverlays.Cast<object>().Single();
            Assert.All(images, im => Assert.Same(mask, im.BoxOverlays.Cast<object>().Single()));
        }
    }
}
