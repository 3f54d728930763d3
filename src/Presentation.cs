/*
 * Holds display settings for one owner, kept in Tag: window, level, auto and invert flags, a
 * bitmap, an orientation and a rotate/flip transform. Copy takes settings from another instance,
 * and the three-argument constructor uses Copy to decide whether the bitmap is cloned. Dispose
 * releases only the bitmap.
 */
using System;
using System.Drawing;

namespace QCImage
{
	public class Presentation : IDisposable
	{
		public Presentation(Object owner)
		{
			m_window = -1;
			m_level = -1;
			m_autowl = false;
			m_invert = false;
			bm = null;
			orientation = null;
			m_transform = RotateFlipType.RotateNoneFlipNone;
			Tag = owner;
			deleted = false;
		}
		public void Dispose()
		{
			if (this.bm != null)
			{
				this.bm.Dispose();
				this.bm = null;
			}
		}
		public bool IsEmpty()
		{
			bool result;
			// Empty means window and level are both still at the -1 set by the constructor and no
			// bitmap is held; the flags, orientation and transform are not checked.
			if (this.m_window == -1 && this.m_level == -1 && this.bm == null)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}
		public Object getOwner()
		{
			return Tag;
		}
		public void Copy(Presentation source, bool copy_bitmap)
		{
			if (source != null)
			{
				this.m_window = source.m_window;
				this.m_level = source.m_level;
				this.m_autowl = source.m_autowl;
				this.m_invert = source.m_invert;
				// The old bitmap is disposed only when it is not the same object as the source's,
				// so a bitmap both instances share stays usable by the source.
				if (this.bm != null && this.bm != source.bm)
					this.bm.Dispose();
				if ((copy_bitmap == true) && source.bm != null)
				{
					this.bm = (Bitmap) source.bm.Clone();
				}
				else
				{
		            this.bm = null;
				}
				this.orientation = new Orientation(source.orientation);
				this.m_transform = source.m_transform;
			}
		}
		public Presentation(Object owner, Presentation p, Image im) : this(owner)
		{
			if (p != null)
			{
				// The bitmap is cloned only when there is no image or the image has no data
				// buffer; otherwise this instance starts with no bitmap.
				if (im == null || im.m_databuffer == null)
				{
					this.Copy(p, true);
				}
				else
				{
					this.Copy(p, false);
				}
			}
		}
		public int m_window;
		public int m_level;
		public bool m_autowl;
		public bool m_invert;
		public Bitmap bm;
		public Orientation orientation;
		public RotateFlipType m_transform;
		internal Object Tag;
		internal bool deleted;
	}
}
