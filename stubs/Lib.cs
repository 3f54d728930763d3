// Stand-in for the maker's Pacsgear.Lib: the logger and the DICOM file/URL readers,
// written here from what QCImage calls; not the maker's code.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Pacsgear.DicomLib;

namespace Pacsgear.Lib
{
    public class CLogger
    {
        private readonly string path;

        public CLogger(string name)
        {
            path = Path.Combine(Path.GetTempPath(), name + ".log");
        }

        public void WriteMessage(string level, string text)
        {
            try
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }

    public static class DICOMHelper
    {
        /// <summary>The object up to the pixel data; location: a file path or an http(s) URL</summary>
        public static DicomObject ReadDicomHeaderFromURL(string location, bool compressed)
        {
            return DicomObject.Read(Fetch(location, compressed), true, true, 0, 0);
        }

        /// <summary>The whole object; maxFrames &gt; 0: of native multi-frame pixel data only frames firstFrame.. firstFrame+maxFrames-1</summary>
        public static DicomObject ReadDicomObjFromURL(string location, int maxFrames, int firstFrame, bool compressed, bool unused, bool readPrivate)
        {
            return DicomObject.Read(Fetch(location, compressed), false, readPrivate, maxFrames, firstFrame);
        }

        public static DicomObject ReadDicomObjFromStream(Stream stream, bool compressed)
        {
            return DicomObject.Read(Bytes(stream, compressed), false, true, 0, 0);
        }

        // compressed: the bytes are a GZip stream of the DICOM file (the .cmp cache)
        private static byte[] Bytes(Stream stream, bool compressed)
        {
            MemoryStream m = new MemoryStream();
            using (stream)
                (compressed ? new GZipStream(stream, CompressionMode.Decompress) : stream).CopyTo(m);
            return m.ToArray();
        }

        private static byte[] Fetch(string location, bool compressed)
        {
            if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                using (WebClient web = new WebClient())
                    return Bytes(new MemoryStream(web.DownloadData(location)), compressed);
            return Bytes(File.OpenRead(location), compressed);
        }
    }
}
