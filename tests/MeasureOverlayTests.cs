/*
 * Drives the measurement tools as a user would: keys choose a tool, then clicks, moves and drags
 * on the viewport add an overlay to MeasureOverlays. Mouse points map to image points by the
 * display scale, which is 4 for the 64×64 CT and 16 for the 16×16 uniform image. The tests then
 * check the stored points, the finished state (edit_lo back to null), the measured text, and how
 * some overlays draw directly onto a Graphics.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// The angle, Cobb angle and ROI tools, drawn with the mouse on a 64x64 CT (ct1.dcm) or on uniform.dcm
    /// (16x16 CT, every pixel 1100 with intercept -1024, pixel spacing 0.5\0.5; made with dcmtk's dump2dcm),
    /// each shown in a 256x256 viewport.
    /// </summary>
    public class MeasureOverlayTests
    {
        public MeasureOverlayTests()
        {
            TestHost.Install();
        }

        [Fact]
        public void ThreeClicksDrawARightAngle()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                v.Key(Keys.V);
                v.ClickAt(40, 100);
                v.ClickAt(100, 100);
                v.ClickAt(100, 40);
                AngleOverlay ao = (AngleOverlay)v.img.MeasureOverlays.Cast<object>().Single();
                // At scale 4, the click at (40, 100) becomes image point (10, 25). The arms from
                // the vertex (25, 25) are (−15, 0) and (0, −15), which gives 90°.
                Assert.Equal(new[] { new Point(10, 25), new Point(25, 25), new Point(25, 10) }, new[] { ao.ip1, ao.ip2, ao.ip3 });
                Assert.Null(v.edit_lo);
                Assert.Equal("90.0\u00B0", ao.GetText(v.img.DO));
            }
        }

        [Theory]
        [InlineData(40, 160, 144, 220)]
        [InlineData(144, 220, 40, 160)]
        public void FourClicksDrawTheCobbAngleOfTwoLinesThirtyDegreesApart(int x3, int y3, int x4, int y4)
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                v.Key(Keys.B);
                v.ClickAt(40, 40);
                v.ClickAt(200, 40);
                v.ClickAt(x3, y3);
                v.ClickAt(x4, y4);
                CobbAngleOverlay co = (CobbAngleOverlay)v.img.MeasureOverlays.Cast<object>().Single();
                // Integer division gives the image points: (40, 160) → (10, 40) and (144, 220) →
                // (36, 55). The second line rises 15 over 26, atan(15/26) ≈ 29.98°, against a
                // horizontal first line. Both click orders give 30.0.
                Assert.Equal(new[] { new Point(10, 10), new Point(50, 10), new Point(x3 / 4, y3 / 4), new Point(x4 / 4, y4 / 4) },
                    new[] { co.ip1, co.ip2, co.ip3, co.ip4 });
                Assert.Null(v.edit_lo);
                Assert.Equal("30.0\u00B0", co.GetText(v.img.DO));
            }
        }

        [Fact]
        public void ADraggedRoiShowsTheMeanSdAndAreaOfAUniformRegion()
        {
            using (Viewport v = User.Load("uniform.dcm"))
            {
                v.Key(Keys.O);
                v.Drag(64, 64, 192, 192);
                ROIOverlay ro = (ROIOverlay)v.img.MeasureOverlays.Cast<object>().Single();
                // At scale 16, the drag from 64 to 192 spans image points 4 to 12, which is 8
                // pixels or 4 mm each way.
                Assert.Equal(new[] { new Point(4, 4), new Point(12, 12) }, new[] { ro.ip1, ro.ip2 });
                // Every pixel is 1100 − 1024 = 76, so the SD is 0. The area 12.6 matches an
                // ellipse 4 mm across, π × 2 × 2 ≈ 12.57, not the 16 mm² of the bounding square.
                Assert.Equal("Mean 76.0\nSD 0.0\n12.6 mm\u00B2", ro.GetText(v.img));
            }
        }

        [Fact]
        public void ALineDrawnByTwoClicksIsSelectedByHoveringAndDeletedWithTheDeleteKey()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                v.Key(Keys.M);
                v.ClickAt(40, 40);
                v.MoveTo(200, 120, MouseButtons.None);
                v.ClickAt(200, 120);
                Overlay line = (Overlay)v.img.MeasureOverlays.Cast<object>().Single();
                Assert.Null(v.edit_lo);

                // (120, 80) is the midpoint of the line from (40, 40) to (200, 120), so hovering
                // there selects it.
                v.MoveTo(120, 80, MouseButtons.None);
                Assert.True(line.selected);
                // If Delete opens a dialog, its modal loop still runs this Forms timer. The tick
                // presses every OK button it finds, so the Key call can return and the overlay
                // list can be checked.
                using (Timer answer = new Timer { Interval = 200 })
                {
                    answer.Tick += (s, e) =>
                    {
                        foreach (Button ok in Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>()).Where(b => b.Text == "OK").ToList())
                            ok.PerformClick();
                    };
                    answer.Start();
                    v.Key(Keys.Delete);
                }
                Assert.Empty(v.img.MeasureOverlays);
            }
        }

        [Fact]
        public void ALevelLineDrawnByTwoClicksIsKeptWithItsLength()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                v.Key(Keys.M);
                v.ClickAt(40, 100);
                v.MoveTo(200, 100, MouseButtons.None);
                v.ClickAt(200, 100);
                LineOverlay line = (LineOverlay)v.img.MeasureOverlays.Cast<object>().Single();
                Assert.Equal(new[] { new Point(10, 25), new Point(50, 25) }, new[] { line.ip1, line.ip2 });
            }
        }

        [Fact]
        public void AFinishedLineGivesBackTheToolChosenBeforeIt()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            {
                v.Key(Keys.Z);
                v.Key(Keys.M);
                v.ClickAt(40, 40);
                v.MoveTo(200, 120, MouseButtons.None);
                v.ClickAt(200, 120);
                Assert.Single(v.img.MeasureOverlays);
                // Z chose the zoom tool before M. Finishing the line must restore that tool, not
                // leave the line tool active.
                Assert.Equal(Viewport.ToolType.TOOL_ZOOM, v.tool);
            }
        }

        [Fact]
        public void ATooSmallRoiIsDiscarded()
        {
            using (Viewport v = User.Load("uniform.dcm"))
            {
                v.Key(Keys.O);
                v.ClickAt(64, 64);
                // Both clicks map to neighbouring image points (4, 4) and (5, 5), too small a
                // region to keep, so nothing is added and no edit is left open.
                v.ClickAt(80, 80);
                Assert.Empty(v.img.MeasureOverlays);
                Assert.Null(v.edit_lo);
            }
        }

        [Fact]
        public void AnUnfilledRectangleIsOutlinedInWhiteWithABlackRim()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            using (Bitmap bm = new Bitmap(256, 256))
            using (Graphics g = Graphics.FromImage(bm))
            {
                // The points are image coordinates, so the left edge x = 10 lands at display
                // column 40. The white stroke is there, with black one column outside.
                new RectangleOverlay { points = new float[] { 10, 10, 50, 50 } }.Draw(g, v, null, 0);
                Assert.Equal(Color.White.ToArgb(), bm.GetPixel(40, 120).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bm.GetPixel(39, 120).ToArgb());
            }
        }

        [Fact]
        public void AnAnnotationShowsItsTextAlone()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            using (Bitmap drawn = new Bitmap(256, 256))
            using (Bitmap expected = new Bitmap(256, 256))
            using (Graphics g = Graphics.FromImage(drawn))
            using (Graphics e = Graphics.FromImage(expected))
            using (Font f = new Font("Arial", 12 * 4))
            {
                // The box (10, 10)–(50, 30) scales to 40, 40, 160 × 80. The expected bitmap is
                // only a black fill and white text in Arial 12 × 4, so a pixel-for-pixel match
                // shows nothing else is drawn.
                new BoxOverlay { finalized = true, text = "note", ip1 = new Point(10, 10), ip2 = new Point(50, 30) }.Draw(g, v, 0);
                e.FillRectangle(Brushes.Black, 40, 40, 160, 80);
                e.DrawString("note", f, Brushes.White, new RectangleF(40, 40, 160, 80), new StringFormat { FormatFlags = StringFormatFlags.NoWrap });
                Assert.True(Enumerable.Range(0, 256 * 256).All(i => drawn.GetPixel(i % 256, i / 256) == expected.GetPixel(i % 256, i / 256)));
            }
        }
    }
}
