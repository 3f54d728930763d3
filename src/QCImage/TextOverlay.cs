using System;
using System.Drawing;

namespace QCImage
{
	/// <summary>
	/// One line of text shown in a corner of the image
	/// </summary>
	public class TextOverlay
	{
		public string m_value;
		public int level;

		public TextOverlay(string value, string prefix, string suffix, Position pos, string name) { throw new NotImplementedException("#3"); }
		public TextOverlay(string value, string prefix, string suffix, Position pos) : this(value, prefix, suffix, pos, "") {}
		public TextOverlay(string value, Position pos) : this(value, "", "", pos, "") {}
		public TextOverlay(string value, Point location) { throw new NotImplementedException("#3"); }

		public void Draw(Graphics g, Font f, Brush shadow, Brush text, Rectangle clientRect, PointF[] next) { throw new NotImplementedException("#3"); }
		public void Flip() { throw new NotImplementedException("#3"); }
		public void Add(TextOverlay t) { throw new NotImplementedException("#3"); }
	}

	/// <summary>
	/// text overlay support, read from config\overlays.xml
	/// </summary>
	public class TextOverlayTable
	{
		public static TextOverlayTableEntry[] overlay_entries = new TextOverlayTableEntry[0];

		public static void Initialize() { throw new NotImplementedException("#3"); }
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
