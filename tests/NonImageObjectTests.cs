/*
 * Covers objects that are not plain pictures. A structured report and a non-DICOM file turn into
 * text pages from SRtoBMP.TextToBitmap. An encapsulated PDF gives one image per page sharing one
 * document, and a waveform is set aside as audio. A presentation state's text is placed at its
 * anchor. Pixels and Bands turn bitmaps into bytes, so pages can be compared byte for byte or
 * scanned for rows of text.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.Wave;
using QCImage;
using SRBitmapCreator;
using Xunit;

namespace QCImage.Tests
{
    public class NonImageObjectTests
    {
        public NonImageObjectTests()
        {
            TestHost.Install();
        }

        private static byte[] Pixels(Bitmap bm)
        {
            // Locking as 24bpp yields 3 bytes per pixel and rows padded to Stride, so two bitmaps
            // compare equal only when size and colours match.
            BitmapData d = bm.LockBits(new Rectangle(Point.Empty, bm.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] b = new byte[d.Stride * d.Height];
            Marshal.Copy(d.Scan0, b, 0, b.Length);
            bm.UnlockBits(d);
            return b;
        }

        // The rows of text on a page: per band of rows holding a dark pixel, its leftmost dark column
        private static int[] Bands(Bitmap bm)
        {
            byte[] b = Pixels(bm);
            // Stride is recovered from the padded buffer length, since Pixels returns the bytes
            // alone.
            int stride = b.Length / bm.Height;
            var lefts = new System.Collections.Generic.List<int>();
            bool inside = false;
            for (int y = 0; y < bm.Height; y++)
            {
                int left = -1;
                for (int x = 0; x < bm.Width && left < 0; x++)
                    if (b[y * stride + 3 * x] < 250)
                        left = x;
                // A run of consecutive inked rows is one text line. Its first row adds an entry,
                // later rows lower that entry to their leftmost ink, and a blank row ends the run.
                if (left >= 0 && !inside)
                    lefts.Add(left);
                else if (left >= 0)
                    lefts[lefts.Count - 1] = Math.Min(lefts[lefts.Count - 1], left);
                inside = left >= 0;
            }
            return lefts.ToArray();
        }

        [Fact]
        public void StructuredReportBecomesPagesOfItsLinesInOrder()
        {
            using (Viewport v = TestHost.Load("sr.dcm"))
            {
                Assert.Equal(2, v.imgs.Count);
                // header, then the content tree indented by depth; options.xml's SRDISPLAY turns ^ into a space
                ArrayList lines = new ArrayList { "Patient: Doe Jane   ID: QC0001", "Study: Chest study   Date: 20240102", "Chest Report", "",
                    "Findings", "    Finding: Small nodule", "    Finding site: Right lung", "    Diameter: 12 mm",
                    "Exam date: 20240102", "Signed at: 20240102103000", "Observer: Doe John", "Study UID: 1.2.3.4", "Impression: Line 1" };
                for (int i = 2; i <= 70; i++)
                    lines.Add("Line " + i);
                ArrayList pages = SRtoBMP.TextToBitmap(lines, v.dpi);
                Assert.Equal(2, pages.Count);
                for (int i = 0; i < 2; i++)
                {
                    QCImage.Image img = (QCImage.Image)v.imgs[i];
                    Assert.Equal(QCImage.Image.SOPType.SOP_SR, img.m_sop_type);
                    // Each report image must be the very bitmap TextToBitmap makes from these
                    // lines at the viewport's dpi.
                    Assert.Equal(Pixels((Bitmap)pages[i]), Pixels(img.bm));
                }
            }
        }

        [Fact]
        public void LinesFillLetterPagesInOrderIndentedByLeadingSpacesAndLongOnesWrap()
        {
            ArrayList lines = new ArrayList();
            for (int i = 0; i < 100; i++)
                lines.Add(i % 2 == 0 ? "H" : "    H");
            ArrayList pages = SRtoBMP.TextToBitmap(lines, 72);
            Assert.Equal(2, pages.Count);
            // At 72 dpi, 612 × 792 pixels is an 8.5 × 11 inch letter page.
            Assert.All(pages.Cast<Bitmap>(), p => Assert.Equal(new Size(612, 792), p.Size));
            int[] first = Bands((Bitmap)pages[0]), second = Bands((Bitmap)pages[1]);
            // 100 bands across both pages means every line is drawn, and none merge or go missing
            // across the page break.
            Assert.Equal(100, first.Length + second.Length);
            // Odd lines carry four leading spaces, so their ink starts more than 20 pixels right
            // of the unindented even lines.
            Assert.All(first.Where((l, i) => i % 2 == 1), l => Assert.True(l > first[0] + 20));
            Assert.All(first.Where((l, i) => i % 2 == 0), l => Assert.Equal(first[0], l));

            Bitmap wrapped = (Bitmap)SRtoBMP.TextToBitmap(new ArrayList { "    " + string.Join(" ", Enumerable.Repeat("word", 60)) }, 72)[0];
            int[] rows = Bands(wrapped);
            Assert.True(rows.Length > 1);
            // Every wrapped row of the long indented line starts at the same column, so
            // continuation rows keep the indent.
            Assert.All(rows, l => Assert.Equal(rows[0], l));
        }

        [Fact]
        public void EncapsulatedPdfGivesOneImagePerPageHoldingTheDocument()
        {
            using (Viewport v = TestHost.Load("pdf.dcm"))
            {
                QCImage.Image[] imgs = v.imgs.Cast<QCImage.Image>().ToArray();
                Assert.Equal(2, imgs.Length);
                Assert.All(imgs, i => Assert.Equal(QCImage.Image.SOPType.SOP_PDF, i.m_sop_type));
                TallComponents.PDF.Document doc = Assert.IsType<TallComponents.PDF.Document>(imgs[0].image_data);
                // Both page images hold the same Document object rather than one each.
                Assert.Same(doc, imgs[1].image_data);
                Assert.Equal(2, doc.Pages.Count);
            }
        }

        [Theory]
        [InlineData("wave.dcm")]
        [InlineData("wave_be.dcm")]
        public void WaveformIsSetAsideAndItsWaveFileHoldsTheTone(string fixture)
        {
            using (Viewport v = TestHost.Load(fixture))
            {
                // A waveform adds no image; it goes to waveforms_unassigned.
                Assert.Empty(v.imgs);
                Assert.Single(v.waveforms_unassigned);
                using (WaveFile wf = new WaveFile((QCImage.Image)v.waveforms_unassigned[0]))
                {
                    // The buffer is rewound, since WaveFileReader parses the header from the
                    // stream's current position.
                    wf.WaveBuffer.Position = 0;
                    WaveFileReader r = new WaveFileReader(wf.WaveBuffer);
                    Assert.Equal(1, r.WaveFormat.Channels);
                    Assert.Equal(8000, r.WaveFormat.SampleRate);
                    Assert.Equal(16, r.WaveFormat.BitsPerSample);
                    byte[] data = new byte[r.Length];
                    // 800 bytes of 16-bit mono data is 400 samples.
                    Assert.Equal(800, r.Read(data, 0, data.Length));
                    short[] samples = Enumerable.Range(0, 400).Select(n => BitConverter.ToInt16(data, 2 * n)).ToArray();
                    // A period of 8 samples at 8000 Hz is a 1000 Hz tone of amplitude 10000. The
                    // big-endian fixture must give the same samples.
                    Assert.Equal(Enumerable.Range(0, 400).Select(n => (short)Math.Round(10000 * Math.Sin(2 * Math.PI * n / 8))), samples);
                }
            }
        }

        [Theory]
        [InlineData("ct1.dcm", 40, 80)]      // 64 pixels shown on 256: the anchor, pixel (10,20), at (40,80)
        [InlineData("mammo.dcm", 80, 96)]    // 32 pixels shown flipped top to bottom: the anchor pixel on row 12
        public void APresentationStateTextWithNoBoxStandsAtItsAnchor(string image, int x, int y)
        {
            using (Viewport v = User.Load(image, "gsps.dcm"))
            using (Bitmap without = v.Painted())
            {
                Assert.Single(v.gsps);
                v.DrawGSPS = true; // as the host does when the viewer raises LoadGSPS
                using (Bitmap with = v.Painted())
                {
                    // Pixels that differ between the two paintings are the presentation state's
                    // text, so its top-left ink should sit near the anchor.
                    Point[] text = (from px in Enumerable.Range(0, 256) from py in Enumerable.Range(0, 256)
                                    where with.GetPixel(px, py) != without.GetPixel(px, py) select new Point(px, py)).ToArray();
                    Assert.NotEmpty(text);
                    Assert.InRange(text.Min(p => p.X), x - 2, x + 6);
                    Assert.InRange(text.Min(p => p.Y), y - 2, y + 6);
                }
            }
        }

        [Fact]
        public void FileThatIsNoDicomGivesTheErrorPage()
        {
            using (Viewport v = TestHost.Load("notdicom.dcm"))
            {
                Assert.Single(v.imgs);
                // The expected page is four blank lines and the message, rendered at 72 dpi.
                Bitmap page = (Bitmap)SRtoBMP.TextToBitmap(new ArrayList { "", "", "", "", "Unable to process image" }, 72)[0];
                Assert.Equal(Pixels(page), Pixels(((QCImage.Image)v.imgs[0]).bm));
            }
        }
    }
}
