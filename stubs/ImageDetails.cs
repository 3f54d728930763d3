// Stand-in for the maker's Pacsgear.DicomLib ImageDetails dialog: lists a DICOM object's elements,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Windows.Forms;

namespace Pacsgear.DicomLib
{
    public class ImageDetails : Form
    {
        public ImageDetails(DicomObject dicomObject, bool all) { throw new NotImplementedException("#8"); }
    }
}
