/*
 * A PictureBox-based viewer control that shows a series of images: it builds the presets menu,
 * switches the context menu in and out of QC mode, keeps tool and cursor state, rotates or flips
 * every image, clamps the current index, and loads the series. Each Init overload first calls
 * Cleanup, then fills imgs and a loadqueue of LIA entries, one per image. InitDisplay then either
 * moves the visible images to the front of that queue or renders the ones already loaded.
 * LoadImageAsynchronously marks the first eligible entry busy and starts Image.Load on a delegate.
 * CallbackMethod repaints when the loaded image is visible, removes the entry, raises events and
 * chains the next load while continue_loading is set. All queue edits happen under
 * loadqueue.SyncRoot, because loads finish on other threads.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Remoting.Messaging;
using System.Collections;
using System.Drawing;
using System.Threading;

namespace QCImage
{
    using System.Drawing;

    public partial class Viewport: PictureBox
    {
        /// <summary>
        /// Fills the presets dropdown from PresetTable and, outside QC mode, from
        /// config\colormapping.xml. An entry is offered when its m_modality is "all" or contains
        /// the lower-cased modality. For example, an entry for "ct,mr" matches modality "CT". An
        /// item is clicked at once when its entry names it in m_applyonload, so that preset or LUT
        /// takes effect during this call.
        /// </summary>
        public void InitializePresets(string modality)
        {
            PresetTable.Initialize();

            // The menu is built only once. Later calls return here whatever modality they pass,
            // which keeps items from being duplicated.
            if (this.presetsMenuToolStripMenuItem.DropDownItems.Count > 0)
                return;

            ToolStripMenuItem autoItem = new ToolStripMenuItem(
                mLocalizer.Format("Auto"), null,
                new EventHandler(presetsToolStripMenuItem_Click), Keys.F1);

            // The click handler receives a preset's window/level from Tag, so this "/" value marks
            // the automatic choice.
            autoItem.Tag = "/";
            this.presetsMenuToolStripMenuItem.DropDownItems.Add(autoItem);

            for (int i = 0; i < PresetTable.presets_entries.Length; i++)
            {
                if (PresetTable.presets_entries[i].m_modality == "all" ||
                    PresetTable.presets_entries[i].m_modality.Contains(modality.ToLower()))
                {
                    ToolStripMenuItem mi =
                        new ToolStripMenuItem(PresetTable.presets_entries[i].m_name, null,
                        new EventHandler(presetsToolStripMenuItem_Click),
                        PresetTable.presets_entries[i].m_key);

                    mi.Tag = PresetTable.presets_entries[i].m_wl;

                    this.presetsMenuToolStripMenuItem.DropDownItems.Add(mi);

                    // The entry applies its own preset when its name equals its m_applyonload
                    // value.
                    if (PresetTable.presets_entries[i].m_name ==
                        PresetTable.presets_entries[i].m_applyonload)
                    {
                        this.presetsToolStripMenuItem_Click(mi, EventArgs.Empty);
                    }
                }
            }

            // Colour LUTs are offered only when QC mode is off.
            if (m_QCMode == 0)
            {
                try
                {
                    System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                    // With no resolver, the XML loader does not fetch external DTDs or entities
                    // named in the file.
                    xdoc.XmlResolver = null;

                    xdoc.Load(Application.StartupPath + "\\config\\colormapping.xml");

                    // The XPath selects LUT elements at any depth below any COLORMAPS element.
                    System.Xml.XmlNodeList nodes = xdoc.DocumentElement.SelectNodes("//COLORMAPS//LUT");


                    foreach (System.Xml.XmlNode node in nodes)
                    {

                        // GetNamedItem returns null when a LUT has no NAME attribute. The Value
                        // read then throws, and the empty catch skips every later LUT, while the
                        // items already added stay.
                        System.Xml.XmlNode att = node.Attributes.GetNamedItem("NAME");

                        ToolStripMenuItem mi =
                            new ToolStripMenuItem("\"" + att.Value + "\" LUT", null,
                            new EventHandler(presetsToolStripMenuItem_Click));

                        // The whole LUT element is passed to the click handler as its XML text.
                        mi.Tag = node.OuterXml;

                        this.presetsMenuToolStripMenuItem.DropDownItems.Add(mi);

                        // A LUT is applied on load when a preset entry for this modality names it
                        // in m_applyonload.
                        for (int i = 0; i < PresetTable.presets_entries.Length; i++)
                        {
                            if (PresetTable.presets_entries[i].m_modality == "all" ||
                                PresetTable.presets_entries[i].m_modality.Contains(modality.ToLower()))
                            {
                                if (PresetTable.presets_entries[i].m_applyonload == att.Value)
                                {
                                    this.presetsToolStripMenuItem_Click(mi, EventArgs.Empty);
                                }
                            }
                        }
                    }

                    if (nodes.Count > 0)
                    {
                        ToolStripMenuItem mi = new ToolStripMenuItem("\"default\" LUT", null,
                                              new EventHandler(presetsToolStripMenuItem_Click));

                        // A null Tag is how the click handler tells the default LUT apart from the
                        // named ones.
                        mi.Tag = null;
                        this.presetsMenuToolStripMenuItem.DropDownItems.Add(mi);
                    }


                }

                catch
                {
                }
            }
        }

        /// <summary>
        /// Only the current image gets the new flag, and only when it has overlay data. CleanBM
        /// then drops its cached bitmap so the next paint redraws it with or without overlays.
        /// </summary>
        public bool DrawTextOverlays
        {
            get { return m_drawoverlays; }
            set
            {
                if (m_drawoverlays != value)
                {
                    m_drawoverlays = value;
                    if (img != null && img.m_boverlay != null && img.m_boverlay.Length > 0)
                    {
                        img.m_draw_boverlay = value;
                        img.CleanBM();
                    }
                }
                m_drawoverlays = value;
            }
        }

        /// <summary>
        /// Only stores the flag; changing it forces no redraw here.
        /// </summary>
        public bool allowDrawGSPSWL
        {
            get { return m_drawgspsWL; }
            set
            {
                if (m_drawgspsWL != value)
                {
                    m_drawgspsWL = value;
                }
            }
        }

        /// <summary>
        /// On a change, the current image's cached bitmap is cleared so GSPS drawing is added or
        /// removed on the next paint.
        /// </summary>
        public bool DrawGSPS
        {
            get { return m_drawgsps; }
            set
            {
                if (m_drawgsps != value)
                {
                    m_drawgsps = value;
                    if (img != null)
                        img.CleanBM();
                }
            }
        }

        /// <summary>
        /// Matches a description and UID when the entry belongs to img_frame or to every frame
        /// (-1). Passing img_frame -1 widens any entry with the same description and UID to every
        /// frame. For example, an entry for frame 3 fails a query for frame 5, but after a query
        /// with -1 it matches frame 5 too.
        /// </summary>
        public bool containsGSPS(int img_frame, string desc, string ID, int level)
        {
            foreach (gspsDescr topgsps_descr in gspsDescriptions)
            {
                if ((topgsps_descr.frame_id == img_frame && 
                    topgsps_descr.presentation_descr == desc && 
                    topgsps_descr.UID == ID) || 
                    (topgsps_descr.frame_id == -1 && 
                    topgsps_descr.presentation_descr == desc && 
                    topgsps_descr.UID == ID))
                {
                    return true;
                }

                if (topgsps_descr.presentation_descr == desc && img_frame == -1 && topgsps_descr.UID == ID)
                {
                    topgsps_descr.frame_id = -1;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first description whose frame_id equals img_frame exactly. An entry set to
        /// -1 is found only when -1 is asked for, and null comes back when nothing matches.
        /// </summary>
        public string getTxtOverlayname(int img_frame)
        {
            foreach (gspsDescr topgsps_descr in gspsDescriptions)
            {
                if ((topgsps_descr.frame_id == img_frame))
                {
                    return topgsps_descr.presentation_descr;
                }
            }

            return null;
        }



        /// <summary>
        /// A value above zero adds the QC commands to the context menu. The check on
        /// copySeriesToolStripMenuItem keeps them from being added twice. Any other value removes
        /// them and tidies the separators left behind.
        /// </summary>
        public int QCMode
        {
            get { return m_QCMode; }

            set
            {
                m_QCMode = value;

                if (m_QCMode > 0)
                {
                    if (!this.contextMenuStrip1.Items.Contains(this.copySeriesToolStripMenuItem))
                    {
                        // SetTool bypasses the tool setter, so entering QC mode raises no
                        // VPtoolChanged event and leaves m_old_tool unchanged.
                        this.SetTool(Viewport.ToolType.TOOL_REASSIGN);

                        this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                                this.dicomprintToolStripMenuItem,new ToolStripSeparator(),
                                this.copySeriesToolStripMenuItem,
                                this.deleteImageToolStripMenuItem,
                                this.deleteSeriesToolStripMenuItem,
                                this.editImageToolStripMenuItem,
                                this.reconcileSeriesToolStripMenuItem,
                                this.splitSeriesToolStripMenuItem,
                                new System.Windows.Forms.ToolStripSeparator(),
                                this.maskToolStripMenuItem,
                                this.shutterToolStripMenuItem,
                                this.reassignToolStripMenuItem,
                                this.gliffToolStripMenuItem,
                                this.textToolStripMenuItem,
                                new System.Windows.Forms.ToolStripSeparator(),
                                this.qcsavewlToolStripMenuItem,
                                this.qcsavemodsToolStripMenuItem,
                                this.validateToolStripMenuItem});

                        this.qcStripMenuItem.Visible = true;
                        this.reassignToolStripMenuItem.Visible = true;
                        this.maskToolStripMenuItem.Visible = true;
                        this.shutterToolStripMenuItem.Visible = true;
                        this.validateToolStripMenuItem.Visible = false;
                    }
                }
                else if (this.contextMenuStrip1.Items.Contains(this.copySeriesToolStripMenuItem))
                {
                    this.contextMenuStrip1.Items.Remove(this.copySeriesToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.deleteImageToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.deleteSeriesToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.reconcileSeriesToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.editImageToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.splitSeriesToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.maskToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.shutterToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.reassignToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.gliffToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.textToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.validateToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.qcsavewlToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.qcsavemodsToolStripMenuItem);
                    this.contextMenuStrip1.Items.Remove(this.dicomprintToolStripMenuItem);

                    // Removes a separator that is last or followed by another separator, and i--
                    // re-checks the same position. For example, [A, Sep, Sep, B, Sep] becomes [A,
                    // Sep, B, Sep] and then [A, Sep, B]. A leading separator is kept.
                    for (int i = 0; i < this.contextMenuStrip1.Items.Count; i++)
                        if (this.contextMenuStrip1.Items[i] is ToolStripSeparator)
                        {
                            if ((i == this.contextMenuStrip1.Items.Count - 1) ||
                                this.contextMenuStrip1.Items[i + 1] is ToolStripSeparator) this.contextMenuStrip1.Items.RemoveAt(i--);
                        }
                }
            }
        }

        public bool LinkedMode
        {
            get { return m_LinkedMode; }

            set
            {
                // Leaving linked mode clears the blank state, so the image is drawn again.
                m_LinkedMode = value;

                if (!m_LinkedMode)
                    m_blank = false;
                // Invalidate marks the control dirty and Update paints it before the setter
                // returns.
                Invalidate();
                Update();
            }
        }


        /// <summary>
        /// Several events (VPtoolChanged, VPindexChanged) are raised inside try/catch without a
        /// null check, so a missing or failing handler is silently ignored.
        /// </summary>
        public event IMGWLChangedEventHandler wlChanged;
        public event IMGMaskEventHandler maskChanged;
        public event IMGOverlayEventHandler overlaysChanged;
        public event VPMouseEventHandler VPMouseMoved;
        public event VPMouseEventHandler VPMouseDown;
        public event VPImageLoadedEventHandler VPImageLoaded;
        public event GSPSLoadedEventHandler LoadGSPS;

        public event VPImageLoadedEventHandler VPImageAlreadyLoaded;
        public event VPKeyDownEventHandler VPKeyDown;
        public event VPToolChangedEventHandler VPtoolChanged;
        public event VPIndexChangedEventHandler VPindexChanged;
        public event VPCineChangedEventHandler VPcineChanged;
        public event VPOverlayChangedEventHandler VPoverlayChanged;
        public event VPTransformChangedEventHandler VPtransformChanged;
        public event VPFullFidelityLoadedEventHandler VPFullFidelityLoaded;
        public event VPMenuItemCallback VPmenuItemClicked;
        public event VPMenuOpening VPmenuOpening;
        public event VPReset VPreset;
        public event VPScoutChangedEventHandler VPScoutValue;

        /// <summary>
        /// A cell shows imgs[m_index + cell_index]. For example, with m_index 10, cell 2 holds
        /// image 12. Null comes back when the cell or the image index is out of range. m_index is
        /// read directly, not through the clamping index getter.
        /// </summary>
        public Image get_cell_image(int cell_index)
        {
            try
            {
                int img_index = m_index + cell_index;
                if (cell_index >= 0 && cell_index < cells.Length && img_index >= 0 && img_index < imgs.Count)
                    return (Image)imgs[img_index];
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Goes through the private tool setter, so the current tool becomes m_old_tool and
        /// VPtoolChanged is raised. Two calls in a row swap between the last two tools set through
        /// that setter.
        /// </summary>
        public void RevertTool()
        {
            tool = m_old_tool;
        }

        /// <summary>
        /// Writes m_tool directly: m_old_tool is not updated and no VPtoolChanged event is raised,
        /// so RevertTool ignores tools chosen here.
        /// </summary>
        public void SetTool(ToolType new_tool)
        {
            m_tool = new_tool;

            SetCursor();
        }

        public ToolType tool
        {
            get { return m_tool; }

            // Acts only on a real change. It remembers the previous tool for RevertTool, updates
            // the cursor, and reports the previous tool to listeners.
            private set
            {
                if (m_tool != value)
                {
                    m_old_tool = m_tool;
                    m_tool = value;
                    SetCursor();
                    try
                    {
                        VPtoolChanged(this, m_old_tool);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Detaches this viewport's presentation from each image. When the image has other
        /// presentations, or this one is empty, the presentation is disposed, and it is removed
        /// from the list only if it is still not empty after Dispose. Otherwise the presentation is
        /// only marked deleted, and the first presentation's transform is reset to no rotation or
        /// flip.
        /// </summary>
        public void Cleanup2()
        {
            for (int i = 0; i < imgs.Count; i++)
            {
                Image img = (Image)imgs[i];
                if (img != null)
                {
                    Presentation pr = img.find_presentation(this);
                    if (((Image)imgs[i]).Presentations.Count > 1 || (pr != null && pr.IsEmpty()))
                    {
                        if (pr != null)
                        {
                            pr.Dispose();
                            if (!pr.IsEmpty())
                                ((Image)imgs[i]).Presentations.Remove(pr);
                        }
                    }
                    else
                    {
                        if (((Image)imgs[i]).Presentations.Count > 0)
                        {
                            if (pr != null)
                                pr.deleted = true;
                            ((Presentation)((Image)imgs[i]).Presentations[0]).m_transform = RotateFlipType.RotateNoneFlipNone;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns GSPS drawing off and resets every GSPS and image. It clears the cell rectangles so
        /// the layout is recomputed, removes child controls and restores zoom to 1. Listeners then
        /// get image 0's window/level and a VPreset call. Handler exceptions are swallowed so the
        /// repaint still happens.
        /// </summary>
        public void Reset()
        {
            allowDrawGSPSWL = false;
            DrawGSPS = false;

            for (int i = 0; i < gsps.Count; i++)
            {
                ((Image)gsps[i]).Reset();
            }

            for (int i = 0; i < imgs.Count; i++)
            {
                ((Image)imgs[i]).load_overlay_bitmap = false;
                ((Image)imgs[i]).Reset();
            }

            // An empty Rectangle marks a cell whose placement must be computed again on the next
            // paint.
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Rectangle();

            Controls.Clear();
            zoom_factor = 1;

            try
            {
                if (wlChanged != null && imgs.Count > 0)
                    wlChanged(this, ((Image)imgs[0]).m_window, ((Image)imgs[0]).m_level);
                if (VPreset != null)
                    VPreset(this);


            }
            catch
            {
            }

            Invalidate();
        }

        /// <summary>
        /// The new state is the opposite of the current image's, applied to every image. A series
        /// with mixed states therefore ends up uniform. It needs a current image, because img is
        /// read before the loop.
        /// </summary>
        public void Invert()
        {
            bool invert = !img.m_invert;
            foreach (Image image in imgs)
            {
                // The image is given this viewport through SetPresentation before its state
                // changes, as InitDisplay and transform do.
                image.SetPresentation(this);
                image.m_invert = invert;
                image.CleanBM();
            }

            Invalidate();
        }

        /// <summary>
        /// Maps the active tool to its cursor. Window/level shows its cursor only for the three
        /// gray pixel types, so colour images keep the arrow.
        /// </summary>
        public void SetCursor()
        {
            switch (m_tool)
            {
                case ToolType.TOOL_WL :
                    if (img != null && (img.m_type == QCImage.Image.PixelType.PT_GRAY_BYTE || img.m_type == QCImage.Image.PixelType.PT_GRAY_SHORT || img.m_type == QCImage.Image.PixelType.PT_GRAY_USHORT)) 
                        Cursor = wl_cursor;
                    else
                        Cursor = Cursors.Arrow;
                    break;

                case ToolType.TOOL_ZOOM :
                    Cursor = zoom_cursor;
                    break;
                
                case ToolType.TOOL_PAN :
                    Cursor = pan_cursor;
                    break;
                
                case ToolType.TOOL_CINE :
                    Cursor = cine_cursor;
                    break;
                
                case ToolType.TOOL_MEASURE_LINE :
                    Cursor = measure_line_cursor;
                    break;
                
                default :
                    Cursor = Cursors.Arrow;
                    break;
            }
        }

        /// <summary>
        /// Marks the control dirty and paints it at once; nothing else happens here.
        /// </summary>
        public void PETCTFusion(Viewport pet_v)
        {
            Invalidate();
            Update();
        }

        /// <summary>
        /// Stores the transform only: images are not rotated, cells are not reset, and
        /// VPtransformChanged is not raised.
        /// </summary>
        public void SetTransformNoSideeffects(RotateFlipType t)
        {
            m_transform = t;
        }

        /// <summary>
        /// Keeps each cell's top-left anchor in place on screen across a rotation or flip. It saves
        /// the anchors in display coordinates, applies the transform to every presentation of every
        /// image, and then converts the saved points back into image coordinates under the new
        /// transform.
        /// </summary>
        public RotateFlipType transform
        {
            get { return m_transform; }
            set
            {
                // pt[i] stays (0,0) for cells with no image, for an empty grid, or when conversion
                // throws.
                Point[] pt = new Point[topleft.Length];

                for (int i = 0; i < topleft.Length; i++)
                {
                    if (i < imgs.Count)
                    {
                        if (n_cols * n_rows > 0)
                        {
                            try
                            {
                                pt[i] = ImageToDisplay(topleft[i], i);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                m_transform = value;
                for (int i = 0; i < imgs.Count; i++)
                {
                    Image img = (Image)imgs[i];
                    if (img.Presentations != null)
                    {
                        for (int p = 0; p < img.Presentations.Count; p++)
                        {
                            // Each presentation's Tag holds the viewport that owns it, so shared
                            // images are rotated for every viewport showing them.
                            Viewport vp = (Viewport)((Presentation)((Image)imgs[i]).Presentations[p]).Tag;
                            img.SetPresentation(vp);

                            bool reset_cells = true;
                            // A 90 or 270 degree rotation swaps width and height, so cells are
                            // always reset. For other transforms, CenterImage keeps the existing
                            // cell rectangles.
                            switch (value)
                            {
                                case RotateFlipType.Rotate90FlipNone:
                                case RotateFlipType.Rotate270FlipNone:
                                    break;
                                
                                default :
                                    if(CenterImage)
                                        reset_cells = false;
                                    break;
                            }
                            if (reset_cells)
                            {
                                for (int j = 0; j < cells.Length; j++)
                                {
                                    try
                                    {
                                        vp.cells[j] = new Rectangle();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // The transform is applied once per presentation, after that
                            // presentation has been selected.
                            img.Transform(m_transform);
                        }
                    }
                }

                for (int i = 0; i < cells.Length; i++)
                {
                    {
                        if (i < imgs.Count)
                        {
                            try
                            {
                                // When the saved point cannot be mapped back, the anchor falls
                                // back to (0,0).
                                topleft[i] = DisplayToImage(pt[i], i);
                            }
                            catch
                            {
                                topleft[i] = new Point();
                            }

                            switch (value)
                            {
                                case RotateFlipType.Rotate90FlipNone:
                                case RotateFlipType.Rotate270FlipNone:
                                    break;
                                default:
                                    // continue skips the cell reset below, matching the reset rule
                                    // used for the presentations.
                                    if (CenterImage)
                                        continue;
                                    break;
                            }

                            cells[i] = new Rectangle();
                        }
                    }
                }

                if (VPtransformChanged != null)
                    VPtransformChanged(this);

                Invalidate();
            }
        }

        /// <summary>
        /// Returns the image at the clamped index, null when the series is empty, and null if the
        /// lookup throws.
        /// </summary>
        public Image img
        {
            get
            {
                if (imgs.Count == 0)
                    return null;
                else
                {
                    Image img = null;
                    try
                    {
                        img = (Image)imgs[index];
                    }
                    catch
                    {

                    }
                    return img;
                }

            }
        }

        /// <summary>
        /// Reading index also clamps it. A negative value becomes 0 and marks the viewport blank,
        /// and a value past the end becomes the last index. For example, with 5 images, 7 becomes
        /// 4. With no images it becomes -1, which a later read turns into 0 and blank.
        /// </summary>
        public int index
        {
            get
            {
                if (m_index < 0)
                {
                    m_index = 0;
                    m_blank = true;
                }
                else if (m_index >= imgs.Count)
                    m_index = imgs.Count - 1;

                return m_index;
            }

            // Setting an index always clears the blank state.
            private set
            {
                m_index = value;
                m_blank = false;
            }
        }
        
        /// <summary>
        /// Clamps the same way as index, including the limit of imgs.Count.
        /// </summary>
        public int cell_index
        {
            get
            {
                if (m_cell_index < 0)
                {
                    m_cell_index = 0;
                    m_blank = true;
                }
                
                else if (m_cell_index >= imgs.Count)
                    m_cell_index = imgs.Count - 1;

                return m_cell_index;
            }

            private set
            {
                m_cell_index = value;
                m_blank = false;
            }

        }

        /// <summary>
        /// Each read returns a synchronized wrapper over the same list, so changes made through it
        /// reach m_imgs. When m_imgs is null, a new empty list is returned and anything added to it
        /// is lost. The Init overloads assign imgs before adding.
        /// </summary>
        public ArrayList imgs
        {
            get
            {
                if (m_imgs != null)
                    return ArrayList.Synchronized(m_imgs);
                else return new ArrayList();
            }

            set { m_imgs = value; }
        }

        /// <summary>
        /// Cleanup2 runs first, while the images are still listed. The queue and the image list are
        /// then cleared together under the queue lock, so a loader thread cannot pick an entry
        /// whose image is gone.
        /// </summary>
        public void Cleanup()
                {
                    Cleanup2();
                    lock (loadqueue.SyncRoot)
                    {
                        loadqueue.Clear();
                        imgs.Clear();
                        m_imgs = null;
                    }
                    // A cursor hidden earlier carries the "hidden" tag; it is shown again here and
                    // the tag is cleared.
                    if ((string)Cursor.Tag == "hidden")
                    {
                        Cursor.Show();
                        Cursor.Tag = null;
                    }
                    // The waveform loses this viewport's presentation. It is disposed only when no
                    // other presentation remains.
                    if (waveform != null)
                    {
                        Presentation p = waveform.find_presentation(this);
                        if (p != null)
                            waveform.Presentations.Remove(p);
                        if (waveform.Presentations.Count < 1)
                            waveform.Dispose();
                        waveform = null;
                    }
                    if (sf != null)
                    {
                        sf.Stop();
                        sf.Dispose();
                        sf = null;
                    }
                    timer1.Stop();
                    timer2.Stop();
                }

        /// <summary>
        /// Creates length empty images bound to this viewport. Nothing is queued or displayed.
        /// </summary>
        public void Init(int length)
        {
            Cleanup();

            imgs = new ArrayList(length);
            for (int i = 0; i < length; i++)
                imgs.Add(new Image(this));
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Rectangle();
        }

        /// <summary>
        /// Takes existing images, queues each one by position, lays out the first cells, and starts
        /// loading.
        /// </summary>
        public void Init(object[] images, int window, int level)
        {
            Cleanup();


            imgs = new ArrayList(images.Length);
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Rectangle();
            for (int i = 0; i < images.Length; i++)
            {
                Image image = (Image)images[i];
                imgs.Add(image);
                loadqueue.Add(new LIA(i, image));
            }

            continue_loading = true;
            InitDisplay(window, level, false, 0);
            LoadImageAsynchronously();
        }

        /// <summary>
        /// Creates one image per file and queues it. No load is started directly here: InitDisplay
        /// starts it for the visible images, because continue_loading is already true.
        /// </summary>
        public void Init(string[] files, int window, int level)
        {
            Cleanup();

            imgs = new ArrayList(files.Length);
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Rectangle();
            for (int i = 0; i < files.Length; i++)
            {
                Image image = new Image(this, files[i]);
                imgs.Add(image);
                loadqueue.Add(new LIA(i, image));

            }
            continue_loading = true;
            InitDisplay(window, level, false, 0);
        }

        /// <summary>
        /// Images from the cache take priority. When any are given, the series length is
        /// images.Length, and files supply only the positions where the image is null. A window of
        /// -1 leaves each image's own window/level. Any exception is swallowed, which can leave the
        /// series partly built.
        /// </summary>
        public void Init(string[] files, object[] images, int window, int level, string enc_pswd)
        {
            try
            {

                Cleanup();

                int length = 0;

                if (images != null && images.Length > 0)
                {
                    length = images.Length;
                    copied_images_from_cache = true;
                }
                else if (files != null && files.Length > 0)
                    length = files.Length;

                imgs = new ArrayList(length);
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = new Rectangle();
                for (int i = 0; i < length; i++)
                {
                    Image image = null;

                    if (images != null && i < images.Length && images[i] != null)
                    {
                        image = (Image)images[i];
                        // A cached image is registered with this viewport as well as with the ones
                        // already showing it.
                        image.AddView(this);
                    }
                    else if (files != null && i < files.Length && files[i] != null)
                    {
                        image = new Image(this, files[i]);
                        image.enc_pswd = enc_pswd;
                    }

                    imgs.Add(image);
                    loadqueue.Add(new LIA(i, image));
                }

                InitDisplay(window, level, false, 0);
                // Only the cached path starts the loader here; the file path relies on InitDisplay
                // queueing the visible images.
                if (images != null && images.Length > 0)
                    LoadImageAsynchronously();
            }
            catch (Exception) { }
        }

        public void Init(object[] images)
        {
            // Clears the per-thread generation counts used by LoadImageInThread, so loader threads
            // can be started again for this series.
            threadStore.Clear();
            Init(null, images, -1, -1, null);
        }

        public void Init(string[] files, string pswd)
        {
            continue_loading = true;
            Init(files, null, -1, -1, pswd);
        }


        /// <summary>
        /// A negative new_index skips the redisplay. forceit writes m_index directly, bypassing the
        /// clamping setter: blank is not cleared and VPindexChanged is not raised.
        /// </summary>
        public void ReplaceImage(int new_index, bool forceit)
        {
            if (new_index >= 0)
                ReplaceImage(new_index);

            if (forceit)
            {
                if (m_index != new_index)
                {
                    m_index = new_index;
                    Invalidate();
                    Update();
                }
            }
        }

        /// <summary>
        /// Shows the series from new_index with cell 0's window/level and inversion. Stored values
        /// are turned into rescaled units (window times slope, level times slope plus intercept),
        /// and InitDisplay converts them back for each image. For example, slope 2, intercept
        /// -1024, window 200 and level 600 give 400 and 176.
        /// </summary>
        public void ReplaceImage(int new_index)
        {
            try
            {
                Image img0 = get_cell_image(0);
                if (img0 != null)
                {
                    int window = (int)Math.Round(img0.m_window * img0.m_rescale_slope);
                    int level = (int)Math.Round(img0.m_level * img0.m_rescale_slope + img0.m_rescale_intercept);
                    // When the image was originally inverted, the negated flag is passed, so
                    // InitDisplay's assignment keeps the current look.
                    InitDisplay(window, level, img0.m_orig_invert ? !img0.m_invert : img0.m_invert, new_index);
                }

                // The scroll position is a fraction of the series: index 5 of 20 gives 0.25.
                if (sf != null)
                    sf.Position((float)new_index / (float)imgs.Count);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The tolerance argument is always replaced: by half the slice spacing, or else half the
        /// slice thickness, or else -1 for nearest match. For example, a spacing of "5" gives 2.5.
        /// The chosen index, -1 included, is cached in locked_table under the position's text, so
        /// repeated queries skip the scan.
        /// </summary>
        public int FindImageAtPosition(float[] pos, float tolerance)
        {
            int idx = -1;
            float best_distance = 10000, last_distance = 10000;
            string tmp = "";

            try
            {
                if (img.DO.GetS(0x0018, 0x0088, ref tmp) && tmp.Length > 0) tolerance = QCImage.Image.atof(tmp) / 2; //spacing between slices
                else if (img.DO.GetS(0x0018, 0x0050, ref tmp) && tmp.Length > 0) tolerance = QCImage.Image.atof(tmp) / 2; //slice thickness
                else
                    tolerance = -1;
            }
            catch
            {
                tolerance = -1;
            }

            int coord = 2; // find the axial orientation (closer to z than to x or y)

            string tmp1 = "", tmp2 = "";

            try
            {
                // For each axis, compares the two direction values read at offsets i and i+3 and
                // picks the axis where they differ least as the coordinate to match.
                float[] diff = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    img.DO.GetS(0x0020, 0x0037, i, ref tmp1);
                    img.DO.GetS(0x0020, 0x0037, i + 3, ref tmp2);

                    diff[i] = Math.Abs(QCImage.Image.atof(tmp1) - QCImage.Image.atof(tmp2));
                }

                // find the closest orientation axis

                if (diff[0] < diff[1] && diff[0] < diff[2])
                    coord = 0;
                else if (diff[1] < diff[2]) coord = 1;
                else coord = 2;

            }
            catch
            {
                return -1;
            }

            if (locked_table[pos[coord].ToString()] == null)
            {
                for (int i = 0; i < imgs.Count; i++)
                {
                    string[] tmp_pos = new string[3];
                    float distance = 0;

                    try
                    {
                        Image simg = (Image)imgs[i];
                        // An image not yet read is loaded synchronously here so its position can
                        // be compared. Images whose position cannot be read are skipped.
                        if (simg.DO == null)
                        {
                            ((Image)imgs[i]).Load(this, 0, 1);
                            simg = (Image)imgs[i];
                        }
                        simg.DO.GetS(0x0020, 0x0032, coord, ref tmp_pos[coord]);
                        distance = Math.Abs(pos[coord] - QCImage.Image.atof(tmp_pos[coord]));
                    }
                    catch
                    {
                        continue;
                    }

                    // With a tolerance, the first image within it wins. Without one, the scan
                    // keeps the nearest image and stops once the distance starts to grow. For
                    // example, positions 0, 5, 10 and 15 with target 11 give distances 11, 6, 1
                    // and 4, so the scan stops at 4 and returns index 2.
                    if (tolerance > 0)
                    {
                        if (distance < tolerance)
                        {
                            idx = i;
                            break;
                        }
                    }
                    else
                    {
                        if (i == 0)
                        {
                            idx = i;
                            best_distance = last_distance = distance;
                        }

                        if (distance < best_distance)
                        {
                            idx = i;
                            best_distance = distance;
                        }
                        if (distance < last_distance) last_distance = distance;
                        if (distance > last_distance)
                            break;
                    }
                }

                locked_table.Add(pos[coord].ToString(), idx);
            }
            else idx = (int)locked_table[pos[coord].ToString()];

            return idx;
        }
        /// <summary>
        /// Shows new_index without changing window/level, since use_wl is false. Errors are
        /// swallowed.
        /// </summary>
        public void SetImage(int new_index)
        {
            try
            {
                InitDisplay(0, 0, false, false, new_index);
            }
            catch
            {
            }
        }

        public bool isLoadingPending()
        {
            return (loadqueue.Count > 0);
        }

        /// <summary>
        /// Only a series taken from the cache drops its pending entries; either way the progress
        /// bar is set to complete.
        /// </summary>
        public void NoMoreLoading()
        {
            if (copied_images_from_cache)
                loadqueue.Clear();

            pbar.Set(1);
        }

        private void InitDisplay(int window, int level, bool invert, int cur_index)
        {
            InitDisplay(window, level, invert, true, cur_index);
        }


        /// <summary>
        /// For each cell, an unloaded image gets the window/level and inversion and is moved ahead
        /// in the queue. A loaded image has its pending entry removed and is rendered at the
        /// control's size. Finally the index is updated and VPindexChanged is raised when the index
        /// changed or the viewport was blank.
        /// </summary>
        private void InitDisplay(int window, int level, bool invert, bool use_wl, int cur_index)
        {
            Image img = null;
            for (int i = 0; i < cells.Length; i++)
            {
                if (cur_index + i >= 0 && cur_index + i < imgs.Count)
                {
                    img = (Image)imgs[cur_index + i];

                    int t_width = 0, t_height = 0;

                    // this.img is the viewport's current image, before the index changes. Its size
                    // is the reference used to detect a cell whose image dimensions differ.
                    if (this.img != null)
                    {
                        t_width = this.img.m_width;
                        t_height = this.img.m_height;
                    }

                    img.SetPresentation(this);
                    if (!img.IsLoaded())
                    {
                        // Window/level arrive in rescaled units and are stored in raw units:
                        // window divided by slope, and level minus intercept, divided by slope.
                        if (use_wl && window >= 0)
                            img.SetWindowLevel((int)Math.Round(window / img.m_rescale_slope),
                                (int)Math.Round((level - img.m_rescale_intercept) / img.m_rescale_slope));

                        img.m_invert = invert;
                        lock (loadqueue.SyncRoot)
                        {
                            try
                            {
                                LIA lia = new LIA(cur_index, img);
                                int idx = loadqueue.IndexOf(lia);
                                int newidx = 0;
                                // newidx is the first non-busy position. An entry found later is
                                // moved there, and an entry not in the queue goes to the front and
                                // turns loading back on.
                                for (newidx = 0; newidx < loadqueue.Count; newidx++)
                                    if (!((LIA)loadqueue[newidx]).busy) break;
                                if (idx > newidx && !((LIA)loadqueue[idx]).busy)
                                {
                                    loadqueue.RemoveAt(idx);
                                    loadqueue.Insert(newidx, lia);
                                }
                                else if (idx < 0)
                                {
                                    loadqueue.Insert(0, lia);
                                    continue_loading = true;
                                }
                            }
                            catch { }
                        }

                        LoadImageAsynchronously(false);
                    }
                    else
                    {
                        lock (loadqueue.SyncRoot)
                        {
                            int got_index = loadqueue.IndexOf(new LIA(cur_index, img));
                            if (got_index >= 0)
                            {
                                loadqueue.RemoveAt(got_index);
                                if (VPImageLoaded != null)
                                    VPImageLoaded(this);
                            }
                        }

                        if (img != null)
                        {
                            // When the image size differs from the previous current image, the
                            // cell is reset so its placement is recomputed.
                            if (img.m_height != t_height || img.m_width != t_width)
                            {
                                cells[i] = new Rectangle();
                            }

                        }
                        if (use_wl && window > -1)
                        {
                            img.GetBitmap((int)Math.Round(window / img.m_rescale_slope), 
                                        (int)Math.Round((level - img.m_rescale_intercept) / img.m_rescale_slope), 
                                        false, new Size(Width, Height));
                        }
                        else
                            img.GetBitmap(new Size(Width, Height));

                        RegisterEvents();
                        if (VPImageAlreadyLoaded != null)
                            VPImageAlreadyLoaded(this);
                    }
                }
            }

            if (m_index != cur_index || m_blank)
            {
                index = cur_index;
                try
                {
                    VPindexChanged(this);
                }
                catch
                {
                }
            }

            SetCursor();
            Invalidate();
        }

        public void ContinueLoading()
        {
            ContinueLoading(true);
        }

        public void ContinueLoading(bool load_all)
        {
            // m_ThreadLock lets only one caller at a time decide whether to start a loader thread.
            lock (m_ThreadLock)
            {
                LoadImageInThread(load_all);
            }
        }

        /// <summary>
        /// Starts a background thread that continues loading. When the calling thread's name starts
        /// with the first image's study UID, threadStore counts that thread's calls. The thread is
        /// started only while the count is below 3, and its name carries the study UID and that
        /// count. An exception, for example with an empty series, is swallowed.
        /// </summary>
        private void LoadImageInThread(bool load_all)
        {
            try
                {
                    string studyUID = "";
                    if(imgs[0] !=null && ((Image)imgs[0]).DO !=null)
                            ((Image)imgs[0]).DO.GetS(0x0020, 0x000D, ref studyUID);

                    if (System.Threading.Thread.CurrentThread.Name != null && System.Threading.Thread.CurrentThread.Name.StartsWith(studyUID))
                    {
                        if (threadStore.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId))
                        {
                            threadStore[System.Threading.Thread.CurrentThread.ManagedThreadId] = (int)threadStore[System.Threading.Thread.CurrentThread.ManagedThreadId] + 1;
                        }
                        else
                        {
                            threadStore.Add(System.Threading.Thread.CurrentThread.ManagedThreadId, 1);
                        }
                    }

                    if (!(threadStore.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId)) ||
                       (threadStore.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId) && (int)threadStore[System.Threading.Thread.CurrentThread.ManagedThreadId] < 3))
                    {
                        m_ThreadLoadImages = new Thread(new ParameterizedThreadStart(LoadImageAsynchronously));
                        m_ThreadLoadImages.IsBackground = true;
                        if (m_ThreadLoadImages.Name == null)
                            m_ThreadLoadImages.Name = studyUID + "_Generation_" + threadStore[System.Threading.Thread.CurrentThread.ManagedThreadId];
                        m_ThreadLoadImages.Start(load_all);
                    }

                }
                catch (Exception) {
                }
        }

        /// <summary>
        /// Thread entry point. It starts a load even when continue_loading is off, then sets
        /// continue_loading from the argument, which decides whether CallbackMethod chains further
        /// loads.
        /// </summary>
        private void LoadImageAsynchronously(object load_all)
        {
            LoadImageAsynchronously(true);
            continue_loading = (bool)load_all;
        }

        private IAsyncResult LoadImageAsynchronously()
        {
            return LoadImageAsynchronously(false);
        }

        /// <summary>
        /// Takes the first queue entry whose image still needs loading, marks it busy and starts
        /// Image.Load through the delegate's BeginInvoke, with CallbackMethod as the completion.
        /// Without ignoreflag, nothing starts while continue_loading is false. Null comes back when
        /// nothing was started.
        /// </summary>
        private IAsyncResult LoadImageAsynchronously(bool ignoreflag)
        {
            Image img = null;
            int index = -1;
            LIA lia = new LIA();
            if (!ignoreflag && !continue_loading)
                return null;
            lock (loadqueue.SyncRoot)
            {
                for (int i = 0; i < loadqueue.Count && img == null; i++)
                {
                    // The scan stops at the first busy entry, so entries behind a load already in
                    // flight wait for it.
                    if (((LIA)loadqueue[i]).busy) break;
                    lia = (LIA)loadqueue[i];
                    index = lia.cur;
                    try
                    {
                        img = lia.cur_img;
                        if (img.IsLoaded())
                        {
                            // Entries whose image is already loaded are dropped, and i-- re-checks
                            // the shifted position.
                            loadqueue.RemoveAt(i--);
                            img = null;
                            if (VPImageLoaded != null)
                                VPImageLoaded(this);
                        }
                        else
                        {
                            lia.busy = true;
                            // The busy entry is stored back at its position so later scans and
                            // InitDisplay see it as busy.
                            loadqueue[i] = lia;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (img == null) return null;
            try
            {
                return (new Image.AsyncLoad(img.Load)).BeginInvoke(this, index,
                    imgs.Count,
                    new AsyncCallback(CallbackMethod), lia);
            }
            catch
            {
                return null;
            }
        }

        // Update (refresh) the viewport

        private void RefreshFromThread(Viewport v)
        {
            // Called from the loader callback. Off the UI thread it queues itself with BeginInvoke
            // so Update runs on the control's thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new RefreshFromThreadType(RefreshFromThread), new object[] { v });
            }
            else
            {
                v.Update();
            }
        }

        /// <summary>
        /// Runs when a load finishes. EndInvoke completes the call, and an exception thrown by Load
        /// surfaces here. A repaint happens only when the loaded image lies in the visible range
        /// m_index to m_index + cells.Length - 1.
        /// </summary>
        private void CallbackMethod(IAsyncResult ar)
        {
            AsyncResult result = (AsyncResult)ar;
            Image.AsyncLoad e = (Image.AsyncLoad)result.AsyncDelegate;
            LIA lia = (LIA)ar.AsyncState;
            e.EndInvoke(ar);

            if (lia.cur >= m_index && lia.cur < m_index + cells.Length)
            {
                Invalidate();
                RefreshFromThread(this);
            }

            lock (loadqueue.SyncRoot)
            {
                if (loadqueue.Count > 0)
                {
                    try
                    {
                        loadqueue.Remove(lia);
                    }
                    catch
                    {
                    }
                }
            }

            // continue_loading is read before the events are raised, so a handler that changes it
            // does not affect whether this chain continues.
            bool continue_loading1 = continue_loading;

            if (VPImageLoaded != null)
                VPImageLoaded(this);

            // A loaded GSPS object is announced separately so listeners can apply it.
            if (lia.cur_img.m_sop_type == QCImage.Image.SOPType.SOP_GSPS)
                if (LoadGSPS != null)
                    LoadGSPS(this);

            if (continue_loading1)
                result = (AsyncResult)LoadImageAsynchronously();
        }

        /// <summary>
        /// Loads a single file as a series of one.
        /// </summary>
        public void Init(string filename, int window, int level)
        {
            string[] t = { filename };
            Init(t, window, level);
        }

        public void Init(string filename)
        {
            // -1 leaves the image's own window/level in place.
            Init(filename, -1, -1);
        }

    }
}
