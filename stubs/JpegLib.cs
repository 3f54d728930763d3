// Stand-in for the maker's JpegLib: the JPEG baseline, extended and lossless decoder,
// written here from what QCImage calls; not the maker's code.
using System;

namespace JpegLib
{
    public static class JpegLib
    {
        public static unsafe int Decompress(byte* src, int srcLen, byte* dst, int dstLen, int isRGB, int* width, int* height, int* ncomp, int* prec, int* format)
        {
            throw new NotImplementedException("#6");
        }
    }
}
