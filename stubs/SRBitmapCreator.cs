// Stand-in for the maker's SRBitmapCreator: renders structured-report text into page bitmaps,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Collections;
using System.Xml;
using Pacsgear.DicomLib;

namespace SRBitmapCreator
{
    public static class SRtoBMP
    {
        public static XmlNode ReplaceText;

        public static ArrayList TextToBitmap(DicomObject sr, int dpi) { throw new NotImplementedException("#7"); }
        public static ArrayList TextToBitmap(ArrayList lines, int dpi) { throw new NotImplementedException("#7"); }
    }
}
