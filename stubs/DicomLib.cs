// Stand-in for the maker's Pacsgear.DicomLib: a DICOM Part 10 reader and object model,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Collections;

namespace Pacsgear.DicomLib
{
    public class Tag
    {
        public object Value;
    }

    public class TagList
    {
        public int Count { get { throw new NotImplementedException("#3"); } }
        public Tag GetTag(int i) { throw new NotImplementedException("#3"); }
    }

    public class TagValue
    {
        public Tag GetValue() { throw new NotImplementedException("#3"); }
        public TagList GetTagList() { throw new NotImplementedException("#3"); }
    }

    public class GroupList
    {
        public TagValue GetVR(int group, int element) { throw new NotImplementedException("#3"); }
    }

    public class ExtTag
    {
        public int group;
        public int element;
        public string vr;
        public int index;
        public string value;
        public bool remove;
        public ExtTag subtag;

        public ExtTag(int g, int e, string vr, int index, string value, bool remove)
        {
            group = g;
            element = e;
            this.vr = vr;
            this.index = index;
            this.value = value;
            this.remove = remove;
        }
    }

    public partial class DicomObject : GroupList
    {
        public int MaxFrames;
        public int FrameOffset;

        public bool GetS(int group, int element, ref string value) { throw new NotImplementedException("#3"); }
        public bool GetS(int group, int element, int index, ref string value) { throw new NotImplementedException("#3"); }
        public bool GetI(int group, int element, ref int value) { throw new NotImplementedException("#3"); }
        public bool GetI(int group, int element, int index, ref int value) { throw new NotImplementedException("#3"); }
        public bool GetF(int group, int element, int index, ref float value) { throw new NotImplementedException("#3"); }
        public bool GetB(int group, int element, ref byte[] value) { throw new NotImplementedException("#3"); }
        public bool GetB(int group, int element, int index, ref byte[] value) { throw new NotImplementedException("#3"); }
        public int GetSize_ge(int group, int element) { throw new NotImplementedException("#3"); }
        public void Clear() { throw new NotImplementedException("#3"); }
        public void CopyData(DicomObject source) { throw new NotImplementedException("#3"); }
        public void Remove(int group, int element) { throw new NotImplementedException("#3"); }
        public void Set(int group, int element, string value) { throw new NotImplementedException("#3"); }
        public void Set(int group, int element, int index, string value) { throw new NotImplementedException("#3"); }
        public void Apply(ExtTag tag) { throw new NotImplementedException("#3"); }
        public DicomObject GetFileMetaInformation() { throw new NotImplementedException("#3"); }
    }
}
