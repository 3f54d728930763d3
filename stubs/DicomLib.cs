// Stand-in for the maker's Pacsgear.DicomLib: a DICOM Part 10 reader and object model,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pacsgear.DicomLib
{
    public class Tag
    {
        public object Value;
    }

    public class TagList
    {
        internal List<Tag> tags = new List<Tag>();
        public int Count { get { return tags.Count; } }
        public Tag GetTag(int i) { return tags[i]; }
    }

    public class TagValue
    {
        internal DicomElement element;
        internal TagValue(DicomElement el) { element = el; }

        /// <summary>The first value: a sequence's first item (a DicomObject), the first fragment, or the text.</summary>
        public Tag GetValue()
        {
            TagList l = GetTagList();
            return l.Count > 0 ? l.GetTag(0) : new Tag();
        }

        /// <summary>The items of a sequence (DicomObject), the fragments of encapsulated data (byte[]), or the value.</summary>
        public TagList GetTagList()
        {
            TagList l = new TagList();
            if (element.items != null)
                foreach (object o in element.items)
                    l.tags.Add(new Tag { Value = o });
            else
                l.tags.Add(new Tag { Value = element.Text() });
            return l;
        }
    }

    /// <summary>
    /// One element. raw holds the value's bytes as they stand in the file (big = big-endian numbers),
    /// text the value once Set; items the items of a sequence (DicomObject) or of encapsulated data (byte[]).
    /// </summary>
    internal class DicomElement
    {
        public ushort group, element;
        public string vr;
        public bool big;
        public byte[] raw;
        public string text;
        public ArrayList items;

        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public string[] Values()
        {
            if (text == null && raw != null)
            {
                int size = vr == "US" || vr == "SS" ? 2 : vr == "UL" || vr == "SL" || vr == "FL" || vr == "AT" ? 4 : vr == "FD" ? 8 : 0;
                if (size > 0)
                {
                    string[] v = new string[raw.Length / size];
                    for (int i = 0; i < v.Length; i++)
                    {
                        byte[] b = new byte[size];
                        Array.Copy(raw, i * size, b, 0, size);
                        if (big != !BitConverter.IsLittleEndian)
                            Array.Reverse(b);
                        switch (vr)
                        {
                            case "US": v[i] = BitConverter.ToUInt16(b, 0).ToString(); break;
                            case "SS": v[i] = BitConverter.ToInt16(b, 0).ToString(); break;
                            case "UL": v[i] = BitConverter.ToUInt32(b, 0).ToString(); break;
                            case "SL": v[i] = BitConverter.ToInt32(b, 0).ToString(); break;
                            case "FL": v[i] = BitConverter.ToSingle(b, 0).ToString(CultureInfo.InvariantCulture); break;
                            case "FD": v[i] = BitConverter.ToDouble(b, 0).ToString(CultureInfo.InvariantCulture); break;
                            case "AT": v[i] = (BitConverter.ToUInt32(b, 0) >> 16 | BitConverter.ToUInt32(b, 0) << 16).ToString("X8"); break;
                        }
                    }
                    return v;
                }
            }
            string s = Text();
            return s.Length == 0 ? new string[0] : s.Split('\\');
        }

        public string Text()
        {
            if (text != null)
                return text;
            if (raw == null)
                return "";
            if (vr == "US" || vr == "SS" || vr == "UL" || vr == "SL" || vr == "FL" || vr == "FD" || vr == "AT")
                return string.Join("\\", Values());
            return Latin1.GetString(raw).Trim(' ', '\0');
        }
    }

    public class GroupList
    {
        /// <summary>The elements by (group &lt;&lt; 16 | element), in tag order (a writer walks them in this order).</summary>
        internal SortedDictionary<uint, DicomElement> elements = new SortedDictionary<uint, DicomElement>();

        internal DicomElement Find(int group, int element)
        {
            DicomElement el;
            elements.TryGetValue((uint)group << 16 | (uint)element, out el);
            return el;
        }

        public TagValue GetVR(int group, int element)
        {
            DicomElement el = Find(group, element);
            return el == null ? null : new TagValue(el);
        }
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

        /// <summary>
        /// Implicit VR carries no VRs: those of the tags the code reads as numbers, bytes or sequences
        /// (group 60xx as 6000). Every other element reads as text. Add entries here.
        /// </summary>
        internal static readonly Dictionary<uint, string> ImplicitVR = new Dictionary<uint, string>
        {
            { 0x00280002, "US" }, { 0x00280006, "US" }, { 0x00280010, "US" }, { 0x00280011, "US" },
            { 0x00280100, "US" }, { 0x00280101, "US" }, { 0x00280102, "US" }, { 0x00280103, "US" },
            { 0x00281101, "US" }, { 0x00281102, "US" }, { 0x00281103, "US" },
            { 0x00281201, "OW" }, { 0x00281202, "OW" }, { 0x00281203, "OW" },
            { 0x00283002, "US" }, { 0x00283006, "US" }, { 0x003A0005, "US" }, { 0x54001004, "US" },
            { 0x54001010, "OW" }, { 0x00420011, "OB" }, { 0x7FE00010, "OW" },
            { 0x60000010, "US" }, { 0x60000011, "US" }, { 0x60000050, "SS" }, { 0x60000051, "US" },
            { 0x60000100, "US" }, { 0x60000102, "US" }, { 0x60003000, "OW" },
            { 0x00700010, "FL" }, { 0x00700011, "FL" }, { 0x00700014, "FL" }, { 0x00700022, "FL" },
            { 0x00081115, "SQ" }, { 0x00081140, "SQ" }, { 0x00209071, "SQ" }, { 0x00209116, "SQ" },
            { 0x00283010, "SQ" }, { 0x00283110, "SQ" }, { 0x00289110, "SQ" }, { 0x00289132, "SQ" },
            { 0x00700001, "SQ" }, { 0x00700008, "SQ" }, { 0x00700009, "SQ" }, { 0x52009229, "SQ" },
            { 0x52009230, "SQ" }, { 0x54000100, "SQ" }, { 0x0040A170, "SQ" },
        };

        public bool GetS(int group, int element, ref string value) { return GetS(group, element, -1, ref value); }

        /// <summary>index &lt; 0: the whole value; else the index-th of the backslash-separated values</summary>
        public bool GetS(int group, int element, int index, ref string value)
        {
            DicomElement el = Find(group, element);
            string[] v = el == null || el.items != null ? null : el.Values();
            value = "";
            if (v == null || (index >= 0 && index >= v.Length))
                return false;
            value = index < 0 ? el.Text() : v[index].Trim(' ', '\0');
            return true;
        }

        public bool GetI(int group, int element, ref int value) { return GetI(group, element, 0, ref value); }

        public bool GetI(int group, int element, int index, ref int value)
        {
            float f = 0;
            string s = null;
            int i;
            if (!GetS(group, element, index < 0 ? 0 : index, ref s))
                return false;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                value = i;
            else if (GetF(group, element, index, ref f))
                value = (int)f;
            else
                return false;
            return true;
        }

        public bool GetF(int group, int element, int index, ref float value)
        {
            string s = null;
            double d;
            if (!GetS(group, element, index < 0 ? 0 : index, ref s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return false;
            value = (float)d;
            return true;
        }

        public bool GetB(int group, int element, ref byte[] value) { return GetB(group, element, 0, ref value); }

        /// <summary>The bytes as they stand in the file; encapsulated data: item index (0 = basic offset table)</summary>
        public bool GetB(int group, int element, int index, ref byte[] value)
        {
            DicomElement el = Find(group, element);
            value = null;
            if (el == null)
                return false;
            if (el.items != null)
                value = index < el.items.Count ? el.items[index] as byte[] : null;
            else if (index == 0)
                value = el.text != null ? DicomElement.Latin1.GetBytes(el.text) : el.raw;
            return value != null;
        }

        /// <summary>The count of values (sequences and encapsulated data: of items; native pixel data: 1)</summary>
        public int GetSize_ge(int group, int element)
        {
            DicomElement el = Find(group, element);
            if (el == null)
                return 0;
            if (el.items != null)
                return el.items.Count;
            if (el.text == null && (el.vr == "OB" || el.vr == "OW" || el.vr == "OF" || el.vr == "OD" || el.vr == "OL"))
                return 1;
            return el.Values().Length;
        }

        public void Clear()
        {
            elements.Clear();
            MaxFrames = FrameOffset = 0;
        }

        public void CopyData(DicomObject source)
        {
            foreach (KeyValuePair<uint, DicomElement> kv in source.elements)
                elements[kv.Key] = kv.Value;
            MaxFrames = source.MaxFrames;
            FrameOffset = source.FrameOffset;
        }

        public void Remove(int group, int element)
        {
            elements.Remove((uint)group << 16 | (uint)element);
        }

        public void Set(int group, int element, string value) { Set(group, element, -1, value); }

        /// <summary>Sets the whole value (index &lt; 0) or the index-th backslash-separated value, kept as text</summary>
        public void Set(int group, int element, int index, string value)
        {
            DicomElement el = Find(group, element);
            if (el == null)
            {
                string vr;
                ImplicitVR.TryGetValue(Key(group, element), out vr);
                el = new DicomElement { group = (ushort)group, element = (ushort)element, vr = vr ?? "UN" };
                elements[(uint)group << 16 | (uint)element] = el;
            }
            if (index >= 0)
            {
                List<string> v = new List<string>(el.Values());
                while (v.Count <= index)
                    v.Add("");
                v[index] = value;
                value = string.Join("\\", v.ToArray());
            }
            el.text = value;
            el.raw = null;
            el.items = null;
        }

        /// <summary>Sets value `index` of the tag, or removes it; with a subtag, applies that inside item `index` of the sequence</summary>
        public void Apply(ExtTag tag)
        {
            if (tag.remove)
                Remove(tag.group, tag.element);
            else if (tag.subtag != null)
            {
                DicomElement el = Find(tag.group, tag.element);
                if (el == null || el.items == null)
                {
                    el = new DicomElement { group = (ushort)tag.group, element = (ushort)tag.element, vr = "SQ", items = new ArrayList() };
                    elements[(uint)tag.group << 16 | (uint)tag.element] = el;
                }
                int item = tag.index < 0 ? 0 : tag.index;
                while (el.items.Count <= item)
                    el.items.Add(new DicomObject());
                ((DicomObject)el.items[item]).Apply(tag.subtag);
            }
            else
                Set(tag.group, tag.element, tag.index, tag.value);
        }

        public DicomObject GetFileMetaInformation()
        {
            DicomObject meta = new DicomObject();
            foreach (KeyValuePair<uint, DicomElement> kv in elements)
                if (kv.Key >> 16 == 0x0002)
                    meta.elements[kv.Key] = kv.Value;
            return meta;
        }

        private static uint Key(int group, int element)
        {
            return (uint)((group & 0xFF01) == 0x6000 ? 0x6000 : group) << 16 | (uint)element;
        }

        #region Part 10 reader
        private const uint Undefined = 0xFFFFFFFF;
        private static readonly string[] LongVRs = { "OB", "OW", "OF", "OD", "OL", "OV", "SQ", "UT", "UN", "UC", "UR", "SV", "UV" };

        private class Reader
        {
            public byte[] b;
            public int pos;
            public bool big, implicitVR, readPrivate, header;

            public ushort U16(int p) { return big ? (ushort)(b[p] << 8 | b[p + 1]) : (ushort)(b[p] | b[p + 1] << 8); }
            public uint U32(int p) { return big ? (uint)U16(p) << 16 | U16(p + 2) : U16(p) | (uint)U16(p + 2) << 16; }
        }

        /// <summary>
        /// Reads a Part 10 file: preamble, meta group, then the data set in its transfer syntax. header: stop at the
        /// pixel data; maxFrames &gt; 0: of native multi-frame pixel data keep frames firstFrame.. firstFrame+maxFrames-1.
        /// </summary>
        internal static DicomObject Read(byte[] data, bool header, bool readPrivate, int maxFrames, int firstFrame)
        {
            if (data.Length < 132 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
                throw new FormatException("not a DICOM Part 10 file");
            DicomObject o = new DicomObject();
            Reader r = new Reader { b = data, pos = 132, readPrivate = true };
            while (r.pos + 8 <= data.Length && r.U16(r.pos) == 0x0002)
                o.ReadElement(r);
            string ts = "";
            o.GetS(0x0002, 0x0010, ref ts);
            r.implicitVR = ts == "1.2.840.10008.1.2";
            r.big = ts == "1.2.840.10008.1.2.2";
            r.readPrivate = readPrivate;
            r.header = header;
            o.ReadDataSet(r, data.Length);

            DicomElement px = o.Find(0x7FE0, 0x0010);
            int bits = 0, rows = 0, columns = 0, samples = 1;
            o.GetI(0x0028, 0x0100, ref bits);
            if (px != null && px.raw != null && r.big && bits > 8)
            {
                for (int i = 0; i + bits / 8 <= px.raw.Length; i += bits / 8)
                    Array.Reverse(px.raw, i, bits / 8);
                px.big = false;
            }
            o.GetI(0x0028, 0x0010, ref rows);
            o.GetI(0x0028, 0x0011, ref columns);
            o.GetI(0x0028, 0x0002, ref samples);
            int frame = rows * columns * samples * bits / 8;
            if (px != null && px.raw != null && maxFrames > 0 && frame > 0)
            {
                int total = px.raw.Length / frame;
                o.FrameOffset = Math.Min(firstFrame, total);
                o.MaxFrames = Math.Min(maxFrames, total - o.FrameOffset);
                byte[] kept = new byte[o.MaxFrames * frame];
                Array.Copy(px.raw, o.FrameOffset * frame, kept, 0, kept.Length);
                px.raw = kept;
            }
            return o;
        }

        /// <summary>Reads elements up to end or an item delimiter</summary>
        private void ReadDataSet(Reader r, int end)
        {
            while (r.pos + 8 <= end)
            {
                if (r.U16(r.pos) == 0xFFFE)
                {
                    r.pos += 8;
                    if (r.U16(r.pos - 6) == 0xE00D)
                        return;
                    continue;
                }
                if (r.header && r.U16(r.pos) == 0x7FE0 && r.U16(r.pos + 2) == 0x0010)
                    return;
                ReadElement(r);
            }
        }

        private void ReadElement(Reader r)
        {
            byte[] b = r.b;
            DicomElement el = new DicomElement { group = r.U16(r.pos), element = r.U16(r.pos + 2), big = r.big };
            uint len;
            bool meta = el.group == 0x0002;
            if (r.implicitVR && !meta)
            {
                ImplicitVR.TryGetValue(Key(el.group, el.element), out el.vr);
                len = r.U32(r.pos + 4);
                r.pos += 8;
            }
            else
            {
                el.vr = Encoding.ASCII.GetString(b, r.pos + 4, 2);
                if (Array.IndexOf(LongVRs, el.vr) >= 0)
                {
                    len = r.U32(r.pos + 8);
                    r.pos += 12;
                }
                else
                {
                    len = r.U16(r.pos + 6);
                    r.pos += 8;
                }
            }
            if (el.vr == "SQ" || (len == Undefined && !(el.group == 0x7FE0 && el.element == 0x0010)))
            {
                el.vr = "SQ";
                el.items = new ArrayList();
                int end = len == Undefined ? b.Length : r.pos + (int)len;
                while (r.pos + 8 <= end)
                {
                    ushort e = r.U16(r.pos + 2);
                    uint ilen = r.U32(r.pos + 4);
                    r.pos += 8;
                    if (e == 0xE0DD)
                        break;
                    DicomObject item = new DicomObject();
                    item.ReadDataSet(r, ilen == Undefined ? b.Length : r.pos + (int)ilen);
                    el.items.Add(item);
                }
            }
            else if (len == Undefined)
            {
                el.items = new ArrayList();
                while (r.pos + 8 <= b.Length)
                {
                    ushort e = r.U16(r.pos + 2);
                    int ilen = (int)r.U32(r.pos + 4);
                    r.pos += 8;
                    if (e == 0xE0DD)
                        break;
                    byte[] fragment = new byte[ilen];
                    Array.Copy(b, r.pos, fragment, 0, ilen);
                    el.items.Add(fragment);
                    r.pos += ilen;
                }
            }
            else
            {
                el.raw = new byte[Math.Min(len, b.Length - r.pos)];
                Array.Copy(b, r.pos, el.raw, 0, el.raw.Length);
                r.pos += el.raw.Length;
            }
            if (el.vr == null)
                el.vr = "UN";
            if (r.readPrivate || el.group % 2 == 0)
                elements[(uint)el.group << 16 | el.element] = el;
        }
        #endregion
    }
}
