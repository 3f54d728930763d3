// Stand-in for the maker's Pacsgear.DicomLib: the DICOM Part 10 writer (export),
// written here from what QCImage calls; not the maker's code.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Pacsgear.DicomLib
{
    public partial class DicomObject
    {
        /// <summary>
        /// Writes the object as a Part 10 file: preamble, the meta group (explicit VR little endian, its length
        /// counted anew), then the data set in the object's transfer syntax; big endian is written as explicit
        /// VR little endian. Sequences and encapsulated data get undefined lengths, their items defined ones.
        /// </summary>
        public void Write(string file)
        {
            string ts = "";
            GetS(0x0002, 0x0010, ref ts);
            bool implicitVR = ts == "1.2.840.10008.1.2";
            if (ts == "1.2.840.10008.1.2.2")
                ts = "1.2.840.10008.1.2.1";
            MemoryStream meta = new MemoryStream();
            foreach (DicomElement el in elements.Values)
                if (el.group == 0x0002 && el.element != 0)
                    WriteElement(new BinaryWriter(meta), el.element == 0x0010 ? new DicomElement { group = 2, element = 0x10, vr = "UI", text = ts } : el, false);
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                WriteElement(w, new DicomElement { group = 2, element = 0, vr = "UL", text = meta.Length.ToString() }, false);
                w.Write(meta.ToArray());
                WriteDataSet(w, implicitVR);
            }
        }

        // the elements outside the meta group, without group lengths (they would not hold after edits)
        private void WriteDataSet(BinaryWriter w, bool implicitVR)
        {
            foreach (DicomElement el in elements.Values)
                if (el.group != 0x0002 && el.element != 0)
                    WriteElement(w, el, implicitVR);
        }

        private static void WriteElement(BinaryWriter w, DicomElement el, bool implicitVR)
        {
            w.Write(el.group);
            w.Write(el.element);
            bool longVR = Array.IndexOf(LongVRs, el.vr) >= 0;
            if (!implicitVR)
                w.Write(Encoding.ASCII.GetBytes(el.vr));
            if (el.items != null)
            {
                if (!implicitVR)
                    w.Write((ushort)0);
                w.Write(Undefined);
                foreach (object item in el.items)
                {
                    byte[] b = item as byte[];
                    if (b == null)
                    {
                        MemoryStream m = new MemoryStream();
                        ((DicomObject)item).WriteDataSet(new BinaryWriter(m), implicitVR);
                        b = m.ToArray();
                    }
                    w.Write((ushort)0xFFFE);
                    w.Write((ushort)0xE000);
                    w.Write((uint)b.Length);
                    w.Write(b);
                }
                w.Write((ushort)0xFFFE);
                w.Write((ushort)0xE0DD);
                w.Write(0u);
                return;
            }
            byte[] v = Value(el);
            if (implicitVR)
                w.Write((uint)v.Length);
            else if (longVR)
            {
                w.Write((ushort)0);
                w.Write((uint)v.Length);
            }
            else
                w.Write((ushort)v.Length);
            w.Write(v);
        }

        // the value's bytes, little endian, padded to an even length
        private static byte[] Value(DicomElement el)
        {
            int size = el.vr == "FD" || el.vr == "OD" ? 8 : el.vr == "UL" || el.vr == "SL" || el.vr == "FL" || el.vr == "OF" || el.vr == "OL" ? 4
                : el.vr == "US" || el.vr == "SS" || el.vr == "OW" || el.vr == "AT" ? 2 : 1;
            MemoryStream m = new MemoryStream();
            if (el.text != null && size > 1 && el.vr[0] != 'O' && el.vr != "AT")
            {
                BinaryWriter w = new BinaryWriter(m);
                foreach (string s in el.Values())
                {
                    double d = double.Parse(s, CultureInfo.InvariantCulture);
                    switch (el.vr)
                    {
                        case "US": w.Write((ushort)d); break;
                        case "SS": w.Write((short)d); break;
                        case "UL": w.Write((uint)d); break;
                        case "SL": w.Write((int)d); break;
                        case "FL": w.Write((float)d); break;
                        case "FD": w.Write(d); break;
                    }
                }
            }
            else if (el.text != null)
                m.Write(DicomElement.Latin1.GetBytes(el.text), 0, DicomElement.Latin1.GetByteCount(el.text));
            else if (el.raw != null)
            {
                byte[] raw = (byte[])el.raw.Clone();
                if (el.big && size > 1)
                    for (int i = 0; i + size <= raw.Length; i += size)
                        Array.Reverse(raw, i, size);
                m.Write(raw, 0, raw.Length);
            }
            if (m.Length % 2 == 1)
                m.WriteByte((byte)(el.vr == "UI" || el.vr == "OB" ? 0 : ' '));
            return m.ToArray();
        }
    }
}
