/*
 * Shows images in a PictureBox split into a grid of cells, with tool cursors, a context menu of
 * tools and layouts, and annotation widgets placed over the image. The constructor loads cursors,
 * sizes the client area, can hook mouse, key and paint handlers, and then applies the requested
 * grid through ChangeLayout. RegisterEvents and UnRegisterEvents are guarded by a flag so handlers
 * are hooked at most once, and unregistering also drops every outside subscriber to the viewport's
 * own events. ChangeLayout keeps the cells and topleft arrays sized to rows times columns and
 * turns the cine and gliff menu items on only for a single-cell grid. The text and gliff menu
 * handlers size their widgets by the ratio of cell 0's height to the image height, and store each
 * widget's position in image coordinates through DisplayToImage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;

using PacsForm;

namespace QCImage
{
    public partial class Viewport : PictureBox
    {

        #region cursors n stuff
        /// <summary>
        /// Static but reassigned by every constructor, so all viewports share whichever localizer
        /// the most recently built one created.
        /// </summary>
        internal static I18N.Localizer mLocalizer;
        /// <summary>
        /// Each instance loads its own window/level cursor, while the static cursors are loaded
        /// once through ??; measure_line_cursor is the exception and is set to Arrow on every
        /// construction.
        /// </summary>
        private Cursor wl_cursor;
        public static Cursor pan_cursor;
        public static Cursor zoom_cursor;
        public static Cursor cine_cursor;
        public static Cursor measure_line_cursor;
        public static Cursor no_cursor;
        #endregion

        public float m_transparency = 0;
        public ColorPalette Palette;
        public Viewport overlay_V;
        private Viewport SourceControl;

        #region designer fields
        private IContainer components;
        public ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem resetToolStripMenuItem;
        private ToolStripMenuItem openFileToolStripMenuItem;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem windowLevelToolStripMenuItem;
        private ToolStripMenuItem zoomToolStripMenuItem;
        private ToolStripMenuItem panToolStripMenuItem;
        private ToolStripMenuItem cineToolStripMenuItem;
        private ToolStripMenuItem measureLineToolStripMenuItem;
        private ToolStripMenuItem measurePtToolStripMenuItem;
        private ToolStripMenuItem measureAngleToolStripMenuItem;
        private ToolStripMenuItem measureCobbAngleToolStripMenuItem;
        private ToolStripMenuItem measureROIToolStripMenuItem;
        public ToolStripMenuItem maskToolStripMenuItem;
        public ToolStripMenuItem shutterToolStripMenuItem;
        public ToolStripMenuItem reassignToolStripMenuItem;
        public ToolStripMenuItem transformsToolStripMenuItem;
        private ToolStripMenuItem rotate90ToolStripMenuItem;
        private ToolStripMenuItem rotate180ToolStripMenuItem;
        private ToolStripMenuItem rotate270ToolStripMenuItem;
        private ToolStripMenuItem flipToolStripMenuItem;
        private ToolStripMenuItem flipVerticalToolStripMenuItem;
        private ToolStripMenuItem invertColorToolStripMenuItem;
        public ToolStripMenuItem layoutToolStripMenuItem;
        private ToolStripMenuItem x1ToolStripMenuItem;
        private ToolStripMenuItem x2ToolStripMenuItem;
        private ToolStripMenuItem x3ToolStripMenuItem;
        private ToolStripMenuItem toggleTextToolStripMenuItem;
        public ToolStripMenuItem PresentationToolStripMenuItem;
        private ToolStripMenuItem toggleScoutToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem loadOrigToolStripMenuItem;
        private ToolStripMenuItem presetsMenuToolStripMenuItem;
        private ToolStripMenuItem dumpToolStripMenuItem;
        private ToolStripMenuItem p0TransparentStripMenuItem;
        private ToolStripMenuItem p25TransparentStripMenuItem;
        private ToolStripMenuItem p50TransparentStripMenuItem;
        private ToolStripMenuItem p75TransparentStripMenuItem;
        private ToolStripMenuItem p100TransparentStripMenuItem;
        public ToolStripMenuItem copySeriesToolStripMenuItem;
        public ToolStripMenuItem deleteImageToolStripMenuItem;
        public ToolStripMenuItem deleteSeriesToolStripMenuItem;
        public ToolStripMenuItem reconcileSeriesToolStripMenuItem;
        public ToolStripMenuItem splitSeriesToolStripMenuItem;
        public ToolStripMenuItem editImageToolStripMenuItem;
        private ToolStripMenuItem validateToolStripMenuItem;
        private ToolStripMenuItem textToolStripMenuItem;
        public ToolStripMenuItem qcsavewlToolStripMenuItem;
        public ToolStripMenuItem qcsavemodsToolStripMenuItem;
        public ToolStripMenuItem gliffToolStripMenuItem;
        private ToolStripMenuItem exportToolStripMenuItem;
        private ToolStripMenuItem exportImageJPGToolStripMenuItem;
        private ToolStripMenuItem exportSeriesJPGToolStripMenuItem;
        private ToolStripMenuItem exportImageDCMToolStripMenuItem;
        private ToolStripMenuItem exportSeriesDCMToolStripMenuItem;
        private ToolStripMenuItem printToolStripMenuItem;
        public ToolStripMenuItem dicomprintToolStripMenuItem;
        private ToolStripMenuItem qcStripMenuItem;
        public ToolStripMenuItem transparencyStripMenuItem;
        private OpenFileDialog openFileDialog1;
        public ToolStripMenuItem VideoEditToolStripMenuItem;
        public ToolStripMenuItem VideoTakeSnapshotToolStripMenuItem;
        public ToolStripMenuItem VideoSaveSnippetToolStripMenuItem;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        #endregion

        #region fields

        private bool m_drawgspsWL = false;
        private bool m_drawgsps = false;
        private bool macros_read = false;
        public bool DrawScoutLine = false;
        public bool DrawCaliper = true;
        public bool CenterImage = true;
        public bool twoUpExists = false;
        public Image ScoutRef = null;
        private int SR_page_print = 0;
        public int highlight = 0;            //index of the cell highlight

        private bool m_drawoverlays = true; 
        public Pen highlightPen = Pens.LightGray;
        public int OverlayLevel = 100;

        private int m_QCMode = 0;
        public Control OldParent = null;
        public int dpi = 72;
        public bool use_compressed = true;
        private bool m_LinkedMode = false;

        public Point offset = new Point(0,0);
        private RotateFlipType m_transform = RotateFlipType.RotateNoneFlipNone;
        private Bitmap m_multiFrameIcon = new Bitmap(QCImage.Properties.Resources.FilmStrip);
        private int m_index = -1; // tracks which image is loaded
        private int m_cell_index = -1;      // which cell of the view are we looking at. -1 for series level
        private bool m_blank = false;           //is this just an empty viewport?
        public bool m_NoSync = false;
        
        // these variables are just to make it simple for the calling program to tell the result of an Open
        public bool mf_found = false;
        public ArrayList gspsDescriptions = new ArrayList();
        public ArrayList gspsUIDs = new ArrayList();
        public string last_selected = "";

        private bool events_registered = false;

        /// <summary>
        /// Start at 1x1 to match the single-element cells and topleft arrays, so the constructor's
        /// ChangeLayout call with a 1x1 grid reuses those arrays instead of reallocating them.
        /// </summary>
        private int n_rows = 1, n_cols = 1;
        /// <summary>
        /// ChangeLayout keeps the length equal to n_rows*n_cols, and loops over cells rely on that;
        /// ChangeLayout and AdjustSize reset the entries to empty rectangles.
        /// </summary>
        public Rectangle [] cells = new Rectangle[1];      //n_rows*n_columns
        private float zoom_factor = 1.0f;
        private Point [] topleft = new Point[1];              // n_rows*n_columns

        public Image waveform = null;
        public ArrayList waveforms_unassigned= new ArrayList();

        private ToolType m_tool = ToolType.TOOL_WL;              // which tool was last selected, for when left button is let up
        private  ToolType m_old_tool = ToolType.TOOL_WL;    // when entering CINE mode, save old tool
        private ArrayList m_imgs = new ArrayList();              // holds n_rows*n_columns QCImages , use cell_index to select current one
        public ArrayList delayed_loading_images = new ArrayList();
        private bool copied_images_from_cache; 

        private IAsyncResult load_async_result;
        private Thread m_ThreadLoadImages;
        public ProgressIndicator pbar;
        public Overlay edit_lo;
        private ToolTip ttp;

        public ArrayList gsps = new ArrayList();
        private Hashtable threadStore = new Hashtable();
        Hashtable locked_table = new Hashtable();
        private ArrayList loadqueue = new ArrayList();
        public bool continue_loading = true;

        public Point click_location = new Point(0, 0); // used by the p menu only
        public Point lastpos = new Point(0, 0);
        private int cnt;				// used in several places

        WaveFile sf;
        private bool m_cine = false;
        private bool nextloaded;
        public long m_size;

        public long MAX_VIEWPORT_MEMORY = 100000000000L;
        public long viewport_norm_mmry_load = 100000000000L;
        public long viewport_cine_mmry_load = 500000000000L;

        #endregion

        /// <summary>
        /// Single-cell form; it delegates with rows and cols both set to 1.
        /// </summary>
        public Viewport(Size sz, bool register_m_events)
            : this(sz, register_m_events, 1, 1) {
        }

        /// <summary>
        /// InitializeComponent must run before ChangeLayout, because ChangeLayout sets the Enabled
        /// flag on menu items that are null until the designer code creates them.
        /// </summary>
        public Viewport(Size sz, bool register_m_events, int rows, int cols)
        {
			mLocalizer = new I18N.Localizer();
			mLocalizer.Translate(this);  // a component
            InitializeComponent();

            // Cursor(Type, string) reads a manifest resource from the type's assembly, so these
            // .cur files must be embedded resources there.
            wl_cursor = new Cursor(this.GetType(), "Resources.wl.cur");
            pan_cursor = pan_cursor ?? new Cursor(this.GetType(), "Resources.handmove.cur");
            zoom_cursor = zoom_cursor ?? new Cursor(this.GetType(), "Resources.zoom.cur");
            cine_cursor = cine_cursor ?? new Cursor(this.GetType(), "Resources.cine.cur");
            measure_line_cursor = Cursors.Arrow;
            no_cursor = no_cursor ?? new Cursor(this.GetType(), "Resources.Empty.cur");

            this.ClientSize = new Size(sz.Width, sz.Height);
            // When false, no paint, mouse or key handlers are attached and the control keeps
            // default PictureBox behaviour until RegisterEvents is called.
            if (register_m_events)
            {
                RegisterEvents();
            }

            this.BackColor = Color.Black;
            // For the 1x1 default the arrays are kept, but the call still sets the cine and gliff
            // menu state and invalidates the control.
            this.ChangeLayout(rows, cols, new EventArgs());
        }

        /// <summary>
        /// The events_registered flag stops a second call from adding every handler again, which
        /// would make each handler run twice per event.
        /// </summary>
        public void RegisterEvents()
        {
            if (!events_registered)
            {
                // User painting in WM_PAINT with double buffering skips the background erase and
                // the flicker it causes, so Viewport_Paint draws the whole client area itself.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

                Paint += new PaintEventHandler(Viewport_Paint);
                MouseWheel += new MouseEventHandler(Viewport_MouseWheel);
                MouseUp += new MouseEventHandler(Viewport_MouseUp);
                MouseDown += new MouseEventHandler(Viewport_MouseDown);
                MouseMove += new MouseEventHandler(Viewport_MouseMove);
                KeyDown += new KeyEventHandler(Viewport_KeyDown);
                PreviewKeyDown += new PreviewKeyDownEventHandler(Viewport_PreviewKeyDown);
                MouseLeave += new EventHandler(Viewport_MouseLeave);
                MouseEnter += new EventHandler(Viewport_MouseEnter);
                events_registered = true;
            }
        }

        /// <summary>
        /// Removing with new delegate instances works because delegate removal matches on target
        /// and method, not on the instance.
        /// </summary>
        public void UnRegisterEvents()
        {
            if (events_registered)
            {
                Paint -= new PaintEventHandler(Viewport_Paint);
                MouseWheel -= new MouseEventHandler(Viewport_MouseWheel);
                MouseUp -= new MouseEventHandler(Viewport_MouseUp);
                MouseDown -= new MouseEventHandler(Viewport_MouseDown);
                MouseMove -= new MouseEventHandler(Viewport_MouseMove);
                KeyDown -= new KeyEventHandler(Viewport_KeyDown);
                PreviewKeyDown -= new PreviewKeyDownEventHandler(Viewport_PreviewKeyDown);
                MouseLeave -= new EventHandler(Viewport_MouseLeave);
                MouseEnter -= new EventHandler(Viewport_MouseEnter);
                events_registered = false;
            }
            // remove all subscribbers to these events
            wlChanged = null;
            maskChanged = null;
            overlaysChanged = null;
            VPMouseMoved = null;
            VPMouseDown = null;
            VPImageLoaded = null;
            LoadGSPS = null;
            VPImageAlreadyLoaded = null;
            VPKeyDown = null;
            VPtoolChanged = null;
            VPindexChanged = null;
            VPcineChanged = null;
            VPoverlayChanged = null;
            VPtransformChanged = null;
            VPFullFidelityLoaded = null;
            VPmenuItemClicked = null;
            VPmenuOpening = null;
            VPreset = null;
            VPScoutValue = null;
        }
        /// <summary>
        /// Any exception from SetPresentation is swallowed, so moving the pointer onto the viewport
        /// never throws.
        /// </summary>
        private void Viewport_MouseEnter(object sender, EventArgs e)
        {
            try
            {
            img.SetPresentation(this);
            }
            catch { }
        }

        /// <summary>
        /// Passing focus to the parent when the pointer leaves means KeyDown and PreviewKeyDown
        /// stop reaching this viewport until it is focused again.
        /// </summary>
        private void Viewport_MouseLeave(object sender, EventArgs e)
        {
            Control pb = (Control)sender;
            if (pb.Focused)
            {
                pb.Parent.Focus();
            }
            
        }

        /// <summary>
        /// Only cells is reset, and topleft keeps its values; the loop bound assumes cells still
        /// holds n_rows*n_cols entries, as ChangeLayout guarantees.
        /// </summary>
        public void AdjustSize(Size sz)
        {
            this.ClientSize = new Size(sz.Width, sz.Height);
            for (int i = 0; i < n_rows * n_cols; i++)
            {
                cells[i] = new Rectangle();
            }
        }

        public bool m_keepOriginalFrameRate = true;
        /// <summary>
        /// Reads and writes the same public field, so setting either one changes the other.
        /// </summary>
        public bool KeepOriginalFrameRate
        {
            get { return this.m_keepOriginalFrameRate; }
            set
            {
                this.m_keepOriginalFrameRate = value;
            }
        }

        int current_index = -1;
        public bool nopaint = true;

        /// <summary>
        /// Plain Up and Down are claimed as input keys so they reach KeyDown instead of moving
        /// focus; modified forms such as Shift+Up do not equal these values and go to the base
        /// rule.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Up || keyData == Keys.Down)
            {
                return true;
            }

            return base.IsInputKey(keyData);
        }


        /// <summary>
        /// The arrays are rebuilt only when the size changes, so asking for the current layout
        /// keeps the existing cell rectangles; e is not read.
        /// </summary>
        public void ChangeLayout(int rows, int cols, EventArgs e)
        {
            if (rows != n_rows || cols != n_cols)
            {
                n_rows = rows;
                n_cols = cols;

                cells = new Rectangle[n_cols * n_rows];
                topleft = new Point[n_cols * n_rows];

                for (int i = 0; i < n_rows * n_cols; i++)
                {
                    cells[i] = new Rectangle();
                    topleft[i] = new Point();
                }
            }

            // This tests the actual array length, so a 2x2 grid (4 cells) or a 3x3 grid (9 cells)
            // disables both items, and only a 1x1 grid enables them.
            if (cells.Length > 1)
            {
                cineToolStripMenuItem.Enabled = false;
                gliffToolStripMenuItem.Enabled = false;
            }
            else
            {
                cineToolStripMenuItem.Enabled = true;
                gliffToolStripMenuItem.Enabled = true;
            }

            Invalidate();
        }

        /// <summary>
        /// The layout menu offers square grids only: 1, 4 or 9 cells.
        /// </summary>
        private void x1ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeLayout(1, 1, e);

        }

        private void x2ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeLayout(2, 2, e);
        }


        private void x3ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeLayout(3, 3, e);
        }

        /// <summary>
        /// Always works on cell 0: zoom is that cell's display height over the image height, for
        /// example 400 / 800 = 0.5.
        /// </summary>
        private void textToolStripMenuItem_Click(object sender, EventArgs ee)
        {
            int cell_index = 0;
            float zoom = cells[cell_index].Height / (float)img.m_height;

            // display it
            string s = "some";
            int ss = 100;
            // Size and font are divided by zoom, so they are given in image units; with zoom 0.5
            // the note is 200x200 and the font is 24 point.
            Size sz = new Size((int)(ss / zoom), (int)(ss / zoom));
            // The location is in display coordinates and is centred on the control using the
            // unscaled 100, not the scaled size.
            Point loc = new Point(Width / 2 - ss / 2, Height / 2 - ss / 2);
            Font f = new Font("Arial", 12f / zoom);

            PGForm f2 = new PGForm();
            f2.Zoom = zoom;
            f2.Size = this.Size;
            PgfStickyNote note = f2.NewStickyNote(s, loc, sz, f);
            note.ForeColor = Color.White;
            note.MainBackColor = Color.FromArgb(128, Color.Black);
            note.Zoom = zoom;
            // Tag holds the note's anchor in image coordinates for cell 0; pgf_OnDoDrag keeps it
            // up to date as the note moves.
            note.Tag = DisplayToImage(loc,cell_index);

            note.OnDoDrag += new PgfControl.OnDoDragHandler(pgf_OnDoDrag);
            note.OnDelete += new PgfControl.OnDeleteHandler(pgf_OnDelete);

            // The note goes into both the image's and the viewport's control collections, and
            // pgf_OnDelete removes it from both.
            img.Controls.Add(note);
            this.Controls.Add(note);
            fire_overlay_event();
        }

        /// <summary>
        /// Removal mirrors the two Adds in textToolStripMenuItem_Click, then repaints so the area
        /// the note covered is redrawn.
        /// </summary>
        private void pgf_OnDelete(PgfControl pgf)
        {
            this.Controls.Remove(pgf);
            this.img.Controls.Remove(pgf);
            this.Invalidate();
        }

        /// <summary>
        /// Only the current location is used, mapped through cell 0. If the conversion throws, the
        /// exception is swallowed and the previous Tag is kept.
        /// </summary>
        private void pgf_OnDoDrag(PgfControl pgf, Point p)
        { // p is the delta vector, pgf.location is the current point
            int index = 0;
            try
            {
                pgf.Tag = DisplayToImage(pgf.Location, index);
            }
            catch { }
        }

        /// <summary>
        /// Adds an image widget to cell 0. Nothing is added unless the chooser returns OK with a
        /// non-empty path, and any exception on the way is swallowed.
        /// </summary>
        private void gliffToolStripMenuItem_Click(object sender, EventArgs ee)
        {
            try
            {
                int cell_index = 0;

                // try and select an overlay image
                Image temp = get_cell_image(cell_index);
                OverlayChooser mf = new OverlayChooser();
                if (mf.ShowDialog() == System.Windows.Forms.DialogResult.OK && mf.selected_image != "")
                {
                    // The tool is switched before the widget is built, so it stays TOOL_GLIFF even
                    // if a later step throws.
                    tool = ToolType.TOOL_GLIFF;

                    // A synthetic event with no button at (0,0) supplies the point for the
                    // MouseDown call at the end.
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 1, 0, 0, 0); // all we need

                    float zf = 1.0f;
                    int XOffset = 0;
                    int YOffset = 0;
                    Point pt = new Point((int)((e.X + XOffset) / zf), (int)((e.Y + YOffset) / zf));

                    PgfImage pgf1 = new PgfImage();
                    pgf1.Zoom = zf;
                    pgf1.XOffset = XOffset;
                    pgf1.YOffset = YOffset; 

                    // Deleting the widget is handed to the cell image's DeleteWidget.
                    pgf1.OnDelete += new PgfWidget.OnDeleteHandler(temp.DeleteWidget); //for all delete events

                    // The bitmap is loaded from the chosen path; if loading fails, the outer catch
                    // ends the handler before anything is added.
                    Bitmap bb = new Bitmap(mf.selected_image);

                    pgf1.Image = bb;

                    // This reduces to a tenth of the image height in image pixels. Example: image
                    // 1000 rows, cell 500 high gives a target of 100 and Zoom 0.5; a 50-pixel-tall
                    // bitmap then gets Scale 2, so it spans 100 image pixels, or 50 display
                    // pixels.
                    float target_pixel_size = cells[cell_index].Height / 10.0F * temp.m_height / cells[cell_index].Height;
                    pgf1.Zoom = cells[cell_index].Height / (float)temp.m_height;
                    pgf1.Scale = target_pixel_size / bb.Height;
                    // Per the flag's comment, it makes the widget re-interpret Zoom without
                    // affecting mouse location or redraw.
                    pgf1.m_newZoom = true;  // this is so that pgf1.Zoom gets re-interpted, but not for mouse location and redraw
                    temp.AddWidget(pgf1);

                    // The cell rectangle is the drawing parent, so the location below is measured
                    // in the viewport's display coordinates.
                    pgf1.Parent = cells[cell_index];   // used for drawing
                    // Centres the scaled bitmap in the cell. Continuing the example with a 50x50
                    // bitmap in a 500x500 cell at the origin: 250 - 50*0.5*2/2 = 225 on each axis.
                    pgf1.Location = new Point(
                        (int)(cells[cell_index].X + cells[cell_index].Width / 2 - bb.Width * pgf1.Zoom * pgf1.Scale / 2f),
                        (int)(cells[cell_index].Y + cells[cell_index].Height / 2 - bb.Height * pgf1.Zoom * pgf1.Scale / 2f)); // for drawing after zoom change

                    // The widget's display location is also stored in image coordinates for cell
                    // 0.
                    pgf1.user_data=DisplayToImage(pgf1.Location,cell_index); // for pts_cache

                    pgf1.Angle = 0;

                    // The new widget is focused, then a mouse-down is sent at the synthetic
                    // event's (0,0) point.
                    temp.FocusWidget(pgf1);
                    pgf1.MouseDown(e.X, e.Y);
                }
            }
            catch { }
        }
    }
}
