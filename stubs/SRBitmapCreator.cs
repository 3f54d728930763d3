// Stand-in for the maker's SRBitmapCreator: renders structured-report text into page bitmaps,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using Pacsgear.DicomLib;

namespace SRBitmapCreator
{
    public static class SRtoBMP
    {
        // <SRDISPLAY><Replace from="..." to="..."/>...</SRDISPLAY>: applied to each line
        public static XmlNode ReplaceText;

        // A header of patient, study and document title, then the content tree (0040,A730) indented by depth
        public static ArrayList TextToBitmap(DicomObject sr, int dpi)
        {
            ArrayList lines = new ArrayList();
            lines.Add("Patient: " + Get(sr, 0x0010, 0x0010) + "   ID: " + Get(sr, 0x0010, 0x0020));
            lines.Add("Study: " + Get(sr, 0x0008, 0x1030) + "   Date: " + Get(sr, 0x0008, 0x0020));
            lines.Add(Meaning(sr, 0x0040, 0xA043));
            lines.Add("");
            AddContent(sr, 0, lines);
            return TextToBitmap(lines, dpi);
        }

        // US Letter pages at dpi, as many as the lines need; long lines wrap at the same indent
        public static ArrayList TextToBitmap(ArrayList lines, int dpi)
        {
            ArrayList pages = new ArrayList();
            int width = dpi * 17 / 2;
            int height = dpi * 11;
            int margin = dpi * 3 / 4;
            using (Font font = new Font(FontFamily.GenericMonospace, 10))
            using (Bitmap probe = new Bitmap(1, 1))
            {
                probe.SetResolution(dpi, dpi);
                float char_width;
                using (Graphics g = Graphics.FromImage(probe))
                    char_width = g.MeasureString(new string('M', 100), font, int.MaxValue, StringFormat.GenericTypographic).Width / 100;
                float line_height = font.GetHeight(dpi);
                int columns = Math.Max(1, (int)((width - 2 * margin) / char_width));
                int per_page = Math.Max(1, (int)((height - 2 * margin) / line_height));

                ArrayList rows = new ArrayList();
                foreach (object o in lines)
                {
                    string line = Replace(o == null ? "" : o.ToString()).TrimEnd();
                    int indent = line.Length - line.TrimStart(' ').Length;
                    string text = line.Substring(indent);
                    int room = Math.Max(1, columns - indent);
                    do
                    {
                        int cut = text.Length;
                        if (cut > room)
                        {
                            cut = text.LastIndexOf(' ', room);
                            if (cut <= 0)
                                cut = room;
                        }
                        rows.Add(new object[] { indent, text.Substring(0, cut) });
                        text = text.Substring(cut).TrimStart(' ');
                    } while (text.Length > 0);
                }

                for (int first = 0; first == 0 || first < rows.Count; first += per_page)
                {
                    Bitmap bm = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    bm.SetResolution(dpi, dpi);
                    using (Graphics g = Graphics.FromImage(bm))
                    {
                        g.Clear(Color.White);
                        for (int i = first; i < rows.Count && i < first + per_page; i++)
                        {
                            object[] row = (object[])rows[i];
                            g.DrawString((string)row[1], font, Brushes.Black, margin + (int)row[0] * char_width,
                                margin + (i - first) * line_height, StringFormat.GenericTypographic);
                        }
                    }
                    pages.Add(bm);
                }
            }
            return pages;
        }

        private static void AddContent(DicomObject parent, int depth, ArrayList lines)
        {
            TagValue tv = parent.GetVR(0x0040, 0xA730);
            if (tv == null)
                return;
            TagList items = tv.GetTagList();
            string indent = new string(' ', 4 * depth);
            for (int i = 0; i < items.Count; i++)
            {
                DicomObject item = (DicomObject)items.GetTag(i).Value;
                string name = Meaning(item, 0x0040, 0xA043);
                string value = "";
                switch (Get(item, 0x0040, 0xA040))
                {
                    case "TEXT": value = Get(item, 0x0040, 0xA160); break;
                    case "CODE": value = Meaning(item, 0x0040, 0xA168); break;
                    case "NUM":
                        DicomObject measured = First(item, 0x0040, 0xA300);
                        if (measured != null)
                        {
                            DicomObject units = First(measured, 0x0040, 0x08EA);
                            value = (Get(measured, 0x0040, 0xA30A) + " " + (units == null ? "" : Get(units, 0x0008, 0x0100))).Trim();
                        }
                        break;
                    case "DATETIME": value = Get(item, 0x0040, 0xA120); break;
                    case "DATE": value = Get(item, 0x0040, 0xA121); break;
                    case "PNAME": value = Get(item, 0x0040, 0xA123); break;
                    case "UIDREF": value = Get(item, 0x0040, 0xA124); break;
                }
                string[] parts = value.Replace("\r\n", "\n").Split('\n');
                lines.Add(indent + (value.Length == 0 ? name : name + ": " + parts[0]));
                for (int p = 1; p < parts.Length; p++)
                    lines.Add(indent + parts[p]);
                AddContent(item, depth + 1, lines);
            }
        }

        private static string Get(DicomObject o, int group, int element)
        {
            string s = "";
            o.GetS(group, element, ref s);
            return s == null ? "" : s.Trim();
        }

        private static DicomObject First(DicomObject o, int group, int element)
        {
            TagValue tv = o.GetVR(group, element);
            if (tv == null || tv.GetTagList().Count == 0)
                return null;
            return tv.GetTagList().GetTag(0).Value as DicomObject;
        }

        // The code meaning of a code sequence's first item
        private static string Meaning(DicomObject o, int group, int element)
        {
            DicomObject code = First(o, group, element);
            return code == null ? "" : Get(code, 0x0008, 0x0104);
        }

        private static string Replace(string line)
        {
            if (ReplaceText != null)
                foreach (XmlNode r in ReplaceText.SelectNodes("Replace"))
                    line = line.Replace(r.Attributes["from"].Value, r.Attributes["to"].Value);
            return line;
        }
    }
}
