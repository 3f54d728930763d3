// Stand-in for the maker's JpegLib: the JPEG baseline, extended and lossless decoder,
// written here from what QCImage calls; not the maker's code. Hands on to the JpegLibrary package.
using System;
using JpegLibrary;

namespace JpegLib
{
    public static class JpegLib
    {
        // Decodes src into dst as interleaved samples (1 byte each up to 8 bits, else 2 little-endian bytes).
        // isRGB: the colour components are taken as they are coded (RGB or, for YBR_FULL_422, Y Cb Cr,
        // which Image converts); else Y Cb Cr is converted to RGB. format is the JPEG process (SOFn - SOF0).
        public static unsafe int Decompress(byte* src, int srcLen, byte* dst, int dstLen, int isRGB, int* width, int* height, int* ncomp, int* prec, int* format)
        {
            byte[] input = new byte[srcLen];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)src, input, 0, srcLen);
            JpegDecoder decoder = new JpegDecoder();
            decoder.SetInput(input);
            decoder.Identify();
            *width = decoder.Width;
            *height = decoder.Height;
            *ncomp = decoder.NumberOfComponents;
            *prec = decoder.Precision;
            *format = decoder.StartOfFrame - JpegMarker.StartOfFrame0;
            Writer writer = new Writer(*width, *height, *ncomp, decoder.Precision, *format == 3);
            decoder.SetOutputWriter(writer);
            decoder.Decode();
            int[] s = writer.samples;
            if (*format == 3)
                Repredict(s, input, *width, *height, *ncomp, decoder.Precision);
            if (isRGB == 0 && *ncomp == 3)
            {
                int half = 1 << (decoder.Precision - 1);
                for (int i = 0; i < s.Length; i += 3)
                {
                    double y = s[i], cb = s[i + 1] - half, cr = s[i + 2] - half;
                    s[i] = writer.Clamp((int)Math.Round(y + 1.402 * cr));
                    s[i + 1] = writer.Clamp((int)Math.Round(y - 0.344136 * cb - 0.714136 * cr));
                    s[i + 2] = writer.Clamp((int)Math.Round(y + 1.772 * cb));
                }
            }
            int unit = (decoder.Precision > 8) ? 2 : 1;
            int n = Math.Min(s.Length, dstLen / unit);
            for (int i = 0; i < n; i++)
            {
                dst[i * unit] = (byte)s[i];
                if (unit == 2)
                    dst[i * unit + 1] = (byte)(s[i] >> 8);
            }
            return 0;
        }

        // JpegLibrary predicts the first line with the selected predictor, taking 2^(P-1) for the line above,
        // and takes the neighbours as signed 16-bit numbers; the standard predicts the first line from the left
        // and takes the samples unsigned. Recover each difference from JpegLibrary's prediction and predict
        // again as the standard says (one sample per component and MCU, no restart intervals).
        static void Repredict(int[] s, byte[] jpeg, int w, int h, int n, int precision)
        {
            int i = 2;
            while (jpeg[i + 1] != 0xDA)
                i += 2 + (jpeg[i + 2] << 8) + jpeg[i + 3];
            int sv = jpeg[i + 5 + 2 * jpeg[i + 4]];
            int first = 1 << (precision - 1), max = (1 << precision) - 1;
            int[] lib = (int[])s.Clone();
            for (int k = 0; k < w * h * n; k++)
            {
                int x = k / n % w, left = k - n, up = k - w * n, libPred = first, pred = first;
                if (up < 0 && x > 0)
                {
                    libPred = Predict(sv, lib[left], first, first);
                    pred = s[left];
                }
                else if (up >= 0 && x == 0)
                {
                    libPred = lib[up];
                    pred = s[up];
                }
                else if (up >= 0)
                {
                    libPred = Predict(sv, lib[left], lib[up], lib[up - n]);
                    pred = Predict(sv, s[left], s[up], s[up - n]);
                }
                s[k] = (lib[k] - libPred + pred) & max;
            }
        }

        static int Predict(int sv, int a, int b, int c)
        {
            switch (sv)
            {
                case 1: return a;
                case 2: return b;
                case 3: return c;
                case 4: return a + b - c;
                case 5: return a + ((b - c) >> 1);
                case 6: return b + ((a - c) >> 1);
                default: return (a + b) >> 1;
            }
        }

        class Writer : JpegBlockOutputWriter
        {
            public int[] samples;
            int w, h, n, max;
            bool lossless;

            public Writer(int width, int height, int ncomp, int precision, bool lossless)
            {
                this.lossless = lossless;
                w = width;
                h = height;
                n = ncomp;
                max = (1 << precision) - 1;
                samples = new int[width * height * ncomp];
            }

            public int Clamp(int v)
            {
                return Math.Max(0, Math.Min(max, v));
            }

            public override unsafe void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                fixed (short* block = &blockRef)
                {
                    for (int yy = 0; yy < 8 && y + yy < h; yy++)
                        for (int xx = 0; xx < 8 && x + xx < w; xx++)
                            samples[((y + yy) * w + x + xx) * n + componentIndex] = lossless ? block[yy * 8 + xx] : Clamp(block[yy * 8 + xx]);
                }
            }
        }
    }
}
