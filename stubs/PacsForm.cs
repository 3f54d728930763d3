// Stand-in for the maker's PacsForm: movable picture widgets and sticky notes drawn over an image,
// written here from what QCImage calls; not the maker's code.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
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

        protected bool m_focused;
        protected bool m_grabbed;
        private ContextMenuStrip m_menu;

        // the widget's place on the display, before its rotation
        protected virtual RectangleF Bounds { get { return new RectangleF(Location, SizeF.Empty); } }
        protected virtual float Rotation { get { return 0; } }

        // turns display points into the widget's unrotated frame
        protected Matrix ToWidget()
        {
            RectangleF b = Bounds;
            Matrix m = new Matrix();
            m.RotateAt(-Rotation, new PointF(b.X + b.Width / 2, b.Y + b.Height / 2));
            return m;
        }

        public virtual bool HitTest(int x, int y)
        {
            PointF[] p = { new PointF(x, y) };
            ToWidget().TransformPoints(p);
            return Bounds.Contains(p[0]);
        }
        public virtual void MouseDown(int x, int y) { m_grabbed = true; }
        public virtual void MouseUp() { m_grabbed = false; }
        public virtual void GotFocus() { m_focused = true; }
        public virtual void LostFocus() { m_focused = false; }

        public virtual void ShowMenu(Control owner, int x, int y)
        {
            m_menu = new ContextMenuStrip();
            m_menu.Items.Add("Delete", null, delegate { if (OnDelete != null) OnDelete(this); });
            m_menu.Show(owner, x, y);
        }

        // the frame of a focused widget, dashed while it is held
        public virtual void Render(Graphics g)
        {
            if (!m_focused)
                return;
            using (Pen p = new Pen(Color.Yellow))
            {
                if (m_grabbed)
                    p.DashStyle = DashStyle.Dash;
                RectangleF b = Bounds;
                g.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
            }
        }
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

        protected override RectangleF Bounds
        {
            get { return new RectangleF(Location, new SizeF(Image.Width * Zoom * Scale, Image.Height * Zoom * Scale)); }
        }
        protected override float Rotation { get { return Angle; } }

        public override void Render(Graphics g)
        {
            GraphicsState s = g.Save();
            if (Parent != Rectangle.Empty)
                g.IntersectClip(Parent);
            Matrix m = ToWidget();
            m.Invert();
            g.MultiplyTransform(m);
            g.DrawImage(Image, Bounds);
            base.Render(g);
            g.Restore(s);
        }
    }

    public class PgfControl : Control
    {
        public delegate void OnDeleteHandler(PgfControl control);
        public delegate void OnDoDragHandler(PgfControl control, Point delta);
        public event OnDeleteHandler OnDelete;
        public event OnDoDragHandler OnDoDrag;

        public float Zoom = 1.0f;
        private Point m_grab;

        public PgfControl()
        {
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Items.Add("Delete", null, delegate { if (OnDelete != null) OnDelete(this); });
        }

        // paints the control at its place on another surface (the viewport, a page)
        public void PrintWindow(Graphics g)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(Left, Top);
            g.IntersectClip(new Rectangle(Point.Empty, Size));
            OnPaint(new PaintEventArgs(g, ClientRectangle));
            g.Restore(s);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            m_grab = e.Location;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Point delta = new Point(e.X - m_grab.X, e.Y - m_grab.Y);
                Location = new Point(Left + delta.X, Top + delta.Y);
                if (OnDoDrag != null)
                    OnDoDrag(this, delta);
            }
            base.OnMouseMove(e);
        }
    }

    public class PgfStickyNote : PgfControl
    {
        public Color MainBackColor;

        // the text is sized for the image (font and size divided by Zoom): drawn scaled by Zoom
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.ScaleTransform(Zoom, Zoom);
            RectangleF r = new RectangleF(0, 0, Width / Zoom, Height / Zoom);
            using (Brush back = new SolidBrush(MainBackColor))
                e.Graphics.FillRectangle(back, r);
            using (Brush fore = new SolidBrush(ForeColor))
                e.Graphics.DrawString(Text, Font, fore, r);
            e.Graphics.ScaleTransform(1 / Zoom, 1 / Zoom);
            base.OnPaint(e);
        }
    }

    public class PGForm : Form
    {
        public float Zoom = 1.0f;

        // a note at location (display), its size and font given for the image, shown at Zoom
        public PgfStickyNote NewStickyNote(string text, Point location, Size size, Font font)
        {
            PgfStickyNote note = new PgfStickyNote();
            note.Text = text;
            note.Location = location;
            note.Size = new Size((int)(size.Width * Zoom), (int)(size.Height * Zoom));
            note.Font = font;
            note.Zoom = Zoom;
            return note;
        }
    }
}
