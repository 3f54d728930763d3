using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// A host opens DICOM files in a Viewport (Init + ContinueLoading) and sees them.
    /// Fixture pixel values follow tests/fixtures/make-fixtures.sh.
    /// </summary>
    public class DicomLoadTests
    {
        public DicomLoadTests()
        {
            TestHost.Install();
        }

        [Fact]
        public void TheCtSeriesLoadsAtItsWindowWithItsTextAndIsPainted()
        {
            using (Viewport v = TestHost.Load("ct1.dcm", "ct2.dcm", "ct3.dcm"))
            {
                Assert.Equal(3, v.imgs.Count);
                for (int s = 0; s < 3; s++)
                {
                    QCImage.Image im = (QCImage.Image)v.imgs[s];
                    Assert.Equal(new Size(64, 64), new Size(im.m_width, im.m_height));
                    // raw 20*(x+y) - 400 + 100*s, signed, plus the rescale intercept -1024
                    Assert.Equal((20 * (5 + 7) - 400 + 100 * s - 1024).ToString(), im.GetPixelValue(5, 7));
                }
                // header window 2000 / centre 0 HU, kept in stored values
                Assert.Equal(2000, v.img.m_window);
                // Centre 0 HU in stored values: 0 - (-1024) = 1024.
                Assert.Equal(1024, v.img.m_level);
                // These are exact strings, so the spacing and field order of the patient line
                // matter.
                Assert.Contains(v.img.TextOverlays.Cast<TextOverlay>(), t => t.m_value == "Doe^Jane ID: QC0001 19600101 F");
                // 64 columns at 0.5 mm spacing gives 32 mm.
                Assert.Contains(v.img.TextOverlays.Cast<TextOverlay>(), t => t.m_value == "FOV: 32.000 mm");
                // the centre, raw 880 = -144 HU, is mid-grey in [-1000, 1000]
                Bitmap b = new Bitmap(256, 256);
                using (Graphics g = Graphics.FromImage(b))
                    v.Viewport_Paint(v, new PaintEventArgs(g, v.ClientRectangle));
                Color c = b.GetPixel(128, 128);
                // (-144 + 1000) / 2000 * 255 is about 109, so the range 80..140 is mid-grey.
                Assert.InRange(c.R, 80, 140);
            }
        }

        [Theory]
        [InlineData("ct_s12.dcm")]   // 12 bits stored, sign-extended above the high bit as dcmtk writes them
        [InlineData("ct_z12.dcm")]   // 12 bits stored, zeros above the high bit
        public void TwelveBitSignedValuesReadTheSameWhateverStandsAboveTheHighBit(string fixture)
        {
            using (Viewport v = TestHost.Load(fixture))
            {
                // raw (20*(x+y) - 400)/2, plus the rescale intercept -1024
                Assert.Equal("-1224", v.img.GetPixelValue(0, 0));
                // Raw (20*126 - 400)/2 = 1060, and 1060 - 1024 = 36; at (0,0), -400/2 - 1024 =
                // -1224.
                Assert.Equal("36", v.img.GetPixelValue(63, 63));
            }
        }

        [Theory]
        [InlineData("multiframe.dcm")]
        [InlineData("encapsulated.dcm")]
        public void AMultiFrameObjectBecomesOneImagePerFrame(string fixture)
        {
            using (Viewport v = TestHost.Load(fixture))
            {
                Assert.Equal(4, v.imgs.Count);
                for (int f = 0; f < 4; f++)
                {
                    QCImage.Image im = (QCImage.Image)v.imgs[f];
                    // Frames are counted from 0.
                    Assert.Equal(f, im.frame_index);
                    // Pixel value is 60*frame + x + y; frame 2 gives 120 + 5 = 125.
                    Assert.Equal((60 * f + 3 + 2).ToString(), im.GetPixelValue(3, 2));
                }
            }
        }

        [Fact]
        public void MonochromeOneIsShownInverted()
        {
            using (Viewport v = TestHost.Load("mono1.dcm"))
            {
                Bitmap b = v.img.GetBitmap(new Size(256, 256));
                // stored 4*(x+y): 0 at the top left shows white, 248 at the bottom right black
                Assert.True(v.img.m_orig_invert);
                // The bitmap is read in image pixels: (31,31) is the bottom right, where 4*(31+31)
                // = 248.
                Assert.True(b.GetPixel(0, 0).GetBrightness() > 0.9);
                Assert.True(b.GetPixel(31, 31).GetBrightness() < 0.1);
            }
        }

        [Fact]
        public void TheOverlayPlaneIsDrawnOnThePicture()
        {
            using (Viewport v = TestHost.Load("overlay.dcm"))
            {
                Bitmap b = v.img.GetBitmap(new Size(256, 256));
                // plane 6000 sets rows 8..15; the picture there is 4*(x+y), dark at the left
                Assert.True(v.img.load_overlay_bitmap_menu);
                // The plane is drawn at full white over the darkest column.
                Assert.Equal(255, b.GetPixel(0, 8).R);
                Assert.Equal(255, b.GetPixel(0, 15).R);
                // Row 16 is just below the plane, so the picture shows through there.
                Assert.True(b.GetPixel(0, 16).R < 128);
            }
        }
    }
}
