// Stand-in for the maker's PacsForm: movable picture widgets and sticky notes drawn over an image,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PacsForm
{
    public class PgfWidget
    {
        public delegate void OnDeleteHandler(PgfWidget widget);
        public event OnDeleteHandler OnDelete;

        public bool Enabled = true;
        public float Zoom = 1.0f;
        public Point Location;
        public object user_data;

        public virtual bool HitTest(int x, int y) { throw new NotImplementedException("#8"); }
        public virtual void MouseDown(int x, int y) { throw new NotImplementedException("#8"); }
        public virtual void MouseUp() { throw new NotImplementedException("#8"); }
        public virtual void GotFocus() { throw new NotImplementedException("#8"); }
        public virtual void LostFocus() { throw new NotImplementedException("#8"); }
        public virtual void ShowMenu(Control owner, int x, int y) { throw new NotImplementedException("#8"); }
        public virtual void Render(Graphics g) { throw new NotImplementedException("#8"); }
    }

    public class PgfImage : PgfWidget
    {
        public System.Drawing.Image Image;
        public float Scale = 1.0f;
        public float Angle;
        public int XOffset;
        public int YOffset;
        public bool m_newZoom;
        public Rectangle Parent;
    }

    public class PgfControl : Control
    {
        public delegate void OnDeleteHandler(PgfControl control);
        public delegate void OnDoDragHandler(PgfControl control, Point delta);
        public event OnDeleteHandler OnDelete;
        public event OnDoDragHandler OnDoDrag;

        public float Zoom = 1.0f;

        public void PrintWindow(Graphics g) { throw new NotImplementedException("#8"); }
    }

    public class PgfStickyNote : PgfControl
    {
        public Color MainBackColor;
    }

    public class PGForm : Form
    {
        public float Zoom = 1.0f;

        public PgfStickyNote NewStickyNote(string text, Point location, Size size, Font font) { throw new NotImplementedException("#8"); }
    }
}
