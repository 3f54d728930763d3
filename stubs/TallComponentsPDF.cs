// Stand-in for the maker's supplier library TallComponents.PDF: a PDF document and its pages,
// written here from what QCImage calls; not the supplier's code.
using System;
using System.IO;

namespace TallComponents.PDF
{
    public class Document
    {
        public Document(BinaryReader reader) { throw new NotImplementedException("#7"); }

        public PageCollection Pages { get { throw new NotImplementedException("#7"); } }
    }

    public class PageCollection
    {
        public int Count { get { throw new NotImplementedException("#7"); } }
    }
}
