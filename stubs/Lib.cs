// Stand-in for the maker's Pacsgear.Lib: the logger and the DICOM file/URL readers,
// written here from what QCImage calls; not the maker's code.
using System;
using System.IO;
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
        public static DicomObject ReadDicomHeaderFromURL(string location, bool compressed) { throw new NotImplementedException("#3"); }
        public static DicomObject ReadDicomObjFromURL(string location, int maxFrames, int firstFrame, bool compressed, bool unused, bool readPrivate) { throw new NotImplementedException("#3"); }
        public static DicomObject ReadDicomObjFromStream(Stream stream, bool compressed) { throw new NotImplementedException("#3"); }
    }
}
