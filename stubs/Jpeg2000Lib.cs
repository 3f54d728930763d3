// Stand-in for the maker's Jpeg2000Lib: the JPEG 2000 decoder,
// written here from what QCImage calls; not the maker's code.
using System;

namespace Jpeg2000Lib
{
    public static class Jpeg2000Lib
    {
        public static unsafe int Decompress(byte* src, int srcLen, byte* dst, int dstLen, int* width, int* height, int* ncomp, int* prec, int* format)
        {
            throw new NotImplementedException("#6");
        }
    }
}
