/*
 * Provides the User helpers that load fixtures and work a Viewport with mouse and keys, and tests
 * navigation, cine, window/level, zoom and pan, rotate and flip, toggles, measurement hover, cell
 * layout and in-place annotation editing. User raises Control's protected input handlers by
 * reflection on the real Viewport. It also paints through Viewport_Paint into an offscreen bitmap,
 * so cells are laid out without a screen. v.cells is current only after a paint, so tests repaint
 * after changing layout or zoom and before reading cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// A Viewport as a host shows it (256x256, one cell), with the mouse and keys a user uses on it
    /// (a subclass would not do: the Viewport loads its cursors from the assembly of its own type).
    /// </summary>
    public static class User
    {
        public static Viewport Load(params string[] fixtures)
        {
            // The extra paint lays out cells before the first mouse event uses them.
            Viewport v = TestHost.Load(fixtures);
            v.Repaint();
            return v;
        }

        /// <summary>
        /// Runs the message loop for ms milliseconds so WinForms timers, such as cine's, can fire.
        /// </summary>
        public static void Pump(int ms)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Paints the viewport as the screen would (this lays out its cells).</summary>
        public static Bitmap Painted(this Viewport v)
        {
            // The bitmap is the control's size and the paint handler is called with a Graphics on
            // it.
            Bitmap bm = new Bitmap(v.Width, v.Height);
            using (Graphics g = Graphics.FromImage(bm))
                v.Viewport_Paint(v, new PaintEventArgs(g, v.ClientRectangle));
            return bm;
        }

        /// <summary>
        /// Only the paint's side effects (cell layout) matter; the bitmap is thrown away.
        /// </summary>
        public static void Repaint(this Viewport v) { v.Painted().Dispose(); }

        private static void Raise(Viewport v, string on, EventArgs e)
        {
            // Invoking Control's MethodInfo on the viewport dispatches virtually, so any Viewport
            // override runs.
            typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, new object[] { e });
        }

        public static void Down(this Viewport v, int x, int y) { Raise(v, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        /// <summary>
        /// Clicks 0 and a chosen button: MouseButtons.None gives a hover, Left a drag step.
        /// </summary>
        public static void MoveTo(this Viewport v, int x, int y, MouseButtons b) { Raise(v, "OnMouseMove", new MouseEventArgs(b, 0, x, y, 0)); }
        public static void Up(this Viewport v, int x, int y) { Raise(v, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        /// <summary>
        /// A single move step straight to the end point.
        /// </summary>
        public static void Drag(this Viewport v, int x1, int y1, int x2, int y2) { v.Down(x1, y1); v.MoveTo(x2, y2, MouseButtons.Left); v.Up(x2, y2); }
        public static void ClickAt(this Viewport v, int x, int y) { v.MoveTo(x, y, MouseButtons.None); v.Down(x, y); v.Up(x, y); }
        public static void Key(this Viewport v, Keys k) { Raise(v, "OnKeyDown", new KeyEventArgs(k)); }
        /// <summary>
        /// The wheel event is placed at (128,128), the centre of the 256 x 256 viewport.
        /// </summary>
        public static void Wheel(this Viewport v, int delta) { Raise(v, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 128, 128, delta)); }
        /// <summary>
        /// Items are found by Name, not Text.
        /// </summary>
        public static void Menu(this Viewport v, string name) { TestHost.MenuItem(v, name).PerformClick(); }
    }

    public class ViewportInteractionTests
    {
        public ViewportInteractionTests()
        {
            TestHost.Install();
        }

        [Fact]
        public void KeysAndWheelMoveThroughTheSeriesAndStopAtItsEnds()
        {
            using (Viewport v = User.Load("ct1.dcm", "ct2.dcm", "ct3.dcm"))
            {
                List<int> seen = new List<int>();
                Action<Keys> key = k => { v.Key(k); seen.Add(v.index); };
                Action<int> wheel = d => { v.Wheel(d); seen.Add(v.index); };
                key(Keys.Down); wheel(-120); key(Keys.Down); wheel(-120);
                key(Keys.Up); wheel(120); wheel(120); key(Keys.End); key(Keys.PageUp); key(Keys.PageDown); key(Keys.Home);
                // Traced: Down 1, wheel -120 2, Down stays 2 at the end, wheel -120 stays 2, Up 1,
                // wheel 120 0, wheel 120 stays 0, End 2, PageUp 1, PageDown 2, Home 0; a negative
                // wheel delta moves forward.
                Assert.Equal(new[] { 1, 2, 2, 2, 1, 0, 0, 2, 1, 2, 0 }, seen);
                // img follows index back to the first image.
                Assert.Same(v.imgs[0], v.img);
            }
        }

        [Fact]
        public void CineWrapsFromTheLastImageToTheFirst()
        {
            using (Viewport v = User.Load("ct1.dcm", "ct2.dcm", "ct3.dcm"))
            {
                List<int> seen = new List<int>();
                v.VPindexChanged += s => seen.Add(v.index);
                // Starts cine from the last image; index 2 is recorded.
                v.Key(Keys.End);
                v.Key(Keys.C);
                User.Pump(500);
                v.Key(Keys.C);
                Assert.False(v.cine);
                // Only the first five are checked, because how many frames pass in 500 ms depends
                // on timer timing; 2 to 0 is the wrap.
                Assert.Equal(new[] { 2, 0, 1, 2, 0 }, seen.Take(5));
            }
        }

        [Fact]
        public void AWindowLevelDragChangesTheWindowAndLevelOfAllImages()
        {
            using (Viewport v = User.Load("ct1.dcm", "ct2.dcm", "ct3.dcm"))
            {
                int told = 0;
                v.wlChanged += (s, w, l) => told++;
                int window = v.img.m_window, level = v.img.m_level;
                // Right 30, up 10: window rises by 30 and level falls by 10.
                v.Drag(100, 100, 130, 90);
                Assert.True(told > 0);
                foreach (QCImage.Image im in v.imgs)
                {
                    // Each image takes the viewport's presentation before its values are read.
                    im.SetPresentation(v);
                    Assert.Equal(window + 30, im.m_window);
                    Assert.Equal(level - 10, im.m_level);
                }
            }
        }

        [Fact]
        public void ZoomDragUpEnlargesThePictureAndPanMovesIt()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                // Before zooming, the one cell fills the whole viewport.
                Assert.Equal(new Rectangle(0, 0, 256, 256), v.cells[0]);
                v.Menu("Zoom");
                Assert.Equal(Viewport.ToolType.TOOL_ZOOM, v.tool);
                // Dragging up 50 pixels in zoom mode enlarges the cell; the paint recomputes it.
                v.Drag(128, 128, 128, 78);
                v.Repaint();
                Rectangle zoomed = v.cells[0];
                Assert.True(zoomed.Width > 256 && zoomed.Height > 256);

                v.Menu("Pan");
                v.Drag(100, 100, 120, 90);
                // A pan drag of (+20,-10) moves the cell by the same amount and keeps its size.
                Assert.Equal(new Point(zoomed.X + 20, zoomed.Y - 10), v.cells[0].Location);
                Assert.Equal(zoomed.Size, v.cells[0].Size);
            }
        }

        [Fact]
        public void RotateAndFlipTurnThePictureAndItsLabelsAndResetRestoresAll()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                QCImage.Image im = v.img;
                // Unturned, R is on the left and A on top.
                Assert.Equal("R", im.orientation.LeftLabel);
                Assert.Equal("A", im.orientation.TopLabel);

                v.Menu("Rotate Right 90");
                Assert.Equal(RotateFlipType.Rotate90FlipNone, im.m_transform);
                // After a clockwise quarter turn the left shows P and the top R.
                Assert.Equal("P", im.orientation.LeftLabel);
                Assert.Equal("R", im.orientation.TopLabel);

                v.Menu("Flip Horizontal");
                Assert.Equal(RotateFlipType.Rotate90FlipX, im.m_transform);
                // Flipping horizontally swaps the left label to its opposite, A.
                Assert.Equal("A", im.orientation.LeftLabel);

                v.Menu("Invert");
                Assert.True(im.m_invert);

                v.Menu("Reset");
                Assert.Equal(RotateFlipType.RotateNoneFlipNone, im.m_transform);
                Assert.Equal("R", im.orientation.LeftLabel);
                Assert.Equal("A", im.orientation.TopLabel);
                Assert.False(im.m_invert);
            }
            // A colour fixture, so pixel positions can be told apart.
            using (Viewport v = User.Load("rgb.dcm"))
            {
                Color topLeft = v.img.GetBitmap().GetPixel(0, 0);
                v.Menu("Rotate Right 90");
                v.Repaint();
                Bitmap turned = v.img.GetBitmap();
                // A clockwise quarter turn moves the top-left pixel to the top-right.
                Assert.Equal(topLeft, turned.GetPixel(turned.Width - 1, 0));
                // The new top-left differs, so the match above is not due to a uniform picture.
                Assert.NotEqual(topLeft, turned.GetPixel(0, 0));
            }
        }

        [Fact]
        public void TextAndScoutMenuItemsToggleAsTheKeysDo()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                int told = 0;
                v.VPScoutValue += s => told++;
                v.Menu("Text On/Off");
                // Text is on at start; the item turns it off and the A key turns it back on, so
                // both toggle the same flag.
                Assert.False(v.DrawTextOverlays);
                v.Key(Keys.A);
                Assert.True(v.DrawTextOverlays);
                v.Menu("Scout On/Off");
                Assert.True(v.DrawScoutLine);
                // Turning scouts on tells the host once.
                Assert.Equal(1, told);
            }
        }

        [Fact]
        public void HoveringAMeasurementSelectsItAndMovingAwayDeselectsIt()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                int moved = 0;
                v.VPMouseMoved += (s, e) => moved++;
                v.Key(Keys.M);
                // Display (200,40) is image (50,10) at 4 display pixels per image pixel: 200 / 4 =
                // 50, 40 / 4 = 10.
                v.Drag(40, 40, 200, 40);
                Overlay line = (Overlay)v.img.MeasureOverlays.Cast<object>().Single();
                Assert.Equal(new Point(50, 10), line.ip2);
                // Once the drag ends, no line is left in editing.
                Assert.Null(v.edit_lo);

                // Hovering 2 pixels off the line selects it; 60 pixels off deselects it.
                v.MoveTo(120, 42, MouseButtons.None);
                Assert.True(line.selected);
                v.MoveTo(120, 100, MouseButtons.None);
                Assert.False(line.selected);
                // One move from the drag plus the two hovers.
                Assert.Equal(3, moved);
            }
        }

        [Fact]
        public void ARightImageInTheSecondColumnLiesAtTheRightEdgeOfItsOwnCell()
        {
            using (Viewport v = User.Load("ct1.dcm", "ct2.dcm"))
            {
                // One row, two columns: each cell is 128 wide and 256 high.
                v.ChangeLayout(1, 2, EventArgs.Empty);
                v.CenterImage = false;
                ((QCImage.Image)v.imgs[1]).image_laterality = "R";
                v.Repaint();
                // The picture ends at x 256, the viewport's right edge, and is centred vertically:
                // (256 - 128) / 2 = 64.
                Assert.Equal(new Rectangle(128, 64, 128, 128), v.cells[1]);
            }
        }

        [Fact]
        public void AnAnnotationEditedInATallerSecondCellKeepsItsFontSize()
        {
            // the CT's cell 0 is 128 high, the portrait's cell 1 (16x64) is 256 high: 4 display pixels an image pixel
            using (Viewport v = User.Load("ct1.dcm", "portrait.dcm"))
            {
                v.ChangeLayout(1, 2, EventArgs.Empty);
                v.Repaint();
                // Font size 12 is in image terms; the box spans image rows 20..40.
                BoxOverlay note = new BoxOverlay { finalized = true, text = "note", Font = new Font("Arial", 12), ip1 = new Point(2, 20), ip2 = new Point(14, 40) };
                v.get_cell_image(1).BoxOverlays.Add(note);
                // Row 120 / 4 = image row 30 falls within the note's 20..40, so the press opens
                // its editor.
                v.Down(192, 120);
                TextBox tb = v.Controls.OfType<TextBox>().Single();
                // The editor shows the font at display scale: 12 × 4 = 48.
                Assert.Equal(48, tb.Font.Size, 1);
                // Moves the pointer off the editor before it loses focus.
                Cursor.Position = Point.Empty;
                // Raising Leave on the editor ends editing and removes it.
                typeof(Control).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tb, new object[] { EventArgs.Empty });
                Assert.Empty(v.Controls.OfType<TextBox>());
                // The stored font is back in image terms, 12, not 48.
                Assert.Equal(12, note.Font.Size, 1);
            }
        }
    }
}
