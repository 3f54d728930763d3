// Stand-in for the maker's supplier library TallComponents.PDF: a PDF document and its pages,
// written here from what QCImage calls; not the supplier's code. Hands on to PdfPig.
using System;
using System.IO;
using UglyToad.PdfPig;

namespace TallComponents.PDF
{
    public class Document
    {
        private readonly PageCollection pages;

        public Document(BinaryReader reader)
        {
            MemoryStream ms = new MemoryStream();
            reader.BaseStream.CopyTo(ms);
            using (PdfDocument pdf = PdfDocument.Open(ms.ToArray()))
                pages = new PageCollection(pdf.NumberOfPages);
        }

        public PageCollection Pages { get { return pages; } }
    }

    public class PageCollection
    {
        private readonly int count;

        internal PageCollection(int count) { this.count = count; }

        public int Count { get { return count; } }
    }
}
