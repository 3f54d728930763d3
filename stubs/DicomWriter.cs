// Stand-in for the maker's Pacsgear.DicomLib: the DICOM Part 10 writer (export),
// written here from what QCImage calls; not the maker's code.
using System;

namespace Pacsgear.DicomLib
{
    public partial class DicomObject
    {
        public void Write(string file) { throw new NotImplementedException("#8"); }
    }
}
