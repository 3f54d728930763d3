// Stand-in for the maker's Jpeg2000Lib: the JPEG 2000 decoder,
// written here from what QCImage calls; not the maker's code. Hands on to the OpenJpeg types of PdfPig.Filters.Jpx.OpenJpeg.
using System;
using System.IO;
using OpenJpeg;

namespace Jpeg2000Lib
{
    public static class Jpeg2000Lib
    {
        // Decodes a J2K code stream or JP2 file into dst, one plane per component (1 byte a sample up to
        // 8 bits, else 2 little-endian bytes); with dst null only the out-parameters are filled.
        // format is 1 for a J2K code stream, 2 for a JP2 file.
        public static unsafe int Decompress(byte* src, int srcLen, byte* dst, int dstLen, int* width, int* height, int* ncomp, int* prec, int* format)
        {
            byte[] input = new byte[srcLen];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)src, input, 0, srcLen);
            CodecFormat codec = (srcLen > 4 && input[0] == 0xFF && input[1] == 0x4F) ? CodecFormat.Jpeg2K : CodecFormat.Jpeg2P;
            CompressionInfo cinfo = new CompressionInfo(true, codec);
            JPXImage image;
            using (MemoryStream stream = new MemoryStream(input))
            {
                cinfo.SetupDecoder(cinfo.OpenCIO(stream, true), new DecompressionParameters());
                if (!cinfo.ReadHeader(out image))
                    throw new InvalidDataException("JPEG 2000 header unreadable");
                *width = image.Width;
                *height = image.Height;
                *ncomp = image.NumberOfComponents;
                *prec = image.MaxBPC;
                *format = (int)codec;
                if (dst == null)
                    return 0;
                if (!cinfo.Decode(image) || !cinfo.EndDecompress())
                    throw new InvalidDataException("JPEG 2000 data undecodable");
            }
            int unit = (image.MaxBPC > 8) ? 2 : 1;
            int i = 0;
            foreach (OpenJpeg.Internal.ImageComp comp in image.Components)
            {
                foreach (int v in comp.Data)
                {
                    if (i + unit > dstLen)
                        return 0;
                    dst[i++] = (byte)v;
                    if (unit == 2)
                        dst[i++] = (byte)(v >> 8);
                }
            }
            return 0;
        }
    }
}
