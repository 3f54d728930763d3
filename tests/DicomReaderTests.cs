/*
 * Reads fixture files through DICOMHelper and checks what the reader returns: the same values
 * under three transfer syntaxes and sequence layouts, encapsulated pixel items, empty results for
 * absent tags, header-only and gzip reads, and a window of frames. Read opens a whole object with
 * 0 and 0 where AFrameWindowKeepsOnlyItsFrames passes 2 and 1, and with the last flag true. The
 * header test shows that a false last flag leaves out the private group (0009,xxxx). Each test
 * reads its own file, so no state passes between tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using Pacsgear.DicomLib;
using Pacsgear.Lib;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// The rules of the DICOM reader that Image.Load rests on (fixtures: tests/fixtures/make-fixtures.sh).
    /// </summary>
    public class DicomReaderTests
    {
        private static DicomObject Read(string fixture)
        {
            return DICOMHelper.ReadDicomObjFromURL(TestHost.Fixture(fixture), 0, 0, false, false, true);
        }

        [Theory]
        [InlineData("ct1.dcm", "1.2.840.10008.1.2", 0)]
        [InlineData("ct2.dcm", "1.2.840.10008.1.2", 1)] // sequences and items of undefined length
        [InlineData("explicit.dcm", "1.2.840.10008.1.2.1", 0)]
        [InlineData("bigendian.dcm", "1.2.840.10008.1.2.2", 0)]
        public void TheTransferSyntaxesAndSequenceLengthsGiveTheSameValues(string fixture, string ts, int slice)
        {
            DicomObject d = Read(fixture);
            string s = null;
            int i = 0;
            float f = 0;
            // (0002,0010) is the Transfer Syntax UID, held in the file meta information rather
            // than the dataset. The inline data names implicit little endian, explicit little
            // endian and explicit big endian.
            d.GetFileMetaInformation().GetS(0x0002, 0x0010, ref s);
            Assert.Equal(ts, s);
            Assert.True(d.GetS(0x0010, 0x0010, ref s));
            Assert.Equal("Doe^Jane", s);
            d.GetS(0x0028, 0x0010, ref s);
            Assert.Equal("64", s);
            d.GetS(0x0020, 0x0032, ref s);
            // Image Position (0020,0032) comes back as one backslash-separated string. ct2 is
            // slice 1 at z = 5, so it expects "-16\-16\5"; the indexed form on the next line picks
            // out the second value alone.
            Assert.Equal("-16\\-16\\" + 5 * slice, s);
            d.GetS(0x0020, 0x0032, 1, ref s);
            Assert.Equal("-16", s);
            // Pixel Representation 1 marks signed pixels, which is why the pixel check reads an
            // Int16.
            Assert.True(d.GetI(0x0028, 0x0103, ref i));
            Assert.Equal(1, i);
            Assert.True(d.GetF(0x0028, 0x0030, 1, ref f));
            Assert.Equal(0.5f, f);
            // GetSize_ge counts the values of a tag: Image Orientation has six direction cosines.
            Assert.Equal(6, d.GetSize_ge(0x0020, 0x0037));

            // native pixel data: one item, little-endian shorts whatever the file's byte order
            byte[] px = null;
            Assert.Equal(1, d.GetSize_ge(0x7FE0, 0x0010));
            Assert.True(d.GetB(0x7FE0, 0x0010, 0, ref px));
            Assert.Equal(64 * 64 * 2, px.Length);
            // Pixel (5, 7) starts at byte 2 × (7 × 64 + 5) = 906 in row-major order. For slice 0
            // it holds 20 × 12 − 400 = −160, whichever byte order the file used.
            Assert.Equal(20 * (5 + 7) - 400 + 100 * slice, BitConverter.ToInt16(px, 2 * (7 * 64 + 5)));

            // ReferencedImageSequence: two items, the second with a nested sequence
            TagValue tv = d.GetVR(0x0008, 0x1140);
            TagList items = tv.GetTagList();
            Assert.Equal(2, items.Count);
            ((DicomObject)tv.GetValue().Value).GetS(0x0008, 0x1155, ref s);
            Assert.Equal("1.2.3.4", s);
            DicomObject code = (DicomObject)((DicomObject)items.GetTag(1).Value).GetVR(0x0040, 0xA170).GetValue().Value;
            code.GetS(0x0008, 0x0100, ref s);
            Assert.Equal("121311", s);
            // Slice Thickness follows the sequences in tag order, so reading it checks that the
            // parser resumes correctly after items of undefined length in ct2.
            d.GetS(0x0018, 0x0050, ref s);
            Assert.Equal("5", s);
        }

        [Fact]
        public void EncapsulatedPixelDataIsReadAsItemsAfterTheOffsetTable()
        {
            DicomObject d = Read("encapsulated.dcm");
            byte[] item = null;
            // There are five items: the basic offset table, then four fragments. The table's 16
            // bytes hold four 32-bit offsets, and the first offset is 0.
            Assert.Equal(5, d.GetSize_ge(0x7FE0, 0x0010));
            d.GetB(0x7FE0, 0x0010, 0, ref item);
            Assert.Equal(16, item.Length);
            Assert.Equal(0, BitConverter.ToInt32(item, 0));
            int second = BitConverter.ToInt32(item, 4);
            d.GetB(0x7FE0, 0x0010, 1, ref item);
            // Offsets count from the first fragment's item header, and each header is 8 bytes (tag
            // plus length), so the second offset minus 8 is the first fragment's length.
            Assert.Equal(second - 8, item.Length);
            Assert.Equal(1, BitConverter.ToInt32(item, 0));
        }

        [Fact]
        public void AbsentTagsAndValuesGiveNothing()
        {
            DicomObject d = Read("ct1.dcm");
            string s = null;
            int i = 7;
            byte[] b = new byte[1];
            // An absent tag gives false and leaves s as an empty string, not null.
            Assert.False(d.GetS(0x0010, 0x1010, ref s));
            Assert.Equal("", s);
            // Index 3 is past the three values of Image Position.
            Assert.False(d.GetS(0x0020, 0x0032, 3, ref s));
            // GetI leaves i untouched at 7 when the tag is absent, while GetB on the next check
            // nulls b.
            Assert.False(d.GetI(0x0028, 0x0008, ref i));
            Assert.Equal(7, i);
            Assert.False(d.GetB(0x6000, 0x3000, ref b));
            Assert.Null(b);
            Assert.Null(d.GetVR(0x5200, 0x9229));
            Assert.Equal(0, d.GetSize_ge(0x0028, 0x1055));
        }

        [Fact]
        public void TheHeaderStopsAtThePixelDataAndPrivateGroupsAreLeftOutOnRequest()
        {
            string s = null;
            // A header read stops before the pixel data but keeps the private tag (0009,1001).
            DicomObject header = DICOMHelper.ReadDicomHeaderFromURL(TestHost.Fixture("ct1.dcm"), false);
            Assert.Equal(0, header.GetSize_ge(0x7FE0, 0x0010));
            Assert.True(header.GetS(0x0009, 0x1001, ref s));
            // With the last flag false the private tag is gone, but the pixel data is read.
            DicomObject all = DICOMHelper.ReadDicomObjFromURL(TestHost.Fixture("ct1.dcm"), 0, 0, false, false, false);
            Assert.False(all.GetS(0x0009, 0x1001, ref s));
            Assert.Equal(1, all.GetSize_ge(0x7FE0, 0x0010));
        }

        [Fact]
        public void AFrameWindowKeepsOnlyItsFrames()
        {
            // The 2 and 1 ask for two frames starting at frame 1, so frames 1 and 2 of 32×32
            // one-byte pixels come back as one item.
            DicomObject d = DICOMHelper.ReadDicomObjFromURL(TestHost.Fixture("multiframe.dcm"), 2, 1, false, false, true);
            byte[] px = null;
            d.GetB(0x7FE0, 0x0010, 0, ref px);
            Assert.Equal(2, d.MaxFrames);
            Assert.Equal(1, d.FrameOffset);
            Assert.Equal(2 * 32 * 32, px.Length);
            // The fixture's values are 60 × frame + x + y. The first byte is frame 1 at (0, 0) =
            // 60, and the last byte is frame 2 at (31, 31) = 182.
            Assert.Equal(60 * 1, px[0]);
            Assert.Equal(60 * 2 + 31 + 31, px[px.Length - 1]);
        }

        [Fact]
        public void ACompressedLocationIsAGZipStreamOfTheFile()
        {
            string path = Path.GetTempFileName();
            byte[] data = File.ReadAllBytes(TestHost.Fixture("ct1.dcm"));
            // The finally block deletes the temp file even when an assertion fails.
            try
            {
                using (GZipStream z = new GZipStream(File.Create(path), CompressionMode.Compress))
                    z.Write(data, 0, data.Length);
                string s = null;
                // The true flag makes the reader treat the path as a gzip stream of the file.
                DICOMHelper.ReadDicomHeaderFromURL(path, true).GetS(0x0010, 0x0020, ref s);
                Assert.Equal("QC0001", s);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
