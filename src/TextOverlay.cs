/*
 * Represents overlay text lines and loads the table that defines them. TextOverlayTable.Initialize
 * parses config\overlays.xml once into overlay_entries, with one TextOverlayTableEntry per overlay
 * element. A TextOverlay keeps its finished string and its place. The place is either a grid cell
 * taken from Position (value / 3 = row, value % 3 = column) or, for OVL_UNKNOWN, a fixed point.
 * Lines drawn with the same next array stack within their cell, and Flip mirrors the left and
 * right cells.
 */
using System;
using System.Drawing;
using System.Xml;

namespace QCImage
{
	/// <summary>
	/// One line of text shown in a corner of the image
	/// </summary>
	public class TextOverlay
	{
		public string m_value;
		public int level;
		public string name;
		public Position position;
		/// <summary>
		/// Used only for OVL_UNKNOWN and set only by the Point constructor, so every other line
		/// keeps (0, 0) here.
		/// </summary>
		private Point location;

		public TextOverlay(string value, string prefix, string suffix, Position pos, string name)
		{
			m_value = prefix + value + suffix;
			position = pos;
			this.name = name;
		}
		public TextOverlay(string value, string prefix, string suffix, Position pos) : this(value, prefix, suffix, pos, "") {}
		public TextOverlay(string value, Position pos) : this(value, "", "", pos, "") {}
		public TextOverlay(string value, Point location) : this(value, "", "", Position.OVL_UNKNOWN, "")
		{
			this.location = location;
		}

		/// <summary>
		/// Draws the line shadowed; next[position].Y is the height already used in that place, so the lines
		/// of one corner stack (downwards at the top and the middle, upwards at the bottom)
		/// </summary>
		public void Draw(Graphics g, Font f, Brush shadow, Brush text, Rectangle clientRect, PointF[] next)
		{
			SizeF size = g.MeasureString(m_value, f);
			PointF p = location;
			if (position != Position.OVL_UNKNOWN)
			{
				// Example: value 5 gives col 2 and row 1, so the line is right-aligned 4 pixels
				// from the edge and centred vertically.
				int col = (int)position % 3, row = (int)position / 3;
				float used = next[(int)position].Y;
				next[(int)position].Y += size.Height;
				p.X = col == 0 ? clientRect.Left + 4 : col == 1 ? clientRect.Left + (clientRect.Width - size.Width) / 2 : clientRect.Right - size.Width - 4;
				// At the bottom, used is subtracted, so lines stack upwards. With 15-pixel lines
				// and a Bottom of 300, the first line sits at Y 281 and the second at 266. In the
				// middle row, later lines go down from the centred first one.
				p.Y = row == 0 ? clientRect.Top + 4 + used : row == 1 ? clientRect.Top + (clientRect.Height - size.Height) / 2 + used : clientRect.Bottom - size.Height - 4 - used;
			}
			g.DrawString(m_value, f, shadow, p);
			// The text is drawn 2 pixels up and left of the shadow, so the shadow shows below and
			// to the right of it.
			g.DrawString(m_value, f, text, new PointF(p.X - 2, p.Y - 2));
		}
		/// <summary>
		/// left and right swap (laterality)
		/// </summary>
		public void Flip()
		{
			if (position != Position.OVL_UNKNOWN && (int)position % 3 != 1)
				position = (Position)((int)position + 2 - 2 * ((int)position % 3));
		}
		/// <summary>
		/// appends t on the same line
		/// </summary>
		public void Add(TextOverlay t)
		{
			m_value += " " + t.m_value;
		}
	}

	/// <summary>
	/// text overlay support, read from config\overlays.xml
	/// </summary>
	public class TextOverlayTable
	{
		public static TextOverlayTableEntry[] overlay_entries = new TextOverlayTableEntry[0];

		static bool m_bInitialized = false;
		static Object DDictLock = new Object();

		public static void Initialize()
		{
			lock (DDictLock)
			{
				if (m_bInitialized)
					return;
				InitFromXML();
				// This flag is set even when InitFromXML failed, because that method swallows
				// every exception. A bad file is then not read again, and overlay_entries stays as
				// it was.
				m_bInitialized = true;
			}
		}

		private static void InitFromXML()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(System.Windows.Forms.Application.StartupPath + @"\config\overlays.xml");

				XmlNodeList nodeList = doc.GetElementsByTagName("overlay");
				TextOverlayTableEntry[] entries = new TextOverlayTableEntry[nodeList.Count];
				for (int i = 0; i < nodeList.Count; i++)
				{
					XmlElement n = (XmlElement)nodeList[i];
					TextOverlayTableEntry t = new TextOverlayTableEntry();
					t.modality = n.GetAttribute("modality").ToLower();
					t.name = n.GetAttribute("name");
					t.m_group = Hex(n.GetAttribute("group"));
					t.m_element = Hex(n.GetAttribute("element"));
					t.m_index = Image.atoi(n.GetAttribute("index"));
					t.operation = n.GetAttribute("operation");
					t.m_group2 = Hex(n.GetAttribute("group2"));
					t.m_element2 = Hex(n.GetAttribute("element2"));
					t.m_index2 = Image.atoi(n.GetAttribute("index2"));
					t.prefix = n.GetAttribute("prefix");
					t.suffix = n.GetAttribute("suffix");
					t.m_position = (Position)Enum.Parse(typeof(Position), n.GetAttribute("position"));
					t.append = n.GetAttribute("append");
					t.level = Image.atoi(n.GetAttribute("level"));
					entries[i] = t;
				}
				// The array is assigned only after every element has parsed, so one unknown
				// position name or bad hex value discards the whole file.
				overlay_entries = entries;
			}
			catch
			{ }
		}

		private static int Hex(string s)
		{
			// An absent attribute gives 0, and "7FE0" gives 32736.
			return s.Length == 0 ? 0 : Convert.ToInt32(s, 16);
		}
	}

	public class TextOverlayTableEntry
	{
		public string modality = "";
		public string name = "";
		public int m_group;
		public int m_element;
		public int m_index;
		public string operation = "";
		public int m_group2;
		public int m_element2;
		public int m_index2;
		public string prefix = "";
		public string suffix = "";
		public Position m_position;
		public string append = "";
		public int level;
	}
}
