using System.Drawing;
using System.Linq;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// Viewports that a host joins: a scout line, a fused overlay series and linked scrolling.
    /// ct1..3 are axial slices at z = 0, 5 and 10 (5 mm thick); sagittal.dcm is the plane x = 0, its top row at z = 16, 1 mm rows.
    /// </summary>
    public class LinkedViewportTests
    {
        public LinkedViewportTests()
        {
            TestHost.Install();
        }

        [Fact]
        public void TheScoutLineOfAnAxialSliceCrossesASagittalImageAtTheSliceHeight()
        {
            using (Viewport axial = User.Load("ct3.dcm"))
            using (Viewport sagittal = User.Load("sagittal.dcm"))
            {
                sagittal.ScoutRef = axial.img;
                sagittal.DrawScoutLine = true;
                using (Bitmap bm = sagittal.Painted())
                {
                    // z = 10 is row 6 of the sagittal image, shown 8 display pixels a row
                    int[] green = Enumerable.Range(0, 256).Where(y => bm.GetPixel(128, y).ToArgb() == Color.Green.ToArgb()).ToArray();
                    Assert.NotEmpty(green);
                    // The top row is z = 16, so z = 10 is 16 - 10 = row 6; at 8 display pixels a
                    // row that spans 48..56.
                    Assert.InRange(green.Average(), 44, 56);
                }
            }
        }

        [Fact]
        public void AFusedSeriesIsBlendedIntoThePicture()
        {
            using (Viewport primary = User.Load("ct1.dcm"))
            using (Viewport fused = User.Load("ct1.dcm"))
            {
                fused.Menu("Invert");
                primary.overlay_V = fused;
                // Half the primary and half the inverted copy; 35 and its inverse average to about
                // 128.
                primary.m_transparency = 0.5f;
                using (Bitmap bm = primary.Painted())
                {
                    // the CT is dark there (about 35) and its inverted copy light: half of each
                    Assert.InRange(bm.GetPixel(40, 100).R, 100, 155);
                }
            }
        }

        [Fact]
        public void ALinkedViewportShowsTheSliceAtAnotherSeriesPositionOrNothing()
        {
            using (Viewport first = User.Load("ct3.dcm"))
            using (Viewport second = User.Load("ct1.dcm", "ct2.dcm", "ct3.dcm"))
            {
                second.LinkedMode = true;
                string z = "";
                first.img.DO.GetS(0x0020, 0x0032, 2, ref z);
                // The third value of Image Position is z; 1.0 is the distance allowed.
                int found = second.FindImageAtPosition(new float[] { 0f, 0f, QCImage.Image.atof(z) }, 1.0f);
                // ct3, at z = 10, is the third image of the series.
                Assert.Equal(2, found);
                second.SetImage(found);
                Assert.Same(second.imgs[2], second.img);

                // No slice lies near z = 100, so -1 is returned.
                Assert.Equal(-1, second.FindImageAtPosition(new float[] { 0f, 0f, 100f }, 1.0f));
                second.SetImage(-1);
                // A pixel of all zeros, alpha included, means nothing was painted with no image
                // selected.
                using (Bitmap bm = second.Painted())
                    Assert.Equal(0, bm.GetPixel(128, 128).ToArgb());
            }
        }

        // sagittal.dcm has no slice thickness: its one image, at x = 0, is the closest to any x
        [Fact]
        public void WithoutASliceThicknessTheClosestImageIsFound()
        {
            using (Viewport v = User.Load("sagittal.dcm"))
                Assert.Equal(0, v.FindImageAtPosition(new float[] { 2f, 0f, 0f }, 1.0f));
        }
    }
}
