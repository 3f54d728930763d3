using System;
using System.Drawing;
using System.Linq;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    public class CompressedImageTests
    {
        public CompressedImageTests()
        {
            // xUnit builds a new instance of the class for each test, so the host is installed
            // again before every test.
            TestHost.Install();
        }

        // The pixel's value(s) as the viewer reports them; a JPEG baseline monochrome image is decoded by GDI+ into bm.
        private static int[] Value(QCImage.Image img, int x, int y)
        {
            // Without a data buffer the image exists only as a bitmap, such as a baseline JPEG
            // decoded by GDI+, so the red channel stands for the grey value.
            if (img.m_databuffer == null)
                return new int[] { img.bm.GetPixel(x, y).R };
            // GetPixelValue gives one comma-separated value per sample: one for monochrome, three
            // for colour.
            return img.GetPixelValue(x, y).Split(',').Select(int.Parse).ToArray();
        }

        [Theory]
        [InlineData("ct1_rle.dcm", "ct1.dcm", 0)]             // RLE, decoded by Image itself
        [InlineData("ct1_jpegll57.dcm", "ct1.dcm", 0)]        // JPEG lossless, predictor 6, signed 16-bit
        [InlineData("ct1_jpegll70.dcm", "ct1.dcm", 0)]        // JPEG lossless, first-order predictor
        [InlineData("ct1_j2k.dcm", "ct1.dcm", 0)]             // JPEG 2000 lossless, signed 16-bit
        [InlineData("ct12_jpeg51.dcm", "ct12.dcm", 8)]        // JPEG extended, 12 bits
        [InlineData("mono8_jpeg50.dcm", "overlay.dcm", 4)]    // JPEG baseline monochrome, through GDI+
        [InlineData("rgb_rle.dcm", "rgb.dcm", 0)]             // RLE colour: one plane per colour
        [InlineData("rgb_jpeg50.dcm", "rgb.dcm", 8)]          // JPEG baseline YBR_FULL_422: Y Cb Cr kept, Image converts
        [InlineData("rgb_j2k91.dcm", "rgb.dcm", 4)]           // JPEG 2000 irreversible colour (YBR_ICT): planes of RGB
        public void ACompressedImageHasThePixelsOfItsSource(string file, string source, int tolerance)
        {
            using (Viewport c = TestHost.Load(file))
            using (Viewport s = TestHost.Load(source))
            {
                QCImage.Image ci = c.img, si = s.img;
                Assert.True(ci.IsLoaded());
                // The loop below walks the source's size and reads the same pixels from the
                // compressed image, so the sizes must match first.
                Assert.Equal(si.m_width, ci.m_width);
                Assert.Equal(si.m_height, ci.m_height);
                int worst = 0;
                for (int y = 0; y < si.m_height; y++)
                    for (int x = 0; x < si.m_width; x++)
                    {
                        int[] a = Value(ci, x, y), b = Value(si, x, y);
                        // A colour image decoded as monochrome, or the other way round, fails here
                        // rather than comparing the wrong samples.
                        Assert.Equal(b.Length, a.Length);
                        // Keeps the largest absolute difference over every sample and pixel; a
                        // tolerance of 0 makes a lossless codec match exactly.
                        worst = Math.Max(worst, a.Zip(b, (p, q) => Math.Abs(p - q)).Max());
                    }
                Assert.InRange(worst, 0, tolerance);
            }
        }

        [Theory]
        [InlineData("corrupt_jpeg70.dcm")]   // lossless JPEG stream cut short
        [InlineData("corrupt_j2k.dcm")]      // JPEG 2000 code stream with a broken SIZ marker
        public void ACorruptCompressedImageGivesTheUnableToProcessPage(string file)
        {
            // A corrupt stream does not throw; the image falls back to SOP_GSPS, which stands for
            // the unable-to-process page.
            using (Viewport v = TestHost.Load(file))
                Assert.Equal(QCImage.Image.SOPType.SOP_GSPS, v.img.m_sop_type);
        }
    }
}
