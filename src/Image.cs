/*
 * Wraps one DICOM object, or one frame or page of it, for display in a viewport. Load reads the
 * header and pixel data from a file, an encrypted file or a URL. It decodes the pixels by SOP
 * class, transfer syntax and photometric interpretation into m_databuffer or a ready bitmap, and
 * splits multiframe, PDF and SR objects into sibling Image objects inserted into the viewport's
 * image list. SetImageParams then applies any VOI LUT, builds statistics, picks window/level,
 * builds text overlays and works out mammography flips. Per-view state (window, level, invert,
 * transform, bitmap, orientation) lives in Presentation objects; the properties route to whichever
 * one SetPresentation selected. GetBitmap renders through CreateWLTable and ApplyWindowLevel,
 * draws the overlay plane and rotates the result, and the Draw methods paint text, GSPS
 * annotations and scout lines on top.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Xml;

using Pacsgear.DicomLib;
using Pacsgear.Lib;
using Pacsgear.Lib.Encryption;
using PacsForm;
using TallComponents.PDF;

namespace QCImage
{
	/// <summary>
	/// Class to abstract the processing and presentation issues with an image.
	/// Provides window/level and rescaling functions.
	/// </summary>
	public class Image : IDisposable
	{
		#region typedef and enums
		/// <summary>
		/// Layout of m_databuffer, chosen by GetType from the header. The bpp and spp properties
		/// derive from it: the gray byte type uses 1 byte per pixel, the gray short types 2 bytes,
		/// and the RGB byte and YCbCr byte types 3 one-byte samples per pixel.
		/// </summary>
		public enum PixelType
		{
			PT_RGB_BYTE = 0,
			PT_YCbCr_BYTE = 1,
			PT_GRAY_BYTE = 2,
			PT_GRAY_USHORT = 3,
			PT_GRAY_SHORT = 4,
			PT_RGB_WORD = 5,
			PT_SIGNED_RGB_WORD = 6,
			PT_UNKNOWN = 7,
		};
		/// <summary>
		/// Set by Load from the SOP class UID. It decides what IsLoaded tests (a parsed document
		/// for PDF, pixels or a bitmap otherwise) and whether Load moves the object out of the
		/// viewport's image list into another list.
		/// </summary>
		public enum SOPType
		{
			SOP_PDF = 0,
			SOP_SR = 1,
			SOP_GSPS = 2,
			SOP_IMAGE = 3,
			SOP_WAVEFORM = 4,
			SOP_STORAGE = 5,
		}
		/// <summary>
		/// Filled by SetImageStats. The histogram is indexed by value minus img_min, and
		/// SetAutoWindowLevel walks it from both ends.
		/// </summary>
		public struct ImgStats
		{
			public int img_min;
			public int img_max;
			public int[] histogram;
			public int total_count;
		}
		#endregion

		#region static fields
		/// <summary>
		/// Static, so it is shared by every Image. The first GetBitmap call in the process reads
		/// the AllowCADOverlays option and sets this to true, so the option file is read for that
		/// purpose only once.
		/// </summary>
		public static bool loaded_bo_default = false;
		/// <summary>
		/// Gates drawing of the bitmap overlay plane in GetBitmap. It stays true unless the
		/// AllowCADOverlays option holds text other than yes or true.
		/// </summary>
		public static bool load_bo_by_default = true;
		public static bool loaded_gsps_default = false;
		public static bool load_gsps_by_default = true;
		#endregion

		#region fields
		/// <summary>
		/// Managed by AddWidget and DeleteWidget. Reset replaces it with an empty list rather than
		/// clearing it, so any other holder of the old list keeps its contents.
		/// </summary>
		public ArrayList Widgets		= new ArrayList();
		public ArrayList WidgetsCommitted	= new ArrayList();
		public ArrayList Controls		= new ArrayList();
		/// <summary>
		/// The widget FocusWidget last gave focus to, or null.
		/// </summary>
		public PgfWidget m_FocusedWidget;

		public int m_width;	//Image width
		public int m_height;//Image height

		/// <summary>
		/// Decoded pixels in the layout given by m_type and interlaced. Null means no pixels are
		/// held, which IsLoaded and GetBitmap check. The copy constructor and the frame loops in
		/// Load can make several Image objects share one array.
		/// </summary>
		public byte[] m_databuffer; //The image data

		public PixelType m_type = PixelType.PT_UNKNOWN;	//type of data in image
		public SOPType m_sop_type = SOPType.SOP_IMAGE;
		public float m_pixel_aspect_ratio = 1.0f;
		/// <summary>
		/// The overlay plane picked by Load from oi, one bit per overlay pixel, read lowest bit
		/// first by ApplyOverlayBitmap.
		/// </summary>
		public byte[] m_boverlay;	//Buffer containing bitmap overlay data
		public bool m_draw_boverlay = true;
		/// <summary>
		/// True when the samples of a pixel sit next to each other (R,G,B,R,G,B). False when the
		/// buffer is planar, with every red value first, then green, then blue. GetPixelValue and
		/// ApplyWindowLevel index the buffer differently on this flag.
		/// </summary>
		public bool interlaced;
		/// <summary>
		/// When not null, Load decrypts the file at m_location with this password instead of
		/// reading it directly.
		/// </summary>
		public string enc_pswd;

		/// <summary>
		/// The window, level and rescale strings SetImageParams last applied, kept as text.
		/// </summary>
		public string m_orig_window = "";
		public string m_orig_level = "";
		public string m_orig_r_i = "";
		public string m_orig_r_s = "";
		public string m_location;
		/// <summary>
		/// SetWindowLevel divides incoming window and level by this slope. It is forced to 1 when
		/// the text is unparsable or below 0.0001.
		/// </summary>
		public float m_rescale_slope = 1.0f;

		public DicomObject DO;
		public ArrayList TextOverlays = new ArrayList();
		public ArrayList BoxOverlays = new ArrayList();
		public ArrayList MeasureOverlays = new ArrayList();
		public ArrayList BoxOverlaysCommitted = new ArrayList();
		public ArrayList CutSequeceList = new ArrayList();

		/// <summary>
		/// Set by Load for MONOCHROME1 images that need inverting. Reset restores m_invert to it,
		/// and SetAutoWindowLevel mirrors its cut points when it is set.
		/// </summary>
		public bool m_orig_invert;
		/// <summary>
		/// Flip derived once from mammography laterality in SetImageParams. GetBitmap combines it
		/// with the view's own m_transform before rotating, and GSPS coordinates are mapped through
		/// it.
		/// </summary>
		public RotateFlipType m_orig_transform;
		public int m_rescale_intercept;

		/// <summary>
		/// True when the VOI LUT function is SIGMOID, either at top level or in the shared
		/// functional groups. CreateWLTable then uses a logistic curve instead of a straight ramp.
		/// </summary>
		public bool m_sigmoid;

		/// <summary>
		/// One slot per overlay group, with index 0 to 15 matching groups 0x6000 to 0x601E in steps
		/// of 2. Values stay as the strings read from the header and are parsed later by
		/// ApplyOverlayBitmap.
		/// </summary>
		public class overlayInfo
		{
			public byte[][] m_byte_overlays = new byte[max_bitmap_overlays][];
			public int[] overlay_number_of_frames = new int[max_bitmap_overlays];
			public string[] image_frame_origin = new string[max_bitmap_overlays];
			public string[] desc = new string[max_bitmap_overlays];
			public string[] ovl_rows = new string[max_bitmap_overlays];
			public string[] ovl_cols = new string[max_bitmap_overlays];
			public string[] ovl_x = new string[max_bitmap_overlays];
			public string[] ovl_y = new string[max_bitmap_overlays];
			public overlayInfo()
			{
			}
		}

		/// <summary>
		/// Rebuilt by every loadBitMapOverlays call. ApplyOverlayBitmap reads it once m_boverlay,
		/// which Load takes from it, is non-empty.
		/// </summary>
		public overlayInfo oi;
		public bool load_overlay_bitmap_menu = false;
		public bool load_overlay_bitmap = false;

        public bool all_overlays_off = false;
        public bool gsps_selected = false;

		/// <summary>
		/// 16 equals the number of even groups from 0x6000 to 0x601E that loadBitMapOverlays walks:
		/// (0x601E - 0x6000) / 2 + 1.
		/// </summary>
		public const int max_bitmap_overlays = 16;
		/// <summary>
		/// Index into oi of the first non-empty overlay plane found while drawing is enabled. It
		/// stays at 0 when none is found.
		/// </summary>
		public int m_overlay_to_display;

		/// <summary>
		/// Both fields are only declared and initialised in the code here.
		/// </summary>
		public int gspsOverlayToLoad = -1;
		public ArrayList gspsFramesToLoad = new ArrayList();

		/// <summary>
		/// One Presentation per viewing owner, matched by reference on its Tag. It holds window,
		/// level, invert, autowl, transform, bitmap and orientation for that view.
		/// </summary>
		public ArrayList Presentations = new ArrayList();
		/// <summary>
		/// Index of the presentation the property accessors use. The current_presentation getter
		/// clamps it to the list size.
		/// </summary>
		private int current_presentation_id = 0;


		private CLogger logger = new CLogger("GEARView");
		/// <summary>
		/// Serializes Load and the main GetBitmap overload on one Image.
		/// </summary>
		private object SyncRoot = new object();

		/// <summary>
		/// Integer ratio of decoded to compressed bytes, set by the JPEG branches of Load and
		/// passed to SetOverlays for the %r text.
		/// </summary>
		public int m_ratio;
		/// <summary>
		/// Zero-based frame this Image shows. Load gives each sibling it creates its own value.
		/// </summary>
		public int frame_index = 0;
		/// <summary>
		/// Set once Load has expanded this object's frames. Later Load calls on these Images then
		/// decode only their own frame instead of expanding again.
		/// </summary>
		public bool multiframe_already_parsed = false;

		/// <summary>
		/// For PDF objects this holds the parsed document. Every page Image gets the same
		/// reference, so the bytes are parsed once.
		/// </summary>
		public object image_data;
		public string image_laterality = "";
		/// <summary>
		/// DCMTag edits that SetOverlays applies to DO before building text, and that
		/// GetOverlayMods exports as XML.
		/// </summary>
		public ArrayList m_overlay_mods = new ArrayList();

		/// <summary>
		/// A header edit with a level string and an optional subtag. Apply writes it into a
		/// DicomObject only the first time it is called on an instance. Clone copies every field
		/// except the used flag, so a clone can be applied again.
		/// </summary>
		public class DCMTag : ExtTag
		{
			private bool used = false;
			public string level;
			/// <summary>
			/// These constructors chain down with index -1, VR "UN", no removal and an empty level
			/// unless given.
			/// </summary>
			public DCMTag(int g, int e, string v) : this(g, e, -1, v) {}
			public DCMTag(int g, int e, int i, string v) : this(g, e, "UN", i, v, false, "") {}
			public DCMTag(int g, int e, DCMTag t, int i, string l) : base(g, e, "UN", i, "", false)
			{
				subtag = t;
				level = l;
			}
			public DCMTag(int g, int e, string v, string l) : this(g, e, "UN", -1, v, false, l) {}
			public DCMTag(int g, int e, string type, int i, string v, bool rem, string l) : base(g, e, type, i, v, rem)
			{
				level = l;
			}
			public DCMTag Clone()
			{
				DCMTag t = new DCMTag(group, element, vr, index, value, remove, level);
				t.subtag = subtag;
				return t;
			}
			public void Apply(DicomObject DO)
			{
				// The used flag is set after the first call, so repeated SetOverlays runs do not
				// reapply the same edit.
				if (!used)
					DO.Apply(this);
				used = true;
			}
		}
        
		/// <summary>
		/// Rules that make Keep_Stacked report an object as one to unstack, read from
		/// config\options.xml under the application start path.
		/// </summary>
		public class OptionsList
		{
			public struct UnstackOption
			{
				public int group;
				public int element;
				public int index;
				public string value;
				public UnstackOption(int g, int e, int i, string v)
				{
					group = g;
					element = e;
					index = i;
					value = v;
				}
			}
			private bool m_init;
			public ArrayList UnstackOptionsList;

			public OptionsList()
			{
				if (m_init)
					return;
				UnstackOptionsList = new ArrayList();
				// A missing or malformed file raises inside InitFromXML and is swallowed, leaving
				// whatever rules were added so far. With an empty list Keep_Stacked returns true
				// for everything.
				try
				{
					InitFromXML();
				}
				catch {}
				m_init = true;
			}
			private void InitFromXML()
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, external resources referenced by the XML are not fetched while
				// loading.
				doc.XmlResolver = null;
				doc.Load(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml");
				XmlElement root = doc.DocumentElement;
				XmlNodeList options = root.SelectNodes("//Unstack/tag");
				XmlNodeList keepstacked = root.SelectNodes("//KeepStacked");
				// When a KeepStacked element exists, each of MG, DX and CR not named in its text
				// gets a modality rule, so images of that modality are unstacked. A rule for the
				// PDF SOP class is always added. For example, a KeepStacked text of "MG" adds only
				// the dx and cr rules.
				if (keepstacked.Count > 0)
				{
					if (keepstacked[0].InnerText.ToLower().Contains("mg") == false)
						UnstackOptionsList.Add(new UnstackOption(0x08, 0x60, 0, "mg"));
					if (keepstacked[0].InnerText.ToLower().Contains("dx") == false)
						UnstackOptionsList.Add(new UnstackOption(0x08, 0x60, 0, "dx"));
					if (keepstacked[0].InnerText.ToLower().Contains("cr") == false)
						UnstackOptionsList.Add(new UnstackOption(0x08, 0x60, 0, "cr"));
					UnstackOptionsList.Add(new UnstackOption(0x08, 0x16, 0, "1.2.840.10008.5.1.4.1.1.104.1"));
				}
				foreach (System.Xml.XmlNode node in options)
				{
					XmlAttributeCollection attribs = node.Attributes;
					// A tag element missing any of these attributes throws here, and the
					// constructor's catch ends reading with the rules gathered so far.
					string group = attribs.GetNamedItem("group").Value;
					string element = attribs.GetNamedItem("element").Value;
					string index = attribs.GetNamedItem("index").Value;
					// Attributes go through atoi, so both decimal "8" and hex "0x0008" work (hex
					// digits must be upper case). The value is lower-cased because Keep_Stacked
					// lower-cases the header value before matching.
					UnstackOptionsList.Add(new UnstackOption(Image.atoi(group), Image.atoi(element), Image.atoi(index), node.InnerText.ToLower()));
				}
			}
		}
		/// <summary>
		/// Built once when the class is first used, so edits to options.xml take effect only after
		/// a restart.
		/// </summary>
		private static OptionsList options = new OptionsList();
		#endregion fields

		#region overall methods
		public void AddWidget(PgfWidget pgf)
		{
			// A null widget is ignored.
			if (this == null || pgf == null)
				return;
			Widgets.Add(pgf);
            // Raises the overlay event on the Viewport that owns the current presentation, so
            // listeners see the new widget.
            fire_overlaysChanged_event();
		}
		public void DeleteWidget(PgfWidget pgf)
		{
			Widgets.Remove(pgf);
			Invalidate();
		}
		/// <summary>
		/// Switching focus calls LostFocus on the old widget and GotFocus on the new one, each
		/// followed by a redraw. Passing the focused widget again does nothing, and passing null
		/// only removes focus.
		/// </summary>
		public void FocusWidget(PgfWidget widget)
		{
			if (widget == m_FocusedWidget)
				return;
			if (m_FocusedWidget != null)
			{
				m_FocusedWidget.LostFocus();
				Invalidate();
			}
			m_FocusedWidget = widget;
			if (widget != null)
			{
				widget.GotFocus();
				Invalidate();
			}
		}
		/// <summary>
		/// Disposes each presentation but leaves it in the list; Dispose clears the list
		/// afterwards. Dropping the buffer makes IsLoaded false unless a presentation still reports
		/// a bitmap.
		/// </summary>
		public void ClearMemory()
		{
			foreach (Presentation p in Presentations)
				p.Dispose();
			m_databuffer = null;
		}
		public void Dispose()
		{
			ClearMemory();
			Presentations.Clear();
			MeasureOverlays.Clear();
			BoxOverlays.Clear();
			// The header object is cleared before the reference is dropped.
			if (DO != null)
				DO.Clear();
			DO = null;
		}
		private void PresentationSetValue(int window)
		{
		}
		/// <summary>
		/// Looks up the presentation whose owner is v (by reference) and returns its window or
		/// level. Returns -1 when no presentation matches or v_type is anything other than "window"
		/// or "level".
		/// </summary>
		public int this[object v, string v_type]
		{
			get
			{
				for (int i = 0; i < Presentations.Count; i++)
				{
					Presentation p = (Presentation)Presentations[i];
					if (p.Tag == v)
					{
						switch (v_type)
						{
							case "window":
								return p.m_window;
							case "level":
								return p.m_level;
						}
					}
				}
				return -1;
			}
		}
		#endregion

		#region constructors
		/// <summary>
		/// Every Image starts with one presentation owned by v, so the property accessors work
		/// before any load.
		/// </summary>
		public Image(object v)
		{
			Presentations.Add(new Presentation(v));
		}
        /// <summary>
        /// Constructors for the Image class
        /// </summary>
        /// <param name="filename"></param>
        public Image(object owner, string filename) : this(owner)
        {
            // No pixels are read here; Load reads from m_location later.
            m_location = filename;
            m_databuffer = null;
        }

        /// <summary>
        /// Makes a view of another Image that shares its buffer, header, stats and text overlay
        /// objects by reference. Window, level and orientation go into this Image's own first
        /// presentation through the properties. If img is not an Image, only that empty
        /// presentation exists.
        /// </summary>
        public Image(object owner, object img) : this(owner)
        {
            Image i = img as Image;
            if (i == null)
                return;
            m_type = i.m_type;
            m_width = i.m_width;
            m_height = i.m_height;
            m_databuffer = i.m_databuffer;
            m_location = i.m_location;
            m_level = i.m_level;
            m_window = i.m_window;
            m_ratio = i.m_ratio;
            m_rescale_intercept = i.m_rescale_intercept;
            m_rescale_slope = i.m_rescale_slope;
            interlaced = i.interlaced;
            stats = i.stats;
            DO = i.DO;
            foreach (TextOverlay o in i.TextOverlays)
                TextOverlays.Add(o);
            orientation = i.orientation;
        }
		#endregion

		#region data initialization methods
		private ImgStats stats;
		public bool loaded_compressed;

		/// <summary>
		/// Gives a sibling frame or page the same header object and the flags Load and rendering
		/// depend on, so siblings invert, deinterlace and reload the same way.
		/// </summary>
		private void CopyProperties(Image newimg)
		{
			newimg.DO = DO;
			newimg.m_orig_invert = m_orig_invert;
			newimg.m_invert = m_invert;
			newimg.m_sop_type = this.m_sop_type;
			newimg.interlaced = this.interlaced;
			newimg.loaded_compressed = this.loaded_compressed;
			newimg.m_location = this.m_location;
		}
        /// <summary>
        /// Casts the owner of the current presentation to Viewport, so owners of any other type
        /// throw here.
        /// </summary>
        public void fire_overlaysChanged_event()
        {
            Presentation p = current_presentation;
            if (p != null && p.Tag != null)
                ((Viewport)p.Tag).fire_overlay_event();
        }
		/// <summary>
		/// Asks the owning Viewport of the current presentation to repaint; does nothing when there
		/// is no presentation or owner.
		/// </summary>
		public void Invalidate()
		{
			Presentation p = current_presentation;
			if (p != null && p.Tag != null)
				((Viewport)p.Tag).Invalidate();
		}
		/// <summary>
		/// Returns false on the first rule whose header value, lower-cased, contains the rule
		/// value. For example, modality "MG" becomes "mg", contains "mg", and the object is
		/// unstacked. It returns true when no rule matches or a rule's tag is absent.
		/// </summary>
		private bool Keep_Stacked(DicomObject DO)
		{
			string s = null;
			foreach (OptionsList.UnstackOption o in options.UnstackOptionsList)
			{
				if (DO.GetS(o.group, o.element, o.index, ref s))
				{
					if (s.ToLower().Contains(o.value))
						return false;
				}
			}
			return true;
		}
		public bool IsLoaded()
		{
			// PDF Images count as loaded once the parsed document is held. Others need pixels, or
			// a bitmap in the current presentation, which covers SR pages and JPEG images decoded
			// straight to a bitmap.
			if (m_sop_type == SOPType.SOP_PDF)
				return image_data != null;
			else
				return (m_databuffer != null || (bm != null && Presentations.Count > 0));
		}
		#endregion
		#region Asynchronous Delegates
        /// <summary>
        /// Matches Load's signature so Load can be run through this delegate.
        /// </summary>
        public delegate void AsyncLoad(Viewport v, int index, int total);
		#endregion
        #region load methods
        /// <summary>
        /// Reads all 16 overlay groups into a fresh oi. For each group it reads the frame origin,
        /// the bit data, the description, rows and columns, and the two-valued origin, whose second
        /// value goes to x and first to y. It needs DO to be set. Only the first non-empty plane
        /// found while drawing is enabled is picked for display.
        /// </summary>
        public void loadBitMapOverlays()
        {
            oi = new overlayInfo();
            bool previous_overlay = false;
            int i = -1;
            for (int j = 0x6000; j <= 0x601E; j += 2)
            {
                i++;
                DO.GetS(j, 0x0051, ref oi.image_frame_origin[i]);
                DO.GetB(j, 0x3000, ref oi.m_byte_overlays[i]);
                DO.GetS(j, 0x1500, ref oi.desc[i]);
                DO.GetS(j, 0x0010, ref oi.ovl_rows[i]);
                DO.GetS(j, 0x0011, ref oi.ovl_cols[i]);
                DO.GetS(j, 0x0050, 1, ref oi.ovl_x[i]);
                DO.GetS(j, 0x0050, 0, ref oi.ovl_y[i]);
                if (oi.m_byte_overlays[i] != null && oi.m_byte_overlays[i].Length > 0
                    && m_draw_boverlay && previous_overlay == false)
                {
                    load_overlay_bitmap_menu = true;
                    m_overlay_to_display = i;
                    previous_overlay = true;
                }
            }
        }
		/// <summary>
		/// Loads this object's header and pixels for viewport vp, where index and total are this
		/// Image's position and the list size used in text overlays. It holds the Image lock and
		/// then the presentation list lock. It may return early when already loaded, when the
		/// object is moved to another viewport list, or when a multiframe or unstacked object is
		/// deferred. Frames beyond the first become new Images inserted after this one in vp.imgs.
		/// Any exception turns this Image into a placeholder saying the image could not be
		/// processed.
		/// </summary>
		public unsafe void Load(Viewport vp, int index, int total)
		{
			lock (SyncRoot)
			{
				try
				{
					lock (Presentations.SyncRoot)
					{
						// Default of 1 means a header without this element is treated as planar,
						// not interlaced.
						int planar_configuration = 1;
						int frames_to_load = 1;
						int number_of_frames = 1;
						int MAX_MULTIFRAME_LOAD = 0;
                        // Selects vp's presentation first, because IsLoaded and every per-view
                        // property read the current presentation.
                        SetPresentation(vp);

						if (IsLoaded())
							return;
						string location = null;
						// Re-reads the object when there is no header, or, with no parsed document
						// held, when the header lacks pixel data or frame_index falls outside the
						// loaded frame window [FrameOffset, FrameOffset + MaxFrames). For example,
						// FrameOffset 10 and MaxFrames 5 hold frames 10 to 14, so frame_index 15
						// or 9 forces a re-read.
						if (DO == null || ((DO.GetSize_ge(0x7FE0, 0x10) <= 0
							|| (DO.MaxFrames + DO.FrameOffset > 0 && DO.MaxFrames + DO.FrameOffset <= frame_index)
							|| frame_index < DO.FrameOffset) && image_data == null))
						{
							if (DO != null)
							{
								DO.Clear();
								DO = null;
							}
							DicomObject do2 = null;
							// For encrypted files, a compressed variant is found by replacing the
							// last four characters with ".cmp.enc"; for example "a.enc" becomes
							// "a.cmp.enc". loaded_compressed tells the reader which form it got.
							if (enc_pswd != null)
							{
								string loc = m_location.Trim();
								if (vp.use_compressed)
								{
									if (!loc.EndsWith(".cmp.enc") && File.Exists(loc.Substring(0, loc.Length-4) + ".cmp.enc"))
									{
										loc = loc.Substring(0, loc.Length-4) + ".cmp.enc";
										loaded_compressed = true;
									}
									else if (loc.EndsWith(".cmp.enc") && File.Exists(loc.Substring(0, loc.Length-4)))
										loaded_compressed = true;
									else
										loaded_compressed = false;
								}
								else
									loaded_compressed = false;
								try
								{
                                    // The whole file is decrypted into memory and parsed. If the
                                    // first decryptor throws for any reason, the file is decrypted
                                    // again with the second one. location stays null on this path,
                                    // so the later separate pixel fetch is skipped and the pixels
                                    // come from this read.
                                    do2 = DICOMHelper.ReadDicomObjFromStream(new MemoryStream(new FIPSAESDecryptor(enc_pswd).DecryptFile(loc)), loaded_compressed);
								}
								catch (Exception)
								{
                                    do2 = DICOMHelper.ReadDicomObjFromStream(new MemoryStream(AESDecryptor.DecryptFile(loc, enc_pswd)), loaded_compressed);
								}
							}
							else
							{
								string loc = m_location.Trim();
								// For plain files the compressed variant is the same name with
								// ".cmp" appended. URLs starting with "http" never switch to it.
								if (vp.use_compressed && !loc.StartsWith("http"))
								{
									if (!loc.EndsWith(".cmp") && File.Exists(loc+".cmp"))
									{
										loc += ".cmp";
										loaded_compressed = true;
									}
									else if (loc.EndsWith(".cmp") && File.Exists(loc.Substring(0, loc.Length-4)))
										loaded_compressed = true;
									else
										loaded_compressed = false;
								}
								else
									loaded_compressed = false;
                                // location is set only here, so only plain files and URLs get the
                                // second, full read after the stacking decisions below.
                                do2 = DICOMHelper.ReadDicomHeaderFromURL(loc, loaded_compressed);
								location = loc;
							}
							if (DO == null)
								DO = do2;
							else
								DO.CopyData(do2);
						}

						int rows = 0;
						int columns = 0;
						int bits_allocated = 0;
						int bits_stored = 0;
						int samples_per_pixel = 0;
						int pixel_representation = 0;
						string photo_interpretation = null;
						string rwindow = null;
						string rlevel = null;
						string r_intercept = null;
						string r_slope = null;

						/* get header parameters for image type */
						DO.GetI(0x0028, 0x0010, ref rows);
						DO.GetI(0x0028, 0x0011, ref columns);
						DO.GetI(0x0028, 0x0101, ref bits_stored);
						DO.GetI(0x0028, 0x0100, ref bits_allocated);
						DO.GetI(0x0028, 0x0002, ref samples_per_pixel);
						DO.GetS(0x0028, 0x0004, ref photo_interpretation);
						DO.GetI(0x0028, 0x0103, ref pixel_representation);
						DO.GetI(0x0028, 0x0006, ref planar_configuration);
						DO.GetS(0x0028, 0x1050, ref rlevel);
						DO.GetS(0x0028, 0x1051, ref rwindow);
						DO.GetS(0x0028, 0x1052, ref r_intercept);
						DO.GetS(0x0028, 0x1053, ref r_slope);
						// With no top-level window center (1050) or width (1051), the values are
						// taken from the Frame VOI item inside the shared functional groups
						// sequence, as multiframe enhanced objects carry them.
						if (rwindow.Length == 0 && rlevel.Length == 0)
						{
                            TagValue tvfg = DO.GetVR(0x5200, 0x9229);
							if (tvfg != null)
							{
								Tag tfg = tvfg.GetValue();
								if (tfg.Value is DicomObject)
								{
									DicomObject wldo;
                                    TagValue tvw = ((GroupList)tfg.Value).GetVR(0x0028, 0x9132);
									if (tvw != null)
									{
										Tag wlt = tvw.GetValue();
										if (wlt.Value is DicomObject)
										{
											wldo = (DicomObject)wlt.Value;
											wldo.GetS(0x0028, 0x1050, ref rlevel);
											wldo.GetS(0x0028, 0x1051, ref rwindow);
										}
									}
								}
							}
						}
						
						float aspect_ratio = 1.0f;
						string num = null;
						string denom = null;
						// The pixel aspect ratio is the first value over the second. For example
						// "1\2" gives 0.5; a zero denominator keeps 1.0.
						if (DO.GetS(0x0028, 0x0034, 0, ref num) && DO.GetS(0x0028, 0x0034, 1, ref denom))
						{
							if (atoi(denom) != 0)
							{
								aspect_ratio = (1.0f*atoi(num))/atoi(denom);
							}
						}
						string ts = null;
						// The transfer syntax UID from the file meta header picks the decoding
						// path below.
						DO.GetFileMetaInformation().GetS(0x0002, 0x0010, ref ts);
						string sop_class_uid = null;
						DO.GetS(0x0008, 0x0016, ref sop_class_uid);
	
						string nframes = "";
						if (DO.GetS(0x0028, 0x0008, ref nframes))
						{
							// A NumberOfFrames below 1 counts as 1.
							frames_to_load = atoi(nframes);
							if (frames_to_load < 1)
								frames_to_load = 1;
							number_of_frames = frames_to_load;
						}

                        // Defers the object instead of expanding it inline. This happens when it
                        // is not the first entry of a multi-image viewport, the viewport already
                        // expanded a multiframe object or this one has several frames, and this is
                        // frame 0 and not yet parsed. The header and pixels are released and the
                        // Image is removed from imgs. It goes to delayed_loading_images unless its
                        // SOP class marks it as GSPS or raw storage.
                        if ((vp.mf_found || frames_to_load > 1) && frame_index == 0 && multiframe_already_parsed == false && index > 0 && vp.imgs.Count > 1)
						{
							// The SOP class is classified here so that GSPS and raw-storage
							// objects are not queued for delayed loading.
							if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
								m_sop_type = SOPType.SOP_GSPS;
							else if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.66"))
								m_sop_type = SOPType.SOP_STORAGE;
							else if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.9."))
								m_sop_type = SOPType.SOP_WAVEFORM;
							DO.Clear();
							DO = null;
							ClearMemory();
                            vp.imgs.Remove(this);
                            if (m_sop_type != SOPType.SOP_STORAGE &&
                                m_sop_type != SOPType.SOP_GSPS)
                                vp.delayed_loading_images.Add(this);
							return;
						}
						
                        // Applies the same deferral to objects an unstack rule matches. When such
                        // an object is the first entry, it stays, and total becomes 1 so its
                        // overlays count it alone.
                        if (Keep_Stacked(DO) == false && vp.imgs.Count > 1 && frame_index == 0)
						{
							if (index > 0)
							{
								if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
									m_sop_type = SOPType.SOP_GSPS;
								else if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.66"))
									m_sop_type = SOPType.SOP_STORAGE;
								else if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.9."))
									m_sop_type = SOPType.SOP_WAVEFORM;
								DO.Clear();
								DO = null;
								ClearMemory();
								vp.imgs.Remove(this);
								if (m_sop_type != SOPType.SOP_STORAGE &&
                                m_sop_type != SOPType.SOP_GSPS)
                                    vp.delayed_loading_images.Add(this);
								return;
							}
							else
								total = 1;
						}

						if (location != null)	//Has file to load
						{
                            // Caps how many frames are fetched at once. With no memory budget,
                            // more than two frames are capped at 2. Otherwise the cap is the
                            // budget over twice the frame size, limited to the frames remaining.
                            // For example, 512x512 with 1 sample at 16 bits and a 104857600-byte
                            // budget gives 104857600 / 1048576 = 100 frames.
                            if (vp.MAX_VIEWPORT_MEMORY == 0 && frames_to_load > 2)
                                MAX_MULTIFRAME_LOAD = 2;
                            else if (rows * columns > 0 && number_of_frames > 1)
                            {
                                MAX_MULTIFRAME_LOAD = (int)Math.Min(number_of_frames - frame_index,
                                    vp.MAX_VIEWPORT_MEMORY / (2 * rows * columns * samples_per_pixel * ((bits_allocated > 8) ? 2 : 1)));
                            }
                            // For cine playback past frame 0 the cap is recomputed from the budget
                            // alone and clipped so it does not run past the last frame.
                            if (frames_to_load > 1 && frame_index > 0 && vp.cine)
                            {
                                MAX_MULTIFRAME_LOAD = (int)vp.MAX_VIEWPORT_MEMORY / (2 * rows * columns * samples_per_pixel * ((bits_allocated > 8) ? 2 : 1));
                                if (frame_index + MAX_MULTIFRAME_LOAD > frames_to_load)
                                    MAX_MULTIFRAME_LOAD = frames_to_load - frame_index;
                            }
                            // True when the SkipPrivateGroups option is "YES" or the options file
                            // is missing; its negation goes to the reader.
                            bool keep_streaming = GetClientOptions();
							vp.VerifyAvailableMemory(this);

                            DO.CopyData(DICOMHelper.ReadDicomObjFromURL(location, MAX_MULTIFRAME_LOAD, frame_index, loaded_compressed, false, !keep_streaming));
                            // After a partial fetch that continues a multiframe, only the fetched
                            // chunk is walked by the frame loops below.
                            if (MAX_MULTIFRAME_LOAD > 0 && frame_index > 0)
                                frames_to_load = MAX_MULTIFRAME_LOAD;
                        }
                        int additional_images = 0;
						// A multiframe object turns into a list of frame Images. index restarts at
						// 0 and total becomes the frame count. The number of other images already
						// in the viewport is remembered the first time, and the compressed branch
						// uses it to cap insertions.
						if (frames_to_load > 1)			//Convert multiframe into list of images
						{
							index = 0;
							total = number_of_frames;
                            if (vp.mf_found == false)
								additional_images = vp.imgs.Count-1;
							vp.mf_found = true;
						}
						
						int j = 0;
						byte[] pixels = null;
						// Picks which pixel data items hold frame data, with j as the item offset
						// for later frames. A single item is used as is. One extra item means item
						// 1 holds the first frame. More extra items are joined: for example, 5
						// items for 1 frame joins items 1 to 4 into one buffer and sets j to 4
						// minus FrameOffset. Item 0 is never used as frame data in the multi-item
						// cases.
						int num_frames = DO.GetSize_ge(0x7FE0, 0x10);
						if (num_frames == 1)
						{
							DO.GetB(0x7FE0, 0x10, 0, ref pixels);
						}
						else if (num_frames > frames_to_load)
						{
							if (num_frames - frames_to_load == 1)
							{
								j = 1;
								DO.GetB(0x7FE0, 0x10, 1, ref pixels);
							}
							else
							{
								ArrayList al1 = new ArrayList();
								byte[] temp = null;
								for (int i = 1; i <= num_frames-frames_to_load; i++)
								{
									DO.GetB(0x7FE0, 0x10, i, ref temp);
									al1.AddRange(temp);
								}
								j = num_frames - frames_to_load - DO.FrameOffset;
								pixels = (byte[])al1.ToArray(typeof(byte));
								al1.Clear();
								al1 = null;
							}
						}
						else
						{
							j = 1;
							DO.GetB(0x7FE0, 0x10, 1, ref pixels);
						}
						// For a later frame, or an object already parsed, the sibling Images exist
						// already, so only this Image's own frame is decoded.
						int starting_j = frame_index;
                        if (starting_j > 0 || multiframe_already_parsed)
						{
                            if (frames_to_load == number_of_frames)
								frames_to_load = 1;
						}

						loadBitMapOverlays();
						m_boverlay = oi.m_byte_overlays[m_overlay_to_display];
						if (m_boverlay != null && m_boverlay.Length > 0
							&& m_draw_boverlay)
						{
							int origin = atoi(oi.image_frame_origin[m_overlay_to_display]);
							// The overlay origin is 1-based. 0 means it applies to every frame;
							// otherwise it must equal this frame number.
							if (origin == 0 || (origin > 0 && origin == frame_index+1))
							{
								load_overlay_bitmap_menu = true;
							}
						}
						// MONOCHROME1 images flip invert when the presentation LUT shape
						// (2050,0020) is empty or starts with "inverse". m_invert is toggled, not
						// set, so the result depends on the view's current value.
						if (photo_interpretation.ToUpper().StartsWith("MONOCHROME1") == true)
						{
							string invert = null;
							DO.GetS(0x2050, 0x0020, ref invert);
							if (invert == "" || (invert.Length > 0 && invert.ToLower().StartsWith("inverse") == true))
							{
								m_orig_invert = true;
								m_invert = !m_invert;
							}
						}

						PixelType type1 = GetType(samples_per_pixel, bits_allocated, photo_interpretation, pixel_representation);
						byte[] red = null;
						byte[] green = null;
						byte[] blue = null;

						// The palette LUT data are read first as raw bytes. If that throws, each
						// entry is read as an integer and truncated to one byte.
						try //These might not be there for some images! (monochrome)
						{
							DO.GetB(0x0028, 0x1201, ref red);
							DO.GetB(0x0028, 0x1202, ref green);
							DO.GetB(0x0028, 0x1203, ref blue);
						}
						catch //however, they might be data elements instead of OW
						{
							//so get the IS and deal with it that way
							int size = DO.GetSize_ge(0x0028, 0x1201);
							if (size > 0)
							{
								red = new byte[size];
								for (int cc = 0; cc < size; cc++)
								{
									int val = 0;
									DO.GetI(0x0028, 0x1201, cc, ref val);
									red[cc] = (byte)val;
								}
							}
							size = DO.GetSize_ge(0x0028, 0x1202);
							if (size > 0)
							{
								green = new byte[size];
								for (int cc = 0; cc < size; cc++)
								{
									int val = 0;
									DO.GetI(0x0028, 0x1202, cc, ref val);
									green[cc] = (byte)val;
								}
							}
							size = DO.GetSize_ge(0x0028, 0x1203);
							if (size > 0)
							{
								blue = new byte[size];
								for (int cc = 0; cc < size; cc++)
								{
									int val = 0;
									DO.GetI(0x0028, 0x1203, cc, ref val);
									blue[cc] = (byte)val;
								}
							}
						}
						
						// PDF objects: the encapsulated document (0042,0011) is parsed once and
						// its page count becomes the frame count. Each page gets its own Image
						// sharing the document, inserted after this one. On a later frame or after
						// parsing, only this Image is set up.
						if (sop_class_uid == "1.2.840.10008.5.1.4.1.1.104.1")
						{
							m_sop_type = SOPType.SOP_PDF;
							pixels = null;
							TallComponents.PDF.Document pdf_document = null;
							if (image_data == null)
							{
								DO.GetB(0x0042, 0x0011, ref pixels);
								pdf_document = new TallComponents.PDF.Document(new System.IO.BinaryReader(new System.IO.MemoryStream(pixels)));            
								frames_to_load = pdf_document.Pages.Count;
							}
							else
							{
								pdf_document = (TallComponents.PDF.Document)image_data;
							}

							index = 0;
							if (starting_j > 0 || multiframe_already_parsed)
							{
								frames_to_load = 1;
							}
							if (frames_to_load > 1)
							{
								index = 0;
								total = frames_to_load;
							}
							for (int i = starting_j; i < starting_j + frames_to_load; i++)
							{
								Image ii;
								if (i == starting_j)
								{
									ii = this;
								}
								else
								{
									ii = new Image(vp);
									ii.frame_index = i;
									CopyProperties(ii);
								}
								ii.SetImageParams(null, type1, columns, rows, 
                                    aspect_ratio,
                                    rwindow, rlevel, r_intercept, r_slope,
									index+i, total, m_ratio, vp.OverlayLevel);
								ii.image_data = pdf_document;
								if (i > starting_j)
									vp.imgs.Insert(vp.imgs.IndexOf(this) + i, ii);
							}
						}
						else if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.88.")) // SR
						{
							try
							{
								XmlDocument doc = new XmlDocument();
								doc.XmlResolver = null;
								doc.Load(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml");
								SRBitmapCreator.SRtoBMP.ReplaceText = doc.DocumentElement.SelectSingleNode("SRDISPLAY");
							}
							catch {}
							m_sop_type = SOPType.SOP_SR;
							pixels = null;
							ArrayList images = SRBitmapCreator.SRtoBMP.TextToBitmap(DO, vp.dpi);
							frames_to_load = images.Count;
							if (frames_to_load > 1)
							{
								index = 0;
								total = frames_to_load;
							}
							for (int i = 0; i < images.Count; i++)
							{
								Image ii;
								if (i == 0)
								{
									ii = this;
								}
								else
								{
									ii = new Image(vp);
									ii.frame_index = i;
									CopyProperties(ii);										
									vp.imgs.Insert(vp.imgs.IndexOf(this) + i, ii);
								}
								ii.bm = (Bitmap)images[i];
								ii.SetImageParams(null, type1, columns, rows, aspect_ratio,
                                    rwindow, rlevel, r_intercept, r_slope,
									index+i, total, m_ratio, vp.OverlayLevel);
							}
						}
						else
						{
							// GSPS, raw storage and waveform objects are not displayed as images.
							// They are moved to the viewport's matching list (raw storage to none)
							// and removed from imgs before any image parameters are set.
							if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.11.")) //GSPS
							{
								m_sop_type = SOPType.SOP_GSPS;
								vp.gsps.Add(this);
								vp.imgs.Remove(this);
								return;
							}
							if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.66")) // Raw data
							{
								m_sop_type = SOPType.SOP_STORAGE;
								vp.imgs.Remove(this);
								return;
							}
							if (sop_class_uid.StartsWith("1.2.840.10008.5.1.4.1.1.9.")) // Waveform
							{
								m_sop_type = SOPType.SOP_WAVEFORM;
								vp.waveforms_unassigned.Add(this);
								vp.imgs.Remove(this);
								return;
							}
							// These three transfer syntaxes are read as native, uncompressed pixel
							// data; every other syntax goes to the decompression branch.
							if (ts == "1.2.840.10008.1.2" || ts == "1.2.840.10008.1.2.1" || ts == "1.2.840.10008.1.2.2")
							{
								// Palette color: each descriptor gives the entry count, the first
								// mapped pixel value and the bits per entry. A count of 0 is
								// replaced by the entry count implied by the LUT byte length.
								// red_max is one past the last mapped value.
								if (photo_interpretation.ToUpper().StartsWith("PALETTE") == true)
								{
									int red_count = 0;
									int red_offset = 0;
									int red_size = 0;
									int red_max = 0;
									int green_count = 0;
									int green_offset = 0;
									int green_size = 0;
									int blue_count = 0;
									int blue_offset = 0;
									int blue_size = 0;
									DO.GetI(0x0028, 0x1101, 0, ref red_count);
									DO.GetI(0x0028, 0x1101, 1, ref red_offset);
									DO.GetI(0x0028, 0x1101, 2, ref red_size);
									DO.GetI(0x0028, 0x1102, 0, ref green_count);
									DO.GetI(0x0028, 0x1102, 1, ref green_offset);
									DO.GetI(0x0028, 0x1102, 2, ref green_size);
									DO.GetI(0x0028, 0x1103, 0, ref blue_count);
									DO.GetI(0x0028, 0x1103, 1, ref blue_offset);
									DO.GetI(0x0028, 0x1103, 2, ref blue_size);
						
									if (red_count == 0)
										red_count = red.Length/(red_size==16?2:1);
									red_max = red_offset + red_count;

									// Bytes of index data per frame; dim below is the
									// 3-byte-per-pixel RGB output, always interlaced.
									int length = ((bits_allocated > 8) ? 2 : 1)*rows*columns*samples_per_pixel;
									for (int j1 = starting_j; j1 < starting_j + frames_to_load; j1++)
									{
										int dim = rows*columns*3;
										interlaced = true;
										Image ii;
										if (j1 == starting_j)
										{
											ii = this;
										}
										else
										{
											ii = new Image(vp);
											ii.frame_index = j1;
											CopyProperties(ii);
										}
										byte[] raw_rgb = null;
										if (frames_to_load == 1 && j1 == 0)
										{
											raw_rgb = pixels;
										}
										// A frame is expanded only when its start lies inside the
										// pixel buffer and the viewport reports room for it; the
										// start is (frame - FrameOffset) times the frame length.
										if ((j1-DO.FrameOffset)*length < pixels.Length && vp.VerifyAvailableMemory(ii))
										{
											raw_rgb = new byte[dim];
											fixed (byte* ppixels = pixels, praw_rgb = raw_rgb, pRed = red, pGreen = green, pBlue = blue)
											{
												byte* pp = ppixels + (j1 - DO.FrameOffset)*length;
												byte* prgb = praw_rgb;
												int index1 = 0;
												// Each index is looked up with clamping, reading
												// 16-bit indices low byte first. Below the first
												// mapped value it takes entry 0; at or past red_max
												// it takes the last entry. For example, with offset
												// 100 and count 256, index 150 maps to entry 50 and
												// index 400 to entry 255.
												for (int i = 0; i < length; i += (bits_allocated > 8) ? 2 : 1)
												{
													int ind = pp[i];
													if (bits_allocated > 8)
														ind = (pp[i+1] << 8) | pp[i];
													if (ind < red_offset)
														index1 = 0;
													else if (ind >= red_max)
														index1 = red_count-1;
													else
														index1 = ind-red_offset;
													// 16-bit entries keep their high byte. 8-bit entries
													// are scaled by the LUT byte length over the count.
													// With 256 entries in 512 bytes, entry 10 reads byte
													// 20.
													if (red_size == 16)
													{
														*prgb++ = (byte)(((ushort*)pRed)[index1] >> 8);
														*prgb++ = (byte)(((ushort*)pGreen)[index1] >> 8);
														*prgb++ = (byte)(((ushort*)pBlue)[index1] >> 8);
													}
													else
													{
														*prgb++ = red[index1*red.Length/red_count];
														*prgb++ = green[index1*red.Length/red_count];
														*prgb++ = blue[index1*red.Length/red_count];
													}
												}
											}
										}
										else
										{
											// When memory runs short, a single-frame object stops
											// further loading in the viewport.
											GC.Collect();
											if(frames_to_load == 1)
												vp.NoMoreLoading();
										}
	
										ii.SetImageParams(raw_rgb, type1, columns, rows, aspect_ratio, 
                                            rwindow, rlevel, r_intercept, r_slope,
											index+j1, total, m_ratio, vp.OverlayLevel);
										// When continuing a multiframe object whose list slot j1
										// is already filled, the existing Image gets the decoded
										// buffer if it shows the same frame and has none.
										// Otherwise each new sibling is registered for memory
										// accounting and inserted after this Image.
										if (vp.imgs.Count > j1 && vp.imgs[j1] != null && frame_index > 0)
										{
											Image ci = (Image)vp.imgs[j1];
											if (ci.frame_index == ii.frame_index && ci.m_databuffer == null)
											{
												ci.m_databuffer = ii.m_databuffer;
											}
										}
										else if (j1 > starting_j)
										{
											vp.AddImageMemory(ii);
											vp.imgs.Insert(vp.imgs.IndexOf(this) + j1, ii);
										}
									}
									vp.AddImageMemory(this);
								}
								else if (photo_interpretation.ToUpper() == "YBR_FULL_422")
								{
									// YBR_FULL_422: each 4 input bytes (Y0, Y1, Cb, Cr) become two
									// full pixels (Y0, Cb, Cr, Y1, Cb, Cr). For example
									// [10,20,128,130] becomes [10,128,130,20,128,130]. The buffer
									// stays YCbCr and is converted to RGB only when drawn.
									for (int j1 = starting_j; j1 < starting_j + frames_to_load; j1++)
									{
										int length = rows*columns*2;
										int dim = rows*columns*3;
										interlaced = true;
										Image ii;
										if (j1 == starting_j)
										{
											ii = this;
										}
										else
										{
											ii = new Image(vp);
											ii.frame_index = j1;
											CopyProperties(ii);
										}
										byte[] raw_rgb = null;
										if ((j1-DO.FrameOffset)*length < pixels.Length && vp.VerifyAvailableMemory(ii))
										{
											raw_rgb = new byte[dim];
											fixed (byte* ppixels = pixels, praw_rgb = raw_rgb)
											{
												byte* pp = ppixels + (j1-DO.FrameOffset) * length;
												byte* prgb = praw_rgb;
												for (int i = 0; i < length; i += 4)
												{
													*prgb++ = *pp;
													*prgb++ = pp[2];
													*prgb++ = pp[3];
													*prgb++ = pp[1];
													*prgb++ = pp[2];
													*prgb++ = pp[3];
													pp += 4;
												}
											}
										}
										else
										{
											if(frames_to_load == 1)
                                            {
                                                // A single frame that cannot be held has its pixel
                                                // data element removed from the shared header,
                                                // memory is collected, and the viewport stops
                                                // loading.
                                                ii.DO.Remove(0x7FE0, 0x0010);
												GC.Collect();
												vp.NoMoreLoading();
											}
										}
	
										ii.SetImageParams(raw_rgb, type1, columns, rows,
                                        aspect_ratio,
                                        rwindow, rlevel, r_intercept, r_slope,
											index+j1, total, m_ratio, vp.OverlayLevel);
	
										if (vp.imgs.Count > j1 && vp.imgs[j1] != null && frame_index > 0)
										{
											Image ci = (Image)vp.imgs[j1];
											if (ci.frame_index == ii.frame_index && ci.m_databuffer == null)
											{
												ci.m_databuffer = ii.m_databuffer;
											}
										}
										else if (j1 > starting_j)
										{
											vp.AddImageMemory(ii);
											vp.imgs.Insert(vp.imgs.IndexOf(this) + j1, ii);
										}
									}
									vp.AddImageMemory(this);
								}
								else // uncompressed and not palette
								{
									// Planar configuration 0 with several samples means samples
									// are stored pixel by pixel.
									if (samples_per_pixel > 1 && planar_configuration == 0)
										interlaced = true;
									for (int j1 = starting_j; j1 < starting_j + frames_to_load; j1++)
									{
										Image ii;
										if (j1 == starting_j)
										{
											ii = this;
										}
										else
										{
											ii = new Image(vp);
											ii.frame_index = j1;
											CopyProperties(ii);
										}
										byte[] raw_rgb = null;
										// A frame is copied only when memory allows and it lies in
										// the loaded window: MaxFrames 0 means every frame is
										// present, otherwise FrameOffset <= j1 < FrameOffset +
										// MaxFrames. For example, a 512x512 16-bit gray frame is
										// 524288 bytes, so frame 3 with offset 0 starts at byte
										// 1572864.
										if (vp.VerifyAvailableMemory(ii) &&
											(DO.MaxFrames == 0 || (j1 < DO.MaxFrames + DO.FrameOffset) && j1 >= DO.FrameOffset))
										{
											int count = rows*columns*samples_per_pixel*((bits_allocated > 8) ? 2 : 1);
											// A single-frame object uses the fetched buffer
											// directly instead of copying it.
											if (frames_to_load == 1 && j1 == 0)
											{
												raw_rgb = pixels;
											}
											else
											{
												raw_rgb = new byte[count];
												Array.Copy(pixels, count*(j1-DO.FrameOffset), raw_rgb, 0, count);
											}
										}
										else
										{
											if(frames_to_load == 1)
                                            {
                                                ii.DO.Remove(0x7FE0, 0x0010);
												GC.Collect();
												vp.NoMoreLoading();
											}
										}
										// When continuing, an existing entry in slot j1 is updated
										// in place and given the buffer if it shows the same frame
										// and has none.
										if (vp.imgs.Count > j1 && vp.imgs[j1] != null && frame_index > 0)
										{
											Image ci = (Image)vp.imgs[j1];
											ci.SetImageParams(raw_rgb, type1, columns, rows, aspect_ratio,
                                                rwindow, rlevel, r_intercept, r_slope,
												index+j1, total, m_ratio, vp.OverlayLevel);
											if (ci.frame_index == ii.frame_index && ci.m_databuffer == null)
											{
												ci.m_databuffer = ii.m_databuffer;
											}
										}
										else if (j1 > starting_j)
										{
											// A new sibling is set up and inserted only when its
											// slot is at or past the end of the list; otherwise it
											// is dropped.
											int insert_at = vp.imgs.IndexOf(this) + j1;
											if (insert_at >= vp.imgs.Count)
											{
												ii.SetImageParams(raw_rgb, type1, columns, rows, aspect_ratio,
                                                    rwindow, rlevel, r_intercept, r_slope,
													index+j1, total, m_ratio, vp.OverlayLevel);
												vp.AddImageMemory(ii);
												vp.imgs.Insert(insert_at, ii);
											}
										}
										else
										{
											ii.SetImageParams(raw_rgb, type1, columns, rows, aspect_ratio,
                                                rwindow, rlevel, r_intercept, r_slope,
												index+j1, total, m_ratio, vp.OverlayLevel);
										}
									}
									vp.AddImageMemory(this);
								}
							}
							else //TS == RLE/JPEG
							{
								byte[] raw_rgb = null;
								for (int j1 = starting_j; j1 < starting_j + frames_to_load; j1++)
								{
									Image ii;
									if (j1 == starting_j)
									{
										ii = this;
									}
									else
									{
										ii = new Image(vp);
										ii.frame_index = j1;
										CopyProperties(ii);
									}
									bool frame_loaded = false;
									if (vp.VerifyAvailableMemory(ii) &&
										(DO.MaxFrames == 0 || (j1 < DO.MaxFrames + DO.FrameOffset) && j1 >= DO.FrameOffset))
									{
										frame_loaded = true;
										// Frames after the first fetch their own item, shifted by
										// j. For example, with j = 1, frame 2 reads item 3. Frame
										// 0 uses the buffer assembled above.
										if (j1 > 0)
										{
											pixels = null;
											DO.GetB(0x7FE0, 0x10, j1 + j, ref pixels);
										}
										if (pixels.Length > 0) //No image data otherwise
										{
											// JPEG 2000: a first decode with no output buffer
											// reports the codestream's size and component count.
											// These override the header rows and columns. A
											// changed component count also updates the sample
											// count and the pixel type, with 3 components set to a
											// label that GetType maps to an RGB type. The second
											// decode fills the buffer. For example, 524288 output
											// bytes from 65536 input bytes gives m_ratio 8.
											if (ts == "1.2.840.10008.1.2.4.91" || ts == "1.2.840.10008.1.2.4.90")
											{
												int size = pixels.Length;
												int width = 0, height = 0, ncomp = 0, prec = 0, format = 0;
												fixed (byte* ppixels = pixels)
												{
													Jpeg2000Lib.Jpeg2000Lib.Decompress(ppixels, size, null, 0, &width, &height, &ncomp, &prec, &format);
													rows = height;
													columns = width;
													if (samples_per_pixel != ncomp)
													{
														samples_per_pixel = ncomp;
														if (samples_per_pixel == 3)
														{
															photo_interpretation = "YBR_ICT ";
														}
														type1 = GetType(samples_per_pixel, bits_allocated, photo_interpretation, pixel_representation);
													}
												}
												int length = rows * columns * samples_per_pixel * ((bits_allocated > 8) ? 2 : 1);
												raw_rgb = new byte[length]; 
												fixed (byte* ppixels = pixels, pRGB = raw_rgb)
												{
													Jpeg2000Lib.Jpeg2000Lib.Decompress(ppixels, size, pRGB, length, &width, &height, &ncomp, &prec, &format);
												}
												m_ratio = raw_rgb.Length/pixels.Length;
											}
											else if (ts == "1.2.840.10008.1.2.4.50" && 
											    (photo_interpretation.ToLower().StartsWith("rgb") || photo_interpretation.ToUpper() == "YBR_FULL_422") == false)
											{
												using (MemoryStream m = new MemoryStream(pixels))
												{
													ii.bm = new Bitmap(m);
													m_type = type1;
													m_ratio = rows*columns*spp*bpp/pixels.Length;
													raw_rgb = null;
													pixels = null;
												}
											}
											else if (ts == "1.2.840.10008.1.2.4.57" || ts == "1.2.840.10008.1.2.4.70" || ts == "1.2.840.10008.1.2.4.51" || ts == "1.2.840.10008.1.2.4.50")
											{
												int length = rows*columns*samples_per_pixel*((bits_allocated > 8) ? 2 : 1);
												raw_rgb = new byte[length];
												int size = pixels.Length;
												int width = 0, height = 0, ncomp = 0, prec = 0, format = 0;
												int isRGB = (photo_interpretation.ToLower().StartsWith("rgb")) ? 1 : 0;
												if (photo_interpretation.ToUpper() == "YBR_FULL_422")
													isRGB = 1;
												fixed (byte* ppixels = pixels, pRGB = raw_rgb)
												{
													// Skip any bytes before the first 0xFF marker.
													int i = 0;
													// Bytes before the first 0xFF marker byte are
													// skipped so the decoder starts at a JPEG marker.
													while (ppixels[i] != 0xFF)
														i++;
													JpegLib.JpegLib.Decompress(ppixels+i, size-i, pRGB, length, isRGB, &width, &height, &ncomp, &prec, &format);
													ii.interlaced = true;
												}
												// The compression ratio is recorded only for the two
												// baseline/extended syntaxes.
												if (ts == "1.2.840.10008.1.2.4.51" || ts == "1.2.840.10008.1.2.4.50")
													m_ratio = raw_rgb.Length/pixels.Length;
												else if (ts == "1.2.840.10008.1.2.4.70")
												{
													// For syntax .70, a YBR_FULL image whose type is
													// YCbCr is relabelled RGB byte, so no YCbCr
													// conversion is done at draw time. YBR_FULL_422
													// output is expanded with the same 4-to-6 byte
													// repacking as the native path.
													if (photo_interpretation.ToUpper() == "YBR_FULL")
													{
														if (type1 == PixelType.PT_YCbCr_BYTE)
															type1 = PixelType.PT_RGB_BYTE;
													}
													else if (photo_interpretation.ToUpper() == "YBR_FULL_422")
													{
														interlaced = true;
														byte[] rgb = new byte[rows*columns*3];
														size = rows*columns*2;
														fixed (byte* ppixels = raw_rgb, prgb = rgb)
														{
															byte* pp = ppixels;
															byte* pr = prgb;
															for (int xx = 0; xx < size; xx += 4)
															{
																*pr++ = *pp;
																*pr++ = pp[2];
																*pr++ = pp[3];
																*pr++ = pp[1];
																*pr++ = pp[2];
																*pr++ = pp[3];
																pp += 4;
															}
														}
														raw_rgb = rgb;
													}
												}
											}
											else if (ts == "1.2.840.10008.1.2.5")
											{
												int unit = (bits_allocated > 8) ? 2 : 1;
												int length = rows*columns*samples_per_pixel*unit;
												raw_rgb = new byte[length];
												fixed (byte* ppixels = pixels, prgb = raw_rgb)
												{
													int offset = 0;
													for (int cc = 0; cc < samples_per_pixel; cc++)
													{
														for (int dd = 0; dd < unit; dd++)
														{
															// Segment n's start offset is the little-endian int
															// at byte 4 + 4n of the RLE header.
															int i = read_int_le(ppixels+4+offset*4);
															int enclen = rows * columns * unit;
															byte* prle = ppixels+i;
															// For 16-bit data the first segment of a sample
															// fills the high byte (offset 1 in little-endian
															// order) and the second the low byte (offset 0).
															byte* pdec = prgb + unit*cc*rows*columns + (unit-1 - dd);
															byte* pend = pdec + enclen; /* the end of this segment's plane */
		
															// PackBits decoding, bounded by the end of the input
															// and the end of the plane. A byte n from 0 to 127
															// copies the next n+1 bytes. n from -127 to -1
															// repeats the next byte 1-n times. For example
															// [2,a,b,c,-3,d] gives a b c d d d d.
															for (int cmdcount = 0; cmdcount < enclen && (pdec < pend) && (prle < (ppixels+pixels.Length)); cmdcount++)
															{
																sbyte val = (sbyte)(*prle++);
																if (val >= 0)
																{
																	/* copy next val+1 bytes literal */
																	for (int qq = 0; qq < val+1; qq++)
																	{
																		if (prle < (ppixels+pixels.Length) && pdec < pend)
																			*pdec = *prle++;
																		if (pdec < pend)
																			pdec += unit;
																	}
																}
																else if (val > -128)
																{
																	/* copy next byte -val+1 times */
																	byte b3 = 0;
																	if (prle < (ppixels+pixels.Length))
																		b3 = *prle++;
																	for (int qq = 0; qq < -val+1; qq++)
																	{
																		if (pdec < pend)
																		{
																			*pdec = b3;
																			pdec += unit;
																		}
																	}
																}
																/* val == -128 is a nop */
															}
															offset++;
														}
													}
												}
											}
											// Palette color after decompression. When count *
											// (bits/8) * 2 equals the LUT byte length, entries are
											// taken as 16 bits and their low byte is kept.
											// Otherwise 16-bit entries keep their high byte. For
											// example, 256 entries declared as 8 bits in a
											// 512-byte LUT are read as 16-bit entries.
											if (photo_interpretation.ToUpper().StartsWith("PALETTE") && raw_rgb != null)
											{
												int count = 0;
												int offset = 0;
												int size = 0;
												DO.GetI(0x0028, 0x1101, 0, ref count);
												DO.GetI(0x0028, 0x1101, 1, ref offset);
												DO.GetI(0x0028, 0x1101, 2, ref size);
												bool is16 = false;

												if (count*(size/8)*2 == red.Length)
												{
													size *= 2;
													is16 = true;
												}

												if (count == 0)
													count = red.Length/(size==16?2:1);
												int max_col = offset + count;
												int length = raw_rgb.Length;
												byte[] rgb = new byte[rows*columns*3];
												fixed (byte* ppixels = raw_rgb, prgb = rgb, pred = red, pgreen = green, pblue = blue)
												{
													byte* pp = ppixels;
													byte* pr = prgb;
													int lut_index = 0;
													for (int cc = 0; cc < length; cc += (bits_allocated <= 8) ? 1:2)
													{
														// Indices are bytes for 8-bit data and whole 16-bit
														// words for wider data, read from the decoded
														// buffer.
														int ind = (bits_allocated <= 8) ? pp[cc] : ((ushort*)ppixels)[cc/2];
														if (ind < offset)
															lut_index = 0;
														else if (ind >= max_col)
															lut_index = count-1;
														else
															lut_index = ind-offset;
														if (size == 16)
														{
															int shift = is16 ? 0 : 8;
															*pr++ = (byte)(((ushort*)pred)[lut_index] >> shift);
															*pr++ = (byte)(((ushort*)pgreen)[lut_index] >> shift);
															*pr++ = (byte)(((ushort*)pblue)[lut_index] >> shift);
														}
														else
														{
															*pr++ = red[lut_index];
															*pr++ = green[lut_index];
															*pr++ = blue[lut_index];
														}
													}
												}
												raw_rgb = rgb;
												ii.interlaced = true;
											}
										}
									}
									// A frame skipped for memory or range gets no buffer; a
									// single-frame object also stops further loading.
									if (!frame_loaded)
									{
										if (frames_to_load == 1)
											vp.NoMoreLoading();
										raw_rgb = null;
									}
									ii.SetImageParams(raw_rgb, type1, columns, rows, aspect_ratio,
                                        rwindow, rlevel, r_intercept, r_slope,
										index+j1, total, m_ratio, vp.OverlayLevel);
									// If the slot j1 is already filled with a loaded Image for the
									// same frame and it lacks a buffer, the buffer is shared with
									// it. Otherwise a new sibling is registered when its frame is
									// in the loaded window. It is inserted only while the list is
									// shorter than the frame count plus the images that preceded
									// the multiframe, which keeps repeated loads from adding
									// duplicates.
									if (vp.imgs.Count > j1 && vp.imgs[j1] != null && ((Image)vp.imgs[j1]).IsLoaded())
									{
										Image ci = (Image)vp.imgs[j1];
										if (ci.frame_index == ii.frame_index && ci.m_databuffer == null)
										{
											ci.m_databuffer = ii.m_databuffer;
										}
									}
									else if (j1 > starting_j)
									{
										if (DO.MaxFrames == 0 || (j1 < DO.MaxFrames + DO.FrameOffset) && j1 >= DO.FrameOffset)
											vp.AddImageMemory(ii);
										if (vp.imgs.Count < number_of_frames + additional_images)
										{
											vp.imgs.Insert(vp.imgs.IndexOf(this) + j1, ii);
										}
									}
								}
								vp.AddImageMemory(this);
							}
							// Marks the object as expanded, so later Load calls on it or its
							// siblings decode one frame only.
							if (frames_to_load > 1 || starting_j > 0)
							{
								multiframe_already_parsed = true;
							}
						}
					}
				}
				catch(Exception e)
				{
					// Any failure logs the location and message and shows a text bitmap instead.
					// The SOP type is set to GSPS, which also makes AddView keep this Image's
					// presentation even when it is empty. Errors while building the placeholder
					// are ignored.
					logger.WriteMessage("ERROR", this.m_location + " failed to load.\nError:" + e.Message);
					m_sop_type = SOPType.SOP_GSPS;
					try
					{
						if (vp.VerifyAvailableMemory(this))
						{
							ArrayList al = new ArrayList();
							al.AddRange(new string[] {"", "", "", "", "Unable to process image"});
							ArrayList images = SRBitmapCreator.SRtoBMP.TextToBitmap(al, 72);
							bm = (Bitmap)images[0];
							// The placeholder is treated as an 8-bit gray image sized to the
							// rendered bitmap, with window and level "1" and rescale intercept 0
							// and slope 1.
							SetImageParams(null, PixelType.PT_GRAY_BYTE, bm.Width, bm.Height, 1, "1", "1", "0", "1",
								index, total, m_ratio, vp.OverlayLevel);
							vp.AddImageMemory(this);
						}
					}
					catch {}
				}
				finally
				{
                    // Runs on every exit, including the early returns for loaded, deferred and
                    // moved objects.
                    vp.RegisterEvents();
				}
            }
		}

		private unsafe int read_int_le(byte* buffer)
		{
			// Little-endian 4-byte integer: bytes 40 00 00 00 give 64.
			return ((int)buffer[3] << 24) +
				((int)buffer[2] << 16) +
				((int)buffer[1] << 8) +
				(int)buffer[0];
		}

        #endregion
        #region methods to modify image information
        /// <summary>
        /// Set by SetImageParams when a VOI LUT rewrote the pixels. Reset then reapplies the
        /// LUT-based window and level instead of the header values.
        /// </summary>
        bool used_voi_lut = false;

        /// <summary>
        /// Installs decoded pixels and derives everything display needs, in an order the steps
        /// depend on. The VOI LUT may change the buffer and type, so it runs before SetImageStats
        /// reads them. Window/level then uses those stats, and the mammography flip needs the
        /// orientation labels set just before it.
        /// </summary>
        private void SetImageParams(byte[] pixels, PixelType type, int width, int height, float aspect_ratio, string window, string level, string r_i, string r_s, int index, int total, int ratio, int ovl_level)
		{
			m_width = width;
			m_height = height;
			m_type = type;
			m_pixel_aspect_ratio = aspect_ratio;
			m_databuffer = pixels;
			// A buffer shorter than the declared size shrinks the height to the whole rows it
			// holds. For example, 400000 bytes of 512-wide gray bytes gives a height of 781.
			if (m_databuffer != null && m_databuffer.Length < m_width*m_height*bpp*spp)
				m_height = m_databuffer.Length / (m_width*bpp*spp);
            used_voi_lut = ApplyVOILUT();
            string s = "";
            // The VOI LUT function is checked at top level first, then in the shared functional
            // groups' Frame VOI item.
            if (DO != null)
                m_sigmoid = (DO.GetS(0x0028, 0x1056, ref s) && s.ToUpper().Trim() == "SIGMOID");
            if (m_sigmoid == false)
            {
                TagValue tvfg = null;
                if (DO != null)
                    tvfg = DO.GetVR(0x5200, 0x9229);
                if (tvfg != null)
                {
                    Tag tfg = tvfg.GetValue();
                    if (tfg.Value is DicomObject)
                    {
                        TagValue tvw = ((GroupList)tfg.Value).GetVR(0x0028, 0x9132);
                        if (tvw != null)
                        {
                            Tag wlt = tvw.GetValue();
                            if (wlt.Value is DicomObject)
                            {
                                DicomObject wldo = (DicomObject)wlt.Value;
                                m_sigmoid = (wldo.GetS(0x0028, 0x1056, ref s) && s.ToUpper().Trim() == "SIGMOID");
                            }
                        }
                    }
                }
            }
			SetImageStats();

            // Window/level choice. After a VOI LUT, window is the largest output value and level
            // half of it (for example 4095 and 2047). If the view has no window or level yet, the
            // header strings are applied. If the rescale intercept differs from the one in use,
            // the current values are run through SetWindowLevel again with the new rescale
            // strings.
            if (used_voi_lut)
            {
                SetWindowLevel(stats.img_max, stats.img_max / 2);
                m_orig_window = stats.img_max.ToString();
                m_orig_level = (stats.img_max / 2).ToString();
                m_orig_r_i = r_i;
                m_orig_r_s = r_s;
            }
            else if (m_window < 0 || m_level < 0)
            {
                SetWindowLevel(window, level, r_i, r_s);
                this.m_orig_window = window;
                this.m_orig_level = level;
                this.m_orig_r_i = r_i;
                this.m_orig_r_s = r_s;
            }
			else if (m_rescale_intercept != atoi(r_i))
			{
				SetWindowLevel(m_window.ToString(), m_level.ToString(), r_i, r_s);
                this.m_orig_window = m_window.ToString();
                this.m_orig_level = m_level.ToString();
                this.m_orig_r_i = r_i;
                this.m_orig_r_s = r_s;
			}
            string modal = "";
            if (this.DO != null)
                this.DO.GetS(0x0008, 0x0060, ref modal);
			// Text overlays are rebuilt from scratch on every call.
			TextOverlays.Clear();
			SetOverlays(index, total, ratio, ovl_level);
			SetOrientationLabels();
			// Mammography orientation runs only while no original transform is recorded, so it is
			// worked out once per Image. m_transform is saved and restored because Transform folds
			// its flip into the view transform, and the flip must be recorded only in
			// m_orig_transform.
			if (modal.ToUpper() == "MG" && m_orig_transform == RotateFlipType.RotateNoneFlipNone)
			{
                RotateFlipType save = m_transform;
				orientation = new Orientation();
				string v = "";
				// Image laterality (0020,0062) is preferred, falling back to laterality
				// (0020,0060); s1 and s2 are the two patient orientation labels.
				if (!DO.GetS(0x0020, 0x0062, ref v))
					DO.GetS(0x0020, 0x0060, ref v);
                string s1 = null, s2 = null;
                DO.GetS(0x0020, 0x0020, 0, ref s1);
                DO.GetS(0x0020, 0x0020, 1, ref s2);
                bool inches = false;
                // Without top-level laterality, the frame anatomy and plane orientation in the
                // shared functional groups supply it and the labels, and the inches rule is
                // switched on.
                if (v.Length == 0)
                {
                    TagValue tvfg = DO.GetVR(0x5200, 0x9229);
                    if (tvfg != null)
                    {
                        Tag tfg = tvfg.GetValue();
                        if (tfg.Value is DicomObject)
                        {
                            DicomObject wldo = (DicomObject)tfg.Value;
                            TagValue tvw = wldo.GetVR(0x0020, 0x9071);
                            if (tvw != null)
                            {
                                Tag wlt = tvw.GetValue();
                                if (wlt.Value is DicomObject)
                                {
                                    DicomObject fg = (DicomObject)wlt.Value;
                                    fg.GetS(0x0020, 0x9072, ref v);
                                }
                            }
                            if (s1 == "" && s2 == "")
                            {
                                TagValue tr = wldo.GetVR(0x0020, 0x9116);
                                if (tr != null)
                                {
                                    Tag ra = tr.GetValue();
                                    if (ra.Value is DicomObject)
                                    {
                                        Orientation or = new Orientation((DicomObject)ra.Value);
                                        s1 = or.RightLabel;
                                        s2 = or.BottomLabel;
                                    }
                                }
                            }
                        }
                    }
                    inches = true;
                }
                string manu = "";
                if (DO.GetS(0x0008, 0x1090, ref manu))
                {
                    // A manufacturer model name containing this fixed text also switches the
                    // inches rule on.
                    if (manu.ToLower().Contains("selenia"))
                        inches = true;
                }
				// Left images are flipped horizontally when the first label contains P and either
				// the inches rule is on or the second label lacks L. Right images are flipped when
				// the first label contains A under the same rule with R. For example, "L" with
				// labels "P" and "F" flips horizontally.
				if (v.ToUpper().StartsWith("L"))
				{
					if (s1.Contains("P") && (inches == true || !s2.Contains("L")))
					{
						m_orig_transform = RotateFlipType.RotateNoneFlipX;
						if (bm != null)
							this.Transform(RotateFlipType.RotateNoneFlipX);
                        foreach (Image img in ((Viewport)this.current_presentation.Tag).gsps)
                            img.Transform(RotateFlipType.RotateNoneFlipX);
					}
				}
				else if (v.ToUpper().StartsWith("R"))
				{
					if (s1.Contains("A"))
					{
						if (inches == true || !s2.Contains("R"))
						{
							m_orig_transform = RotateFlipType.RotateNoneFlipX;
							if (bm != null)
							{
								this.Transform(RotateFlipType.RotateNoneFlipX);
                                foreach (Image img in ((Viewport)this.current_presentation.Tag).gsps)
                                    img.Transform(RotateFlipType.RotateNoneFlipX);
							}
						}
					}
				}
				// A second label containing H, or equal to the laterality, adds a vertical flip.
				// For example, a right image already flipped horizontally combines to
				// Rotate180FlipNone.
				if (v.Trim().Length > 0)
				{
					if (s2.Contains("H") || s2.Trim() == v.Trim())
					{
						m_orig_transform = CombineTransforms(m_orig_transform, RotateFlipType.Rotate180FlipX);
						if (bm != null)
                        {
							Transform(RotateFlipType.Rotate180FlipX);
                            foreach (Image img in ((Viewport)this.current_presentation.Tag).gsps)
                                img.Transform(RotateFlipType.Rotate180FlipX);
                        }
					}
				}
				m_transform = save;
                image_laterality = v.Trim();
			}
            // Left-sided images have their text overlays mirrored.
            if (image_laterality.StartsWith("L"))
            {
                foreach (TextOverlay to in TextOverlays)
                    to.Flip();
            }
            // Views added before pixels arrived take a copy of the current presentation's state.
            for (int i = 0; i < this.Presentations.Count; i++)
            {
                if (((Presentation)Presentations[i]).IsEmpty())
                    ((Presentation)Presentations[i]).Copy(this.current_presentation, m_databuffer == null);
            }
		}
        /// <summary>
        /// Replaces gray pixels with their VOI LUT output when the header has a VOI LUT sequence
        /// (0028,3010). The descriptor gives entry count, first mapped value and bits per entry.
        /// Values below the first mapped one take entry 0, and values past the table take the last
        /// entry. The result is gray bytes for 8-bit entries and 16-bit gray otherwise. Returns
        /// false, leaving pixels untouched, for missing data, a zero count or a non-gray type.
        /// </summary>
        private unsafe bool ApplyVOILUT()
        {
            if (DO == null || m_databuffer == null)
                return false;
            TagValue voittv = DO.GetVR(0x0028, 0x3010);
            if (voittv != null)
            {
                Tag voit = voittv.GetValue();
                if (voit != null)
                {
                    if (voit.Value is DicomObject)
                    {
                        DicomObject voilutseq = (DicomObject)voit.Value;
                        int size = 0;
                        int offset = 0;
                        int unit = 0;
                        voilutseq.GetI(0x0028, 0x3002, 0, ref size);
                        if (size == 0)
                            return false;
                        voilutseq.GetI(0x0028, 0x3002, 1, ref offset);
                        voilutseq.GetI(0x0028, 0x3002, 2, ref unit);
                        string exp = null;
                        voilutseq.GetS(0x0028, 0x3003, 0, ref exp);

                        byte[] lut = null;
                        // Multi-valued LUT data are read entry by entry and packed into bytes, low
                        // byte first for wide entries. A single raw value is taken as bytes, and
                        // the entry width comes from its length: 4096 entries in 8192 bytes gives
                        // 16 bits.
                        if (voilutseq.GetSize_ge(0x0028, 0x3006) > 1)
                        {
                            lut = new byte[size*(unit>8?2:1)];
                            for (int g = 0; g < size; g++)
                            {
                                int v = 0;
                                voilutseq.GetI(0x0028, 0x3006, g, ref v);
                                if (unit > 8)
                                {
                                    lut[g*2] = (byte)v;
                                    lut[g*2+1] = (byte)(v >> 8);
                                }
                                else
                                    lut[g] = (byte)v;
                            }
                        }
                        else
                        {
                            voilutseq.GetB(0x0028, 0x3006, ref lut);
                            unit = (lut.Length*8)/size;
                        }
                        int mx = offset + size;
                        byte[] buf = new byte[m_width*m_height*(unit > 8 ? 2:1)];

                        switch (m_type)
                        {
                            case PixelType.PT_GRAY_BYTE:
                                fixed (byte* pbuf = m_databuffer, plut = lut, pnewbuf = buf)
                                {
                                    byte* p = pbuf;
                                    if (unit > 8)
                                    {
                                        short* lutbase = (short*)plut;
                                        short* newbuf = (short*)pnewbuf;
                                        for (int z = 0; z < m_height*m_width; z++)
                                        {
                                            int val;
                                            byte tr = p[z];
                                            if (tr < offset)
                                                val = lutbase[0];
                                            else if (tr >= mx)
                                                val = lutbase[size-1];
                                            else
                                                val = lutbase[tr-offset];
                                            newbuf[z] = (short)val;
                                        }
                                        m_type = PixelType.PT_GRAY_USHORT;
                                    }
                                    else
                                    {
                                        byte* lutbase = plut;
                                        byte* newbuf = pnewbuf;
                                        for (int z = 0; z < m_height*m_width; z++)
                                        {
                                            int val;
                                            byte tr = p[z];
                                            if (tr < offset)
                                                val = lutbase[0];
                                            else if (tr >= mx)
                                                val = lutbase[size-1];
                                            else
                                                val = lutbase[tr-offset];
                                            newbuf[z] = (byte)val;
                                        }
                                        m_type = PixelType.PT_GRAY_BYTE;
                                    }
                                }
                                break;
                            case PixelType.PT_GRAY_SHORT:
                            case PixelType.PT_GRAY_USHORT:
                                fixed (byte* pbuf = m_databuffer, plut = lut, pnewbuf = buf)
                                {
                                    short* p = (short*)pbuf;
                                    if (unit > 8)
                                    {
                                        short* lutbase = (short*)plut;
                                        short* newbuf = (short*)pnewbuf;
                                        for (int z = 0; z < m_height*m_width; z++)
                                        {
                                            int val;
                                            short tr = p[z];
                                            if (tr < offset)
                                                val = lutbase[0];
                                            else if (tr >= mx)
                                                val = lutbase[size-1];
                                            else
                                                val = lutbase[tr-offset];
                                            newbuf[z] = (short)val;
                                        }
                                        m_type = PixelType.PT_GRAY_USHORT;
                                    }
                                    else
                                    {
                                        byte* lutbase = plut;
                                        byte* newbuf = pnewbuf;
                                        for (int z = 0; z < m_height*m_width; z++)
                                        {
                                            int val;
                                            short tr = p[z];
                                            if (tr < offset)
                                                val = lutbase[0];
                                            else if (tr >= mx)
                                                val = lutbase[size-1];
                                            else
                                                val = lutbase[tr-offset];
                                            newbuf[z] = (byte)val;
                                        }
                                        m_type = PixelType.PT_GRAY_BYTE;
                                    }
                                }
                                break;
                            default:
                                return false;
                        }
                        m_databuffer = null;
                        m_databuffer = buf;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Stores window and level, in stored pixel units, into the current presentation.
        /// </summary>
        public void SetWindowLevel(int window, int level)
        {
            m_window = window;
            m_level = level;
        }
		#region methods to convert single raw values to numbers
		public static float atof(string str)
		{
			if (str == null || str.Length == 0)
				return 0.0f;
			// Parsed with US number rules so a comma never counts as a decimal point. Null or
			// empty gives 0; other unparsable text throws.
			return Single.Parse(str, new System.Globalization.CultureInfo("en-US")); // US culture for parsing a single value
		}
		/// <summary>
		/// Converts header text to an int. Whole numbers are tried first, then floats truncated
		/// toward zero ("12.7" gives 12, "-3.9" gives -3), accepting spaces and US thousands
		/// separators. Other text is scanned by hand: leading spaces, an optional minus sign and an
		/// optional "0x" prefix with upper-case hex digits, stopping at the first other character.
		/// For example "0x7FE0" gives 32736 and "12abc" gives 12. Empty text gives 0 and null
		/// throws.
		/// </summary>
		public static int atoi(string str)
		{
			int sign = 1;
			int result = 0;
			int curVal = 0;
			int i = 0;
			int len = str.Length;
			if (len == 0)
				return 0;
			char[] str_arr = str.ToCharArray();
			int multiplier = 10;
			int dum;
			if (Int32.TryParse(str, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out dum))
				return dum;
			float frm;
			if (Single.TryParse(str, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out frm))
				return (int)frm;
			/* Step 1. Skip leading spaces */
			while (i < len && str_arr[i] == ' ')
				i++;
			if (i >= len)
				return 0;
			
			/* Step 2. Handle a leading minus sign */
			if ('-' == str_arr[i])
			{
				sign = -1;
				++i;
			}
				
			/* Step 3. Look for a hex 0x prefix */
			if ( i+1 < len && str_arr[i] == '0' && str_arr[i+1] == 'x')
			{
				i += 2;
				multiplier = 16;
			}
			
			// Step 4. Accumulate the digits
			for (; i < len; ++i)
			{
				if (str_arr[i] >= '0' && str_arr[i] <= '9')
				{
					curVal = str_arr[i] - '0';
					result = result * multiplier + curVal;
					continue;
				}	
				if ((multiplier == 16) && str_arr[i] >= 'A' && str_arr[i] <= 'F')
				{
					curVal = str_arr[i] - 'A' + 0xA;
					result = result * multiplier + curVal;
					continue;
				}
				break;
			}
			return result * sign;
		}

		#endregion
		/// <summary>
		/// Sets window and level from the histogram when the header has none. Gray bytes always get
		/// 255/127. Otherwise the low cut is the first bin reached after a tenth of the pixels are
		/// counted from the bottom. The window spans from there to img_max, with level at its
		/// middle: min 0, max 4000 and a cut at 200 gives 3800/2100. With no histogram nothing
		/// changes.
		/// </summary>
		private void SetAutoWindowLevel()
		{
			if (m_type == PixelType.PT_GRAY_BYTE)
			{
				SetWindowLevel(255, 127);
				return;
			}
			int running_count = 0;
            int w_ele = 0;
			int l_ele = 0;
            int ww = 0;
            int wl = 0;

            if (stats.histogram == null)
                return;
			for (int i = 0; i < stats.histogram.Length; i++)  
			{
				if (running_count < stats.total_count/10)  
				{
					running_count += stats.histogram[i];
				}			
				else  
				{
					w_ele = i + stats.img_min;
					break;
				}
			}
			running_count = 0;
			for (int i = stats.histogram.Length - 1; i >=0; i--)   
			{
				if (running_count < stats.total_count/10)
				{
					running_count += stats.histogram[i];
				}			
				else  
				{
					l_ele = i + stats.img_min;
					break;
				}
			}
            // For inverted images both cuts are mirrored about the histogram length instead of
            // using img_max.
            if (m_orig_invert)
            {
                w_ele = stats.img_min;
                int t = w_ele;
                w_ele = stats.histogram.Length - l_ele;
                l_ele = stats.histogram.Length - t;
            }
			else
			    l_ele = stats.img_max;
            ww = l_ele - w_ele;
            wl = w_ele + ww / 2;
			// SET W/L for IMG
			SetWindowLevel(ww, wl);
		}
		/// <summary>
		/// Converts header window/level text from modality units to stored units with the rescale
		/// values. Multi-sample images return at once, leaving rescale and window untouched. The
		/// intercept is truncated to an int and the slope falls back to 1. A missing or
		/// non-positive window falls back to SetAutoWindowLevel. For example, CT width 400 and
		/// center 40 with intercept -1024 and slope 1 gives 400/1064.
		/// </summary>
		internal void SetWindowLevel(string window, string level, string rinter, string rslope)
		{	
			int ww = 0;
			int wl = 0;
            if (spp > 1)
                return;
            m_rescale_intercept = Image.atoi(rinter);
            try
            {
                m_rescale_slope = Image.atof(rslope);
                if (m_rescale_slope < 0.0001f)
                    m_rescale_slope = 1.0f;
            }
            catch { m_rescale_slope = 1.0f; }
			if (window.Length == 0 || level.Length == 0 || Image.atoi(window) <= 0)
			{
				SetAutoWindowLevel();
				return;
			}

            ww = (int)Math.Round(Image.atoi(window)/m_rescale_slope);
            wl = (int)Math.Round((Image.atoi(level) - m_rescale_intercept) / m_rescale_slope);

			// SET W/L for IMG
			SetWindowLevel(ww, wl);
		}

        /// <summary>
        /// Builds a lookup from stored value to display byte. Values at or below the lower edge map
        /// to 0 and values at or above the upper edge (level + window/2) to 255. Between them is a
        /// straight ramp, or a logistic curve when sigmoid is set. For example, 8-bit data with
        /// window 100 and level 50 maps 50 to 127 and 100 upward to 255. Signed 16-bit data are
        /// indexed shifted by 32768. Non-gray types get null.
        /// </summary>
        private byte[] CreateWLTable(int window, int level, bool sigmoid)
        {
            byte[] retVal = null;
            int TestLevel = level+window/2;
            int EndIndex = 0;
            if (window > 0)
                EndIndex = TestLevel - window;
            else
                EndIndex = TestLevel + window;

            int minIndex = 0;
            int maxIndex = 0;
            int lowbound = 0;
            int highbound = 0;
            switch (m_type)
            {
                case PixelType.PT_GRAY_BYTE:
                    retVal = new byte[256];
                    minIndex = 0;
                    maxIndex = 255;
                    break;
                case PixelType.PT_GRAY_USHORT:
                    retVal = new byte[65536];
                    minIndex = 0;
                    maxIndex = 65535;
                    break;
                case PixelType.PT_GRAY_SHORT:
                    retVal = new byte[65536];
                    minIndex = 0;
                    maxIndex = 65535;
                    EndIndex += 32768;
                    TestLevel += 32768;
                    level += 32768;
                    break;
                default:
                    return null;
            }

            double m = 255.0/window;
            lowbound = Math.Min(maxIndex, EndIndex);
            highbound = Math.Min(maxIndex, TestLevel);
            for (int i = minIndex; i <= lowbound; i++) 
            {
                retVal[i] = 0;
            } 

            if (sigmoid == true)
            {
                for (int i = Math.Max(EndIndex+1, minIndex); i < highbound; i++) 
                {
                    retVal[i] = (byte)(255.0/(1.0+Math.Exp((double)(-4f*(i-level)/window))));
                } 
            }
            else
            {
                for (int i = Math.Max(EndIndex+1, minIndex); i < highbound; i++) 
                {
                    retVal[i] = (byte)(m*(i-EndIndex));
                } 
            }
			for (int i = Math.Max(minIndex, highbound); i <= maxIndex; i++) 
			{
				retVal[i] = 255;
			}
            return retVal;
        }
		/// <summary>
		/// Used by the 16-bit RGB path to scale samples down to bytes.
		/// </summary>
		public int DataRange()
		{
			return stats.img_max-stats.img_min;
		}
		#endregion
        #region methods to retrieve single raw values from image
        /// <summary>
        /// Finds min, max and a histogram of the gray pixels. Both extremes start at 0, so img_min
        /// is never above 0 and img_max never below 0, and the histogram always spans 0. Colour
        /// types get only a range of 0 to 2^BitsStored, defaulting to 65536, with no histogram.
        /// </summary>
        public unsafe void SetImageStats()
        {
            stats.img_min = 0;
            stats.img_max = 0;
            stats.total_count = 0;
            if (m_databuffer == null)
                return;
            switch (m_type)
            {
                case PixelType.PT_GRAY_BYTE:
                    fixed (byte* p = this.m_databuffer)
                    {
                        for (int i = 0; i < m_height*m_width; i++)
                        {
                            stats.img_min = Math.Min(stats.img_min, p[i]);
                            stats.img_max = Math.Max(stats.img_max, p[i]);
                        }
                        stats.histogram = new int[stats.img_max-stats.img_min+1];
                        for (int j = 0; j < m_height; j++)
                        {
                            for (int i = 0; i < m_width; i++)
                            {
                                stats.histogram[p[j*m_width+i]-stats.img_min] += 1;
                            }
                        }
                    }
                    break;
                case PixelType.PT_GRAY_USHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        ushort* p = (ushort*)p1;
                        for (int i = 0; i < m_height*m_width; i++)
                        {
                            stats.img_min = Math.Min(stats.img_min, p[i]);
                            stats.img_max = Math.Max(stats.img_max, p[i]);
                        }
                        stats.histogram = new int[stats.img_max-stats.img_min+1];
                        for (int j = 0; j < m_height; j++)
                        {
                            for (int i = 0; i < m_width; i++)
                            {
                                stats.histogram[p[j*m_width+i]-stats.img_min] += 1;
                            }
                        }
                    }
                    break;
                case PixelType.PT_GRAY_SHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        short* p = (short*)p1;
                        int high_bit = 0;
                        short high_bit_mask = 0;
                        int unsigned_num = 0;
                        int unsigned_denom = 0;
                        // When bits stored is less than bits allocated and the high bit is above
                        // 0, positive values with the high bit set are sign-extended in the buffer
                        // itself. For example, with 12 stored bits, 0x0FFF becomes 4095 - 4096 =
                        // -1.
                        if (DO != null)
                        {
                            if (DO.GetI(0x0028, 0x0102, ref high_bit))
                                if (DO.GetI(0x0028, 0x0101, ref unsigned_num))
                                    if (DO.GetI(0x0028, 0x0100, ref unsigned_denom))
                                        if (unsigned_num < unsigned_denom && high_bit > 0)
                                            high_bit_mask = (short)(1 << high_bit);
                        }
                        for (int i = 0; i < m_height*m_width; i++)
                        {
                            if (high_bit_mask > 0 && (p[i] & high_bit_mask) > 0 && p[i] > 0)
                                p[i] -= (short)(1<<(high_bit+1));
                            stats.img_min = Math.Min(stats.img_min, p[i]);
                            stats.img_max = Math.Max(stats.img_max, p[i]);
                        }
                        stats.histogram = new int[stats.img_max-stats.img_min+1];
                        for (int j = 0; j < m_height; j++)
                        {
                            for (int i = 0; i < m_width; i++)
                            {
                                stats.histogram[p[j*m_width+i]-stats.img_min] += 1;
                            }
                        }
                    }
                    break;
                case PixelType.PT_RGB_BYTE: case PixelType.PT_RGB_WORD: case PixelType.PT_SIGNED_RGB_WORD:
                    stats.img_min = 0;
                    stats.img_max = (int)Math.Pow(2, 16);
                    int bits_stored = 0;
                    if (DO.GetI(0x0028, 0x0101, ref bits_stored))
                        stats.img_max = (int)Math.Pow(2, bits_stored);
                    break;
            }
            stats.total_count = m_height*m_width;
        }

        /// <summary>
        /// Returns the pixel at (x, y) as text for readouts, with no range check. Gray values add
        /// the rescale intercept but not the slope: stored 1064 with intercept -1024 gives "40".
        /// RGB and YCbCr give "r,g,b", with YCbCr converted and clamped. Other types give an empty
        /// string.
        /// </summary>
        public unsafe string GetPixelValue(int x, int y)
        {
            if (m_databuffer == null)
                return "";
            string s = "";
            switch (m_type)
            {
                case PixelType.PT_GRAY_BYTE:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        s = (p1[y*m_width+x] + m_rescale_intercept).ToString();
                    }
                    break;
                case PixelType.PT_GRAY_USHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        ushort* p = (ushort*)p1;
                        s = (p[y*m_width+x] + m_rescale_intercept).ToString();
                    }
                    break;
                case PixelType.PT_GRAY_SHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        short* p = (short*)p1;
                        s = (p[y*m_width+x] + m_rescale_intercept).ToString();
                    }
                    break;
                case PixelType.PT_RGB_BYTE:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        byte* p = p1;
                        if (interlaced == true)
                            s = p[(y*m_width+x)*3].ToString() + "," +
                                p[(y*m_width+x)*3 + 1].ToString() + "," +
                                p[(y*m_width+x)*3 + 2].ToString();
                        else
                            s = p[(y*m_width+x)].ToString() + "," +
                                p[(y*m_width+m_width*m_height+x)].ToString() + "," +
                                p[(y*m_width+2*m_width*m_height+x)].ToString();
                    }
                    break;
                case PixelType.PT_YCbCr_BYTE:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        byte* buf = p1;
                        int at = (interlaced == true) ? (y*m_width+x)*3 : y*m_width+x;
                        int plane = (interlaced == true) ? 1 : m_width*m_height;
                        byte bytey = buf[at];
                        byte bytecb = buf[at+plane];
                        byte bytecr = buf[at+2*plane];
                        int y1 = bytey;
                        int cb = bytecb - 128;
                        int cr = bytecr - 128;
                        int tr = Math.Max(Math.Min((int)(y1 + 1.402f * cr), 255), 0);
                        int tg = Math.Max(Math.Min((int)(y1 - 0.34413f * cb - 0.71414f * cr), 255), 0);
                        int tb = Math.Max(Math.Min((int)(y1 + 1.772f * cb), 255), 0);
                        s = tr.ToString() + "," + tg.ToString() + "," + tb.ToString();
                    }
                    break;

            }
            return s;
        }

        /// <summary>
        /// Paints the selected overlay plane white into an 8-bit gray bitmap that may be smaller
        /// than the image. The integer skip factors map bitmap pixels back to image pixels, and the
        /// 1-based overlay origin becomes 0-based. Bits are packed row by row over the overlay's
        /// columns, lowest bit first. For example, relative pixel (row 3, column 10) in a
        /// 512-column overlay is bit 2 of byte 193.
        /// </summary>
        public unsafe void ApplyOverlayBitmap(IntPtr bits, int stride, Size bmsize, int ov_w, int ov_h)
        {
            if (m_boverlay == null || m_boverlay.Length == 0) //Draw on top of bitmap
                return;
            if (!m_draw_boverlay)
                return;
            int y_skip = ov_h / bmsize.Height;
            int x_skip = ov_w / bmsize.Width;
            string rows = oi.ovl_rows[m_overlay_to_display];
            string cols = oi.ovl_cols[m_overlay_to_display];
            string oox = oi.ovl_x[m_overlay_to_display];
            string ooy = oi.ovl_y[m_overlay_to_display];
            int ovl_y = Image.atoi(rows);
            int ovl_x = Image.atoi(cols);
            int x_orig = Image.atoi(oox) - 1;
            int y_orig = Image.atoi(ooy) - 1;

            if (m_type == PixelType.PT_GRAY_BYTE
                || m_type == PixelType.PT_GRAY_SHORT
                || m_type == PixelType.PT_GRAY_USHORT)
            {
                byte* newptr = (byte*)bits.ToPointer();

                for (int i = 0; i < bmsize.Height; i++)
                {
                    if (i*y_skip >= y_orig
                        && i*y_skip < y_orig+ovl_y)
                    {
                        byte* pnew = newptr + i*stride;
                        for (int j = 0; j < bmsize.Width; j++)
                        {
                            if (j*x_skip >= x_orig
                                && j*x_skip < x_orig+ovl_x)
                            {
                                int index = (i*y_skip - y_orig)*ovl_x + (j*x_skip - x_orig);
                                int index2 = index/8;
                                int index3 = index%8;
                                if ((m_boverlay[index2] & (1<<index3)) > 0)
                                    pnew[j] = 255;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills locked bitmap memory from the buffer. Gray images go through the window/level
        /// table with integer subsampling when the bitmap is smaller, picking the middle row of
        /// each block for 8-bit data. Colour images are copied at full size in blue, green, red
        /// order, as the 24-bit bitmap format stores bytes.
        /// </summary>
        public unsafe void ApplyWindowLevel(IntPtr bits, int stride, Size bmsize, int window, int level, bool sigmoid)
        {
            int y_skip = m_height / bmsize.Height;
            int x_skip = m_width / bmsize.Width;
            switch (m_type)
            {
                case PixelType.PT_GRAY_BYTE:
                    fixed (byte* p = this.m_databuffer)
                    {
                        byte* buff = p;
                        byte* newptr = (byte*)bits.ToPointer();

                        byte[] CTTable = CreateWLTable(window, level, sigmoid);

                        for (int i = 0; i < bmsize.Height; i++)
                        {
                            byte* pnew = newptr + i*stride;
                            
                            int m=Math.Min(m_height-1, (int)Math.Floor(i*y_skip+y_skip / 2.0));
                            byte* buff1 = buff + m*m_width;

                            for (int j = 0; j < bmsize.Width; j++)
                            {
                                pnew[j] = CTTable[buff1[j*x_skip]];
                            }
                        }
                    }
                    break;
                case PixelType.PT_GRAY_USHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        ushort* p = (ushort*)p1;
                        byte* newptr = (byte*)bits.ToPointer();

                        byte[] CTTable = CreateWLTable(window, level, sigmoid);

                        for (int i = 0; i < bmsize.Height; i++)
                        {
                            byte* pnew = newptr + i*stride;
                            int m=(int)Math.Floor(2 * i * y_skip / 2.0);
                            ushort* pp = p+m*m_width;

                            for (int j = 0; j < bmsize.Width; j++)
                            {
                                int k = (int)Math.Floor(2*j*x_skip / 2.0);
                                pnew[j] = CTTable[pp[k]];
                            }
                        }
                    }
                    break;
                case PixelType.PT_GRAY_SHORT:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        short* p = (short*)p1;
                        byte* newptr = (byte*)bits.ToPointer();

                        byte[] CTTable = CreateWLTable(window, level, sigmoid);

                        for (int i = 0; i < bmsize.Height; i++)
                        {
                            byte* pnew = newptr + i*stride;
                            short* pp = p+i*y_skip*m_width;

                            for (int j = 0; j < bmsize.Width; j++)
                            {
                                // Signed values are shifted by 32768 to match the table
                                // CreateWLTable builds for this type.
                                pnew[j] = CTTable[pp[j*x_skip]+32768];
                            }
                        }
                    }
                    break;
                case PixelType.PT_RGB_BYTE:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        byte* p = p1;
                        byte* newptr = (byte*)bits.ToPointer();

                        // Planar RGB reads three planes spaced width*height apart; interlaced RGB
                        // reverses each 3-byte triple.
                        if (interlaced == false)
                        {
                            for (int i = 0; i < m_height; i++)
                            {
                                byte* pb = newptr + i*stride;
                                byte* buf = p+i*m_width;
                                byte* buf2 = buf+m_height*m_width;
                                byte* buf3 = buf2+m_height*m_width;
                                for (int j = 0; j < m_width; j++)
                                {
                                    *pb++ = *buf3++;
                                    *pb++ = *buf2++;
                                    *pb++ = *buf++;
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < m_height; i++)
                            {
                                byte* pb = newptr + i*stride;
                                byte* buf = p+i*m_width*3;
                                
                                for (int j = 0; j < m_width*3; j += 3)
                                {
                                    pb[j] = buf[j+2];
                                    pb[j+1] = buf[j+1];
                                    pb[j+2] = buf[j];
                                }
                            }
                        }
                    }
                    break;
                case PixelType.PT_YCbCr_BYTE:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        byte* buff = p1;
                        byte* newptr = (byte*)bits.ToPointer();

                        for (int i = 0; i < m_height; i++)
                        {
                            byte* pb = newptr + i*stride;

                            byte* buf = buff+i*m_width*3;
                            if (interlaced == true)
                            {
                                for (int j = 0; j < m_width*3; j += 3)
                                {
                                    int y = buf[j];
                                    int cb = buf[j+1] - 128;
                                    int cr = buf[j+2] - 128;
                                    // YCbCr is converted to RGB with the full-range coefficients
                                    // and clamped to 0..255 per channel.
                                    int tr = Math.Max(Math.Min((int)(y + 1.402f * cr), 255), 0);
                                    int tg = Math.Max(Math.Min((int)(y - 0.34413f * cb - 0.71414f * cr), 255), 0);
                                    int tb = Math.Max(Math.Min((int)(y + 1.772f * cb), 255), 0);
                                    *pb = (byte)tb;
                                    *(pb+1) = (byte)tg;
                                    *(pb+2) = (byte)tr;
                                    pb += 3;
                                }
                            }
                            else
                            {
                                byte* y1 = buff+i*m_width;
                                byte* buf2 = y1+m_height*m_width;
                                byte* buf3 = buf2+m_height*m_width;

                                for (int j = 0; j < m_width; j++)
                                {
                                    byte bytey = y1[j];
                                    int cb = buf2[j] - 128;
                                    int cr = buf3[j] - 128;
                                    int tr = Math.Max(Math.Min((int)(bytey + 1.402f * cr), 255), 0);
                                    int tg = Math.Max(Math.Min((int)(bytey - 0.34413f * cb - 0.71414f * cr), 255), 0);
                                    int tb = Math.Max(Math.Min((int)(bytey + 1.772f * cb), 255), 0);
                                    *(pb++) = (byte)tb;
                                    *(pb++) = (byte)tg;
                                    *(pb++) = (byte)tr;
                                }
                            }
                        }
                    }
                    break;
                case PixelType.PT_RGB_WORD:
                    fixed (byte* p1 = this.m_databuffer)
                    {
                        // 16-bit RGB samples are divided by a factor of DataRange()/256. With 12
                        // stored bits the range is 4096, the factor is 16, and 4095 maps to 255.
                        int factor = DataRange()/256;
                        ushort* buff = (ushort*)p1;
                        byte* newptr = (byte*)bits.ToPointer();

                        if (interlaced == false)
                        {
                            for (int i = 0; i < m_height; i++)
                            {
                                byte* pb = newptr + i*stride;
                                ushort* buf = buff+i*m_width;
                                ushort* buf2 = buf+m_height*m_width;
                                ushort* buf3 = buf2+m_height*m_width;
                                for (int j = 0; j < m_width; j++)
                                {
                                    *pb++ = (byte)(buf3[j]/factor);
                                    *pb++ = (byte)(buf2[j]/factor);
                                    *pb++ = (byte)(buf[j]/factor);
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < m_height; i++)
                            {
                                byte* pb = newptr + i*stride;
                                ushort* buf = buff+i*m_width*3;
                                
                                for (int j = 0; j < m_width*3; j += 3)
                                {
                                    *pb++ = (byte)(buf[j+2]/factor);
                                    *pb++ = (byte)(buf[j+1]/factor);
                                    *pb++ = (byte)(buf[j]/factor);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        #endregion
        #region methods to manipulate image

        /// <summary>
        /// Composes two RotateFlipType steps into one value: orig applied first, then next. The
        /// identity on either side returns the other. For example, two horizontal flips give
        /// RotateNoneFlipNone, and Rotate90 followed by Rotate270 gives no rotation. Pairs with no
        /// entry return orig.
        /// </summary>
        public RotateFlipType CombineTransforms(RotateFlipType orig, RotateFlipType next)
        {
            if (orig == RotateFlipType.RotateNoneFlipNone)
                return next;
            if (next == RotateFlipType.RotateNoneFlipNone)
                return orig;
            switch (orig)
            {
                case RotateFlipType.RotateNoneFlipX:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.RotateNoneFlipNone;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.Rotate180FlipNone;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.Rotate270FlipX;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.Rotate180FlipX;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.Rotate90FlipX;
                    }
                    break;
                case RotateFlipType.Rotate180FlipX:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate180FlipNone;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.RotateNoneFlipNone;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.Rotate90FlipX;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.RotateNoneFlipX;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.Rotate270FlipX;
                    }
                    break;
                case RotateFlipType.Rotate90FlipNone:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate90FlipX;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.Rotate270FlipX;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.Rotate180FlipNone;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.Rotate270FlipNone;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.RotateNoneFlipNone;
                    }
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate180FlipX;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.RotateNoneFlipX;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.Rotate270FlipNone;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.RotateNoneFlipNone;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.Rotate90FlipNone;
                    }
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate270FlipX;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.Rotate90FlipX;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.RotateNoneFlipNone;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.Rotate90FlipNone;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.Rotate180FlipNone;
                    }
                    break;
                case RotateFlipType.Rotate90FlipX:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate90FlipNone;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.Rotate270FlipNone;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.RotateNoneFlipX;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.Rotate270FlipX;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.Rotate180FlipX;
                    }
                    break;
                case RotateFlipType.Rotate270FlipX:
                    switch (next)
                    {
                        case RotateFlipType.RotateNoneFlipX:
                            return RotateFlipType.Rotate270FlipNone;
                        case RotateFlipType.Rotate180FlipX:
                            return RotateFlipType.Rotate90FlipNone;
                        case RotateFlipType.Rotate90FlipNone:
                            return RotateFlipType.Rotate180FlipX;
                        case RotateFlipType.Rotate180FlipNone:
                            return RotateFlipType.Rotate90FlipX;
                        case RotateFlipType.Rotate270FlipNone:
                            return RotateFlipType.RotateNoneFlipX;
                    }
                    break;
            }
            return orig;
        }
        /// <summary>
        /// Gives the transform that undoes the given one. Flips, 180-degree turns and the two
        /// flipped quarter turns undo themselves, while Rotate90 and Rotate270 undo each other.
        /// CleanBM uses it to restore colour bitmaps.
        /// </summary>
        public RotateFlipType UndoTransforms(RotateFlipType orig)
        {
            switch (orig)
            {
                case RotateFlipType.RotateNoneFlipX:
                    return RotateFlipType.RotateNoneFlipX;
                case RotateFlipType.Rotate180FlipX:
                    return RotateFlipType.Rotate180FlipX;
                case RotateFlipType.Rotate180FlipNone:
                    return RotateFlipType.Rotate180FlipNone;
                case RotateFlipType.Rotate90FlipNone:
                    return RotateFlipType.Rotate270FlipNone;
                case RotateFlipType.Rotate270FlipNone:
                    return RotateFlipType.Rotate90FlipNone;
                case RotateFlipType.Rotate90FlipX:
                    return RotateFlipType.Rotate90FlipX;
                case RotateFlipType.Rotate270FlipX:
                    return RotateFlipType.Rotate270FlipX;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// Renders the bitmap if needed, folds t into the view transform, updates the orientation
        /// labels and rotates the bitmap in place. Any failure is ignored and leaves whatever steps
        /// already ran in place.
        /// </summary>
        public void Transform(RotateFlipType t)
        {
            try
            {
                bm = GetBitmap();
                m_transform = this.CombineTransforms(m_transform, t);
                if (orientation != null)
                    this.orientation.Transform(t);
                if (bm != null)
                {
                    if (bm.PixelFormat != PixelFormat.Format8bppIndexed)
                        using (Bitmap drawn = bm)
                            bm = new Bitmap(drawn); // libgdiplus aborts rotating a colour bitmap in place once it has been drawn
                    bm.RotateFlip(t);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites a header so it describes the image after the transform. It updates the image
        /// orientation cosines, swaps rows/columns, pixel spacing and aspect ratio for quarter
        /// turns, swaps R and L laterality on horizontal flips, and updates the patient orientation
        /// labels. A header without all six orientation values skips only the cosine update,
        /// because the two parts are in separate try blocks.
        /// </summary>
        public static void Transform(DicomObject DO, RotateFlipType transform)
        {
            string s = null;
            string s1 = null;
            try
            {
                float[] m_orientation1 = new float[6];
                for (int i = 0; i < 6; i++)
                {
                    if (DO.GetS(0x0020, 0x0037, i, ref s))
                        m_orientation1[i] = Image.atof(s);
                    else
                        throw new Exception("No 20,37 tag");
                }


                switch (transform)
                {
                    case RotateFlipType.RotateNoneFlipX:
                        FlipX(m_orientation1);
                        break;
                    case RotateFlipType.Rotate180FlipX:
                        FlipY(m_orientation1);
                        break;
                    case RotateFlipType.Rotate180FlipNone:
                        FlipX(m_orientation1);
                        FlipY(m_orientation1);
                        break;
                    case RotateFlipType.Rotate90FlipNone:
                        Rotate90(m_orientation1);
                        break;
                    case RotateFlipType.Rotate270FlipNone:
                        Rotate270(m_orientation1);
                        break;
                    case RotateFlipType.Rotate90FlipX:
                        Rotate90(m_orientation1);
                        FlipX(m_orientation1);
                        break;
                    case RotateFlipType.Rotate270FlipX:
                        Rotate90(m_orientation1);
                        FlipY(m_orientation1);
                        break;
                }
                for (int i = 0; i < 6; i++)
                {
                    // Values are written with US formatting so they read back through atof.
                    DO.Set(0x0020, 0x0037, i, m_orientation1[i].ToString(new System.Globalization.CultureInfo("en-US")));
                }
            }
            catch { }
            try
            {
                switch (transform)
                {
                    case RotateFlipType.Rotate90FlipNone:
                    case RotateFlipType.Rotate270FlipNone:
                    case RotateFlipType.Rotate90FlipX:
                    case RotateFlipType.Rotate270FlipX:
                        if (DO.GetS(0x0028, 0x0011, ref s) && DO.GetS(0x0028, 0x0010, ref s1))
                        {
                            DO.Set(0x0028, 0x0011, s1);
                            DO.Set(0x0028, 0x0010, s);
                        }
                        if (DO.GetS(0x0028, 0x0030, 0, ref s) && DO.GetS(0x0028, 0x0030, 1, ref s1))
                        {
                            DO.Set(0x0028, 0x0030, 0, s1);
                            DO.Set(0x0028, 0x0030, 1, s);
                        }
                        if (DO.GetS(0x0028, 0x0034, 0, ref s) && DO.GetS(0x0028, 0x0034, 1, ref s1))
                        {
                            DO.Set(0x0028, 0x0034, 0, s1);
                            DO.Set(0x0028, 0x0034, 1, s);
                        }
                        break;
                }
                if (transform == RotateFlipType.RotateNoneFlipX)
                {
                    if (DO.GetS(0x0020, 0x0062, ref s))
                    {
                        if (s.ToUpper().StartsWith("R"))
                            DO.Set(0x0020, 0x0062, "L");
                        else if (s.ToUpper().StartsWith("L"))
                            DO.Set(0x0020, 0x0062, "R");
                    }
                    if (DO.GetS(0x0020, 0x0060, ref s))
                    {
                        if (s.ToUpper().StartsWith("R"))
                            DO.Set(0x0020, 0x0060, "L");
                        else if (s.ToUpper().StartsWith("L"))
                            DO.Set(0x0020, 0x0060, "R");
                    }
                }
                if (DO.GetS(0x0020, 0x0020, 0, ref s) && DO.GetS(0x0020, 0x0020, 1, ref s1))
                {
                    Orientation o = new Orientation();
                    o.SetOrientation(s, s1);
                    o.Transform(transform);
                    DO.Set(0x0020, 0x0020, 0, o.RightLabel);
                    DO.Set(0x0020, 0x0020, 1, o.BottomLabel);
                }
            }
            catch {}
        }
        /// <summary>
        /// Swaps the row and column direction vectors, then negates the new row vector. For
        /// example, row (1,0,0) and column (0,1,0) become row (0,-1,0) and column (1,0,0).
        /// </summary>
        static void Rotate90(float[] tuples)
        {
            float[] temp = new float[3];
            for (int i = 0; i < 3; i++)
            {
                temp[i] = tuples[i];
                tuples[i] = tuples[i+3];
                tuples[i+3] = temp[i];
            }
            tuples[0] = -tuples[0];
            tuples[1] = -tuples[1];
            tuples[2] = -tuples[2];
        }
        /// <summary>
        /// Swaps the row and column vectors, then negates the new column vector. For example, row
        /// (1,0,0) and column (0,1,0) become row (0,1,0) and column (-1,0,0).
        /// </summary>
        static void Rotate270(float[] tuples)
        {
            float[] temp = new float[3];
            for (int i = 0; i < 3; i++)
            {
                temp[i] = tuples[i];
                tuples[i] = tuples[i+3];
                tuples[i+3] = temp[i];
            }
            tuples[3] = -tuples[3];
            tuples[4] = -tuples[4];
            tuples[5] = -tuples[5];
        }
        static void FlipY(float[] tuples)
        {
            tuples[2] = -tuples[2];
            tuples[4] = -tuples[4];
            tuples[5] = -tuples[5];
        }
        static void FlipX(float[] tuples)
        {
            tuples[0] = -tuples[0];
            tuples[1] = -tuples[1];
            tuples[3] = -tuples[3];
        }
        #endregion

        #region methods to access and process the image

        /// <summary>
        /// Returns a cached bitmap as is, whatever its window/level; only without one does it
        /// render with the current values.
        /// </summary>
        public Bitmap GetBitmap()
        {
            if (this.bm != null)
                return bm;
            return this.GetBitmap(m_window, m_level);
        }

        /// <summary>
        /// Drops the bitmap so the next GetBitmap rebuilds the palette the other way round.
        /// </summary>
        public void Invert()
        {
            m_invert = !m_invert;
            if (bm != null) bm.Dispose();
            bm = null;
        }
		/// <summary>
		/// Restores each view to the loaded state: no transform, original invert, and header
		/// window/level, with the functional group fallback and the VOI LUT override. Measurements,
		/// boxes, widgets and controls are then discarded. Afterwards the current presentation is
		/// the last one in the list, not the one selected before.
		/// </summary>
		public void Reset()
		{
			string rwindow = null;
			string rlevel = null;
			string r_intercept = null;
			string r_slope = null;
			for (int i = 0; i < Presentations.Count; i++)
			{
				SetPresentation(((Presentation)Presentations[i]).Tag);
				CleanBM();
				m_transform = RotateFlipType.RotateNoneFlipNone;
				m_invert = m_orig_invert;
				if (DO != null)
				{
                    DO.GetS(0x0028, 0x1050, ref rlevel);
                    DO.GetS(0x0028, 0x1051, ref rwindow);
                    DO.GetS(0x0028, 0x1052, ref r_intercept);
                    DO.GetS(0x0028, 0x1053, ref r_slope);
                    if (rwindow.Length == 0 && rlevel.Length == 0)
                    {
                        TagValue tvfg = DO.GetVR(0x5200, 0x9229);
                        if (tvfg != null)
                        {
                            Tag tfg = tvfg.GetValue();
                            if (tfg.Value is DicomObject)
                            {
                                TagValue tvw = ((GroupList)tfg.Value).GetVR(0x0028, 0x9132);
                                if (tvw != null)
                                {
                                    Tag wlt = tvw.GetValue();
                                    if (wlt.Value is DicomObject)
                                    {
                                        DicomObject wldo = (DicomObject)wlt.Value;
                                        wldo.GetS(0x0028, 0x1050, ref rlevel);
                                        wldo.GetS(0x0028, 0x1051, ref rwindow);
                                    }
                                }
                            }
                        }
                    }
                    SetWindowLevel(rwindow, rlevel, r_intercept, r_slope);
                    if (this.used_voi_lut == true)
                        SetWindowLevel(stats.img_max, stats.img_max / 2);
				}
                SetOrientationLabels();
			}
			MeasureOverlays = new ArrayList();
            BoxOverlays = new ArrayList();
            Widgets = new ArrayList();
			Controls = new ArrayList();
		}
		/// <summary>
		/// Colour bitmaps are built once at full size, so they are kept and rotated back by the
		/// inverse of the view transform. Gray bitmaps are disposed only when a pixel buffer exists
		/// to rebuild them; bitmap-only images such as SR pages keep theirs.
		/// </summary>
		public void CleanBM()
		{
			if (this.bm != null)
			{
				if ((m_type == PixelType.PT_RGB_BYTE ||
					m_type == PixelType.PT_RGB_WORD ||
					m_type == PixelType.PT_SIGNED_RGB_WORD ||
					m_type == PixelType.PT_YCbCr_BYTE))
				{
					//image mem was used directly
					bm.RotateFlip(UndoTransforms(m_transform));
					return;
				}
				try
				{
					if (m_databuffer != null)
					{
						bm.Dispose();
						bm = null;
					}
				}
				catch {}
			}
		}
		/// <summary>
		/// Renders at full image size; the overload taking a size returns any cached bitmap before
		/// rendering.
		/// </summary>
		public Bitmap GetBitmap(int window, int level)
		{
			return GetBitmap(window, level, false);
		}
		public Bitmap GetBitmap(int window, int level, bool force_update)
		{
			return GetBitmap(window, level, force_update, new Size(m_width, m_height));
		}
		public Bitmap GetBitmap(System.Drawing.Size sz)
		{
			if (this.bm != null)
				return bm;
			return this.GetBitmap(m_window, m_level, false, sz);
		}
		/// <summary>
		/// Main renderer. A negative window becomes 0, and when both values are 0 or below the
		/// current ones are used. The cached bitmap is returned when it matches and no update is
		/// forced. Gray images are rendered into an 8-bit indexed bitmap, colour ones into 24-bit.
		/// The values used are then stored and the bitmap is rotated by the original transform
		/// combined with the view's. PDF pages and images without pixels return null or their
		/// existing bitmap.
		/// </summary>
		public Bitmap GetBitmap(int window, int level, bool force_update, System.Drawing.Size sz)
		{
			if (loaded_bo_default == false)
			{
				string def = GetClientOption("//Display/AllowCADOverlays");
				if (def != null)
				{
					// Only "yes" or "true" (any case) switch bitmap overlays on; other text
					// switches them off, and a missing option keeps the default.
					if (def.ToLower() == "yes" || def.ToLower() == "true")
						load_bo_by_default = true;
					else
						load_bo_by_default = false;
				}
				loaded_bo_default = true;
			}
			lock (SyncRoot)
			{
				if (window < 0)
				{
					window = 0;
				}
				if (window <= 0 && level <= 0)
				{
					window = m_window;
					level = m_level;
				}
				if (bm != null && force_update == false && window == m_window && level == m_level)
					return bm;

				if (m_sop_type == SOPType.SOP_PDF && image_data != null)
				{
					return null;
				}
				else if (m_databuffer == null || m_databuffer.Length == 0)
				{
					if (bm != null)
						return bm;
					return null;
				}
				if (bm != null)
				{
					// Colour bitmaps do not depend on window/level, so one of the requested size
					// is reused.
					if (m_type == PixelType.PT_RGB_BYTE || m_type == PixelType.PT_YCbCr_BYTE)
					{
						if (bm.Size == sz)
							return bm;
					}
					bm.Dispose();
					bm = null;
				}

				if (m_type == PixelType.PT_GRAY_BYTE || m_type == PixelType.PT_GRAY_SHORT || m_type == PixelType.PT_GRAY_USHORT)
				{
					
					if (window == -1 && level == -1)
						return null;

					// Images under 800 pixels on a side are never reduced. Larger ones are shrunk
					// by the smaller of the two ceiling ratios: 3328x4096 into 800x1000 gives
					// ratio 5 and a 665x819 bitmap.
					int width_ratio = (int)Math.Max(1.0, Math.Ceiling((1.0*m_width)/sz.Width));
					int height_ratio = (int)Math.Max(1.0, Math.Ceiling((1.0*m_height)/sz.Height));
					if (m_width < 800)
						width_ratio = 1;
					if (m_height < 800)
						height_ratio = 1;
					int ratio = Math.Min(height_ratio, width_ratio);
					try
					{
						bm = new Bitmap(m_width/ratio, m_height/ratio, PixelFormat.Format8bppIndexed);
						ColorPalette p = bm.Palette;
						// The palette is a gray ramp, reversed for inverted views, so window/level
						// output maps straight to gray levels.
						if (m_invert == false)
						{
							for (int i = 0; i < p.Entries.Length; i++)
							{
								p.Entries[i] = Color.FromArgb(i, i, i);
							}
						}
						else
						{
							for (int i = 0; i < p.Entries.Length; i++)
							{
								p.Entries[p.Entries.Length-1-i] = Color.FromArgb(i, i, i);
							}
						}
						bm.Palette = p;
						BitmapData bd1 = bm.LockBits(new Rectangle(System.Drawing.Point.Empty, bm.Size), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
						ApplyWindowLevel(bd1.Scan0, bd1.Stride, bm.Size, window, level, m_sigmoid);

						// The overlay plane is drawn when overlays are allowed and either this
						// Image asked for it or overlays are not switched off and no GSPS is
						// selected.
						if ((this.load_overlay_bitmap && load_bo_by_default)
                            || (load_bo_by_default && all_overlays_off == false && gsps_selected == false))
							ApplyOverlayBitmap(bd1.Scan0, bd1.Stride, bm.Size, m_width, m_height);
						bm.UnlockBits(bd1);
					}
					catch {}
				}
				else if (m_type == PixelType.PT_RGB_BYTE || m_type == PixelType.PT_RGB_WORD)
				{
					bm = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
					BitmapData bd1 = bm.LockBits(new Rectangle(System.Drawing.Point.Empty, bm.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
					ApplyWindowLevel(bd1.Scan0, bd1.Stride, bm.Size, window, level, m_sigmoid);
					bm.UnlockBits(bd1);
				}
				else if (m_type == PixelType.PT_YCbCr_BYTE)
				{
					bm = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
					BitmapData bd1 = bm.LockBits(new Rectangle(System.Drawing.Point.Empty, bm.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
					ApplyWindowLevel(bd1.Scan0, bd1.Stride, bm.Size, window, level, m_sigmoid);
					bm.UnlockBits(bd1);
				}
				SetWindowLevel(window, level);
				if (bm != null)
				{
					RotateFlipType t = CombineTransforms(m_orig_transform, m_transform);
					bm.RotateFlip(t);
				}
			}
			return bm;
		}
		#endregion

		#region methods to set the overlays
		/// <summary>
		/// Queues a header edit with index -1; it is applied at the next SetOverlays.
		/// </summary>
		public void AddOverlayMod(int group, int element, string value)
		{
			DCMTag t = new DCMTag(group, element, value);
			m_overlay_mods.Add(t);
		}

		public void AddOverlayMod(Image.DCMTag t)
		{
			m_overlay_mods.Add(t);
		}
		/// <summary>
		/// Exports queued edits as a FileList with one File element for m_location and a Tag
		/// element per edit. Group and element are written in decimal and the index is always "0":
		/// group 0x0010 is written as "16".
		/// </summary>
		public XmlDocument GetOverlayMods()
		{
			XmlDocument doc = new XmlDocument();
			XmlDeclaration dcl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
			XmlElement root = doc.CreateElement("FileList");
			doc.InsertBefore(dcl, doc.DocumentElement);
			doc.AppendChild(root);
			XmlElement e1 = doc.CreateElement("File");
			e1.SetAttribute("Location", m_location);
			doc.DocumentElement.PrependChild(e1);
			foreach (DCMTag t in m_overlay_mods)
			{
				XmlElement e = doc.CreateElement("Tag");
				e.SetAttribute("Group", t.group.ToString());
				e.SetAttribute("Element", t.element.ToString());
				e.SetAttribute("Index", "0"); 
				XmlText txt = doc.CreateTextNode(t.value);
				e1.AppendChild(e);
				e.AppendChild(txt);
			}
			return doc;
		}
		/// <summary>
		/// Builds the text overlays from the global overlay table for this object's modality.
		/// Entries apply when their modality text contains "all" or the modality, unless it also
		/// contains "-" plus the modality. Queued header edits are applied first so the text shows
		/// them.
		/// </summary>
		public void SetOverlays(int index, int total, int ratio, int overlay_level)
		{
			if (DO == null)
				return;
			string s = "";
			TextOverlayTable.Initialize();
			string modality = "";
			DO.GetS(0x0008, 0x0060, ref modality);
			string lastappend = "";
			string lastname = "";
			TextOverlay t = null;
			TextOverlay append = null;
			foreach (DCMTag dt in m_overlay_mods)
				dt.Apply(DO);
			foreach (TextOverlayTableEntry tot in TextOverlayTable.overlay_entries)
			{
				if (tot.modality.Contains("all") || tot.modality.Contains(modality.ToLower()))
				{
					if (modality.Length > 0 && tot.modality.Contains("-" + modality.ToLower()))
						continue;
					s = null;
					// An entry with the same name as the last overlay added is skipped, so among
					// consecutive entries sharing a name the first that yields text wins.
					if (tot.name != lastname)
					{
                        try
                        {
						    DO.GetS(tot.m_group, tot.m_element, tot.m_index, ref s);
                            int lastdot = s.LastIndexOf(".");
                            double dummy;
                            // Numeric text with more than three decimals is cut to three:
                            // "12.345678" becomes "12.345". Entries with an operation combine with
                            // a second tag and are formatted with three decimals: "2" * "1.5"
                            // gives "3.000". A missing second tag, or any exception, leaves the
                            // text empty.
                            if (tot.operation.Length == 0 && lastdot > 0 && s.Length > lastdot + 4 && double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out dummy))
                                s = s.Substring(0, lastdot + 4);
                            if (tot.operation == "+" || tot.operation == "-" || tot.operation == "*")
                            {
                                string s2 = "";
                                if (DO.GetS(tot.m_group2, tot.m_element2, tot.m_index2, ref s2))
                                {
                                    float v1 = Image.atof(s);
                                    float v2 = Image.atof(s2);
                                    float v3;
                                    switch (tot.operation)
                                    {
                                        case "+":
                                            v3 = v1 + v2;
                                            break;
                                        case "*":
                                            v3 = v1*v2;
                                            break;
                                        case "-":
                                            v3 = v1-v2;
                                            break;
                                        default:
                                            v3 = v1;
                                            break;
                                    }
                                    s = v3.ToString("F3");
                                }
                                else
                                    s = "";
                            }
                        }
                        catch
                        {
                            s = "";
                        }
						if (s.Length > 0)
						{
							t = new TextOverlay(s, tot.prefix, tot.suffix, tot.m_position, tot.name);
						}
						else if (tot.prefix.Contains("%i")) // keep the image index overlay even if blank
						{
							string pref = tot.prefix;
							t = new TextOverlay("", pref, tot.suffix, tot.m_position, tot.name);
						}
						else if (tot.prefix.Contains("%r") && ratio > 0) // keep the image ratio overlay even if blank
						{
							string pref = tot.prefix;
							pref = pref.Replace("%r", ratio.ToString());
							t = new TextOverlay("", pref, tot.suffix, tot.m_position, tot.name);
						}
                        if (t != null)
                            t.level = tot.level;
						// Entries with a non-empty append value start a group. Following entries
						// named by that value are added to the group's overlay instead of the
						// list, and the group ends once an added entry has no append value.
						if (lastappend == tot.name && append != null)
						{
							if (t != null)
							{
								append.Add(t);
								t = null;
								if (tot.append == "")
									append = null;
							}
						}
						if (tot.append != "")
						{
							if (lastappend == "")
								append = t;
							lastappend = tot.append;
						}
						else
							lastappend = "";
						if (t != null)
						{
							TextOverlays.Add(t);
							lastname = tot.name;
						}
						t = null;
					}
				}
			}
		}
		#endregion

		#region methods to manipulate the image in bitmap form
		public object GetCurrentOwner()
		{
			Presentation p = this.current_presentation;
			if (p != null)
				return p.Tag;
			return null;
		}
		/// <summary>
		/// Gives owner v a presentation, reusing its own or cloning the current one. A current
		/// presentation that is marked deleted, or empty (except for waveform and GSPS types), is
		/// disposed and removed first. PDF views start with no bitmap.
		/// </summary>
		public void AddView(object v)
		{
			Presentation np = find_presentation(v);
			if (np == null)
				np = new Presentation(v, this.current_presentation, this);
            if (this.current_presentation != null)
			{
				if (current_presentation.deleted || ((m_sop_type != SOPType.SOP_WAVEFORM && 
                    m_sop_type != SOPType.SOP_GSPS) && current_presentation.IsEmpty()))
				{
					current_presentation.Dispose();
					try { this.Presentations.Remove(current_presentation); } catch {}
				}
			}
			if (m_sop_type == SOPType.SOP_PDF)
			{
				if (np.bm != null)
					np.bm.Dispose();
				np.bm = null;
			}
			this.Presentations.Add(np);
		}
		public void RemoveView(object v)
		{
			Presentation p = this.find_presentation(v);
			if (p != null)
				this.Presentations.Remove(p);
		}
		/// <summary>
		/// Clamps the stored index to the list. An empty list gives null with the index reset to 0,
		/// and any exception also gives null.
		/// </summary>
		private Presentation current_presentation
		{
			get
			{
				if (current_presentation_id >= Presentations.Count)
					current_presentation_id = Presentations.Count-1;
				try
				{
					if (current_presentation_id >= 0)
						return (Presentation)Presentations[current_presentation_id];
					else
					{
						current_presentation_id = 0;
						if (Presentations.Count > 0)
							return (Presentation)Presentations[0];
						return null;
                    }
				}
				catch {return null;}
			}
		}
		/// <summary>
		/// Matches owners by reference; a null owner or no match gives null.
		/// </summary>
		public Presentation find_presentation(object v)
		{
			try
			{
				if (v != null)
				{
					for (int i = 0; i < Presentations.Count; i++)
					{
						if (Presentations[i] != null && ((Presentation)Presentations[i]).Tag == v)
						{
							return (Presentation)Presentations[i];
						}
					}
				}
				return null;
			}
			catch{return null;}
		}
		/// <summary>
		/// An owner with no presentation gives 0, so SetPresentation then selects the first
		/// presentation.
		/// </summary>
		private int find_presentation_id(object v)
		{
			if (v != null)
			{
				for (int i = 0; i < Presentations.Count; i++)
				{
					if (((Presentation)Presentations[i]).Tag == v)
					{
						return i;
					}
				}
			}
			return 0;
		}
		public void SetPresentation(object v)
		{
			lock (Presentations.SyncRoot)
			{
				current_presentation_id = find_presentation_id(v);
			}
		}
		/// <summary>
		/// Returns -1 when v has no presentation, by catching the null dereference.
		/// </summary>
		public int m_window2(object v)
		{
			try
			{
				return this.find_presentation(v).m_window;
			}
			catch {return -1;}
		}
		/// <summary>
		/// Window, level, autowl, invert, transform, orientation and bitmap are all stored per
		/// view. Getters on an Image with no presentations return defaults, and setters do nothing.
		/// </summary>
		public int m_window
		{
			get
			{
				if (Presentations.Count > 0)
					return this.current_presentation.m_window;
				return -1;
			}
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.m_window = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		public int m_level
		{
			get
			{
				if (Presentations.Count > 0)
					return this.current_presentation.m_level;
				return -1;
			}
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.m_level = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		public bool m_autowl
		{
			get { return Presentations.Count > 0 && this.current_presentation.m_autowl; }
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.m_autowl = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		public bool m_invert
		{
			get { return Presentations.Count > 0 && this.current_presentation.m_invert; }
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.m_invert = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}

		public RotateFlipType m_transform
		{
			get
			{
				if (Presentations.Count > 0)
					return this.current_presentation.m_transform;
				return RotateFlipType.RotateNoneFlipNone;
			}
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.m_transform = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		/// <summary>
		/// Reads options.xml on every call. Returns the trimmed text of the first node matching the
		/// XPath, or null when the file, the node or the parse is missing.
		/// </summary>
		public string GetClientOption(string option_string)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml") == false)
					return null;
				doc.Load(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml");
				XmlNode node = doc.DocumentElement.SelectSingleNode(option_string);
				if (node != null)
					return node.InnerText.Trim();
			}
			catch {}
			return null;
		}
		/// <summary>
		/// True only when SkipPrivateGroups reads exactly "YES", or when the options file does not
		/// exist. A missing node throws and is caught, giving false.
		/// </summary>
		public bool GetClientOptions()
		{
			bool retVal = false;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml") == false)
					return true;
				doc.Load(System.Windows.Forms.Application.StartupPath+"\\config\\options.xml");
				XmlNode node = doc.DocumentElement.SelectSingleNode("//General/SkipPrivateGroups");
				if (node.InnerText.Trim() == "YES")
					retVal = true;
			}
			catch {}
			return retVal;
		}
        public Orientation orientation
		{
			get
			{
				if (Presentations.Count > 0)
					return this.current_presentation.orientation;
				return null;
			}
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.orientation = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		public Bitmap bm
		{
			get
			{
				if (Presentations.Count > 0)
					return this.current_presentation.bm;
				return null;
			}
			set
			{
				if (Presentations.Count > 0)
				{
					Presentation p = this.current_presentation;
					p.bm = value;
					Presentations[this.current_presentation_id] = p;
				}
			}
		}
		/// <summary>
		/// Disposes the bitmap of every Image in the owning viewport; each Image releases the
		/// bitmap of its own current presentation.
		/// </summary>
		public void CleanupPresentation()
		{
			Viewport vp = (Viewport)this.current_presentation.Tag;
			if (vp != null)
			{
				for (int i = 0; i < vp.imgs.Count; i++)
				{
					Image ii = (Image)vp.imgs[i];
					if (ii.bm != null)
						ii.bm.Dispose();
					ii.bm = null;
				}
			}
		}
		/// <summary>
		/// Palette images map to RGB byte because Load expands them to RGB. Single-sample data map
		/// by bits allocated and pixel representation. Three samples map to YCbCr byte for any
		/// YBR_FULL label and to an RGB type otherwise. Any other sample count gives PT_UNKNOWN.
		/// </summary>
		PixelType GetType(int samples_per_pixel, int bits_allocated, string photo_interpretation, int pixel_representation)
		{
			if (photo_interpretation.ToUpper().StartsWith("PALETTE") == true)
				return PixelType.PT_RGB_BYTE;
			else if (samples_per_pixel == 1)
			{
				if (bits_allocated > 8)
				{
					if (pixel_representation != 0)
						return PixelType.PT_GRAY_SHORT;
					else
						return PixelType.PT_GRAY_USHORT;
				}
				else
					return PixelType.PT_GRAY_BYTE;
			}
			else if (samples_per_pixel == 3)
			{
				if (photo_interpretation.ToUpper().StartsWith("RGB") == true)
				{
					if (bits_allocated > 8)
						return PixelType.PT_RGB_WORD;
					else
						return PixelType.PT_RGB_BYTE;
				}
				else if (photo_interpretation.ToUpper().StartsWith("YBR_FULL") == true)
				{
					return PixelType.PT_YCbCr_BYTE;
				}
				else
				{
					if (bits_allocated > 8)
						return PixelType.PT_RGB_WORD;
					else
						return PixelType.PT_RGB_BYTE;
				}
			}
			return PixelType.PT_UNKNOWN;
		}

		/// <summary>
		/// Bytes per sample: 1 for the byte types, 2 for every other type including PT_UNKNOWN.
		/// </summary>
		private int bpp
		{
			get
			{
				if (m_type == PixelType.PT_GRAY_BYTE ||
					m_type == PixelType.PT_RGB_BYTE || 
					m_type == PixelType.PT_YCbCr_BYTE)
					return 1;
				else
					return 2;
			}
		}
        /// <summary>
        /// Samples per pixel: 1 for the gray types, 3 for every other type including PT_UNKNOWN.
        /// </summary>
        public int spp
        {
            get
            {
				if (m_type == PixelType.PT_GRAY_BYTE ||
					m_type == PixelType.PT_GRAY_SHORT ||
					m_type == PixelType.PT_GRAY_USHORT)
					return 1;
				else
					return 3;
			}
		}

        public void DrawOrientationLabels(Graphics g, Font f, Rectangle clientRect, Viewport v)
        {
            PointF[] arrowpts = new PointF[9];
            // Labels are drawn 5 points larger than the passed font; this temporary font is
            // disposed at the end.
            Font f1 = new Font(f.FontFamily, f.Size+5);
            if (orientation != null)
            {
                TextOverlay t1 = new TextOverlay(orientation.LeftLabel, "",
                    "", Position.OVL_MID_LEFT);
                TextOverlay t2 = new TextOverlay(orientation.TopLabel,
                    Position.OVL_TOP_MIDDLE);
                t1.Draw(g, f1, Brushes.Black, Brushes.White, clientRect, arrowpts);
                t2.Draw(g, f1, Brushes.Black, Brushes.White, clientRect, arrowpts);
            }
            f1.Dispose();
        }
        public void DrawLines(Graphics g, Font f, Viewport v, int cell_index)
        {
            foreach (Overlay o in MeasureOverlays)
                o.Draw(g, v, f, cell_index);
        }
        /// <summary>
        /// The caliper is drawn only when the viewport yields a positive vertical spacing.
        /// </summary>
        public void DrawCaliper(Graphics g, Font f, Viewport v, int cell_index, Rectangle cr)
        {
            CaliperOverlay caliper = new CaliperOverlay(v, cell_index);
            if (caliper.v_spacing > 0f)
                caliper.Draw(g, f, v, cell_index, cr);
        }
        /// <summary>
        /// Draws the annotations of every GSPS object held by the viewport over the displayed
        /// image. An empty UID selection means all GSPS apply, otherwise only the selected ones.
        /// Each may also apply its own window/level. Annotations referencing another instance, or
        /// another 1-based frame, are skipped. Coordinates are mapped through the same mammography
        /// flip SetImageParams derives, so they line up with the flipped display.
        /// </summary>
        public void DrawGSPSOverlays(Graphics g, Font f, Rectangle clientRect, Viewport v, int cell_index)
        {
            string uid = null;
            v.img.DO.GetS(0x0008, 0x0018, ref uid);
            for (int i = 0; i < v.gsps.Count; i++)
            {
                Image img = (Image)v.gsps[i];
                
                if (img.DO != null)
                {
                    string cuid = null;
                    img.DO.GetS(0x0008, 0x0018, ref cuid);
                    if (!v.gspsUIDs.Contains(cuid) && v.gspsUIDs.Count > 0)
                        continue;
                    TagValue annotimgtv = img.DO.GetVR(0x0008, 0x1115);
                    if (v.allowDrawGSPSWL)
                        DrawGSPSwl(v, img);
                    string modal = "";
                    RotateFlipType gsps_transform = RotateFlipType.RotateNoneFlipNone;
                    if (v.img.DO != null)
                        v.img.DO.GetS(0x0008, 0x0060, ref modal);
                    // The mammography flip is worked out from the displayed image's header with
                    // the same rules as in SetImageParams, but kept local so the image itself is
                    // not transformed again.
                    if (modal.ToUpper() == "MG")
                    {
                        string s = "";
                        if (!v.img.DO.GetS(0x0020, 0x0062, ref s))
                            v.img.DO.GetS(0x0020, 0x0060, ref s);
                        string s1 = null, s2 = null;
                        v.img.DO.GetS(0x0020, 0x0020, 0, ref s1);
                        v.img.DO.GetS(0x0020, 0x0020, 1, ref s2);
                        bool inches = false;
                        if (s.Length == 0)
                            inches = true;
                        string manu = "";
                        if (v.img.DO.GetS(0x0008, 0x1090, ref manu))
                        {
                            if (manu.ToLower().Contains("selenia"))
                                inches = true;
                        }
                        if (s.ToUpper().StartsWith("L"))
                        {
                            if (s1.Contains("P") && (inches == true || !s2.Contains("L")))
                            {
                                gsps_transform = RotateFlipType.RotateNoneFlipX;
                            }
                        }
                        else if (s.ToUpper().StartsWith("R"))
                        {
                            if (s1.Contains("A"))
                            {
                                if (inches == true || !s2.Contains("R"))
                                {
                                    gsps_transform = RotateFlipType.RotateNoneFlipX;
                                }
                            }
                        }
                        if (s.Trim().Length > 0)
                        {
                            if (s2.Contains("H") || s2.Trim() == s.Trim())
                            {
                                gsps_transform = RotateFlipType.Rotate180FlipX;
                            }
                        }
                    }
                    annotimgtv = img.DO.GetVR(0x0070, 0x0001);
                    if (annotimgtv != null)
                    {
                        TagList tl = annotimgtv.GetTagList();
                        for (int j = 0; j < tl.Count; j++)
                        {
                            DicomObject imgann = (DicomObject)tl.GetTag(j).Value;
                            TagValue tvd = imgann.GetVR(0x0008, 0x1140);
                            if (tvd != null)
                            {
                                string referuid = null;
                                string framenum = null;
                                DicomObject imgseq = (DicomObject)tvd.GetTagList().GetTag(0).Value;
                                imgseq.GetS(0x0008, 0x1155, ref referuid);
                                imgseq.GetS(0x0008, 0x1160, ref framenum);
                                if (!string.IsNullOrEmpty(framenum) && Image.atoi(framenum) != v.img.frame_index+1)
                                    continue;
                                if (referuid != uid)
                                    continue;
                            }
                            TagValue textobjects = imgann.GetVR(0x0070, 0x0008);
                            if (textobjects != null)
                            {
                                TagList gs = textobjects.GetTagList();
                                for (int k = 0; k < gs.Count; k++)
                                {
                                    DicomObject anntext = (DicomObject)gs.GetTag(k).Value;
                                    PointF anchor_pt = new PointF(-1, -1);
                                    string b_o = "";
                                    RectangleOverlay bounding_box = null;
                                    float [] rectpts = new float[4];
                                    // A bounding box (0070,0010/0011) gives the text rectangle.
                                    // DISPLAY units are fractions of the image size: 0.25 of a
                                    // 512-wide image is 128.
                                    if (anntext.GetF(0x0070, 0x0010, 0, ref rectpts[0]) &&
                                        anntext.GetF(0x0070, 0x0010, 1, ref rectpts[1]) &&
                                        anntext.GetF(0x0070, 0x0011, 0, ref rectpts[2]) &&
                                        anntext.GetF(0x0070, 0x0011, 1, ref rectpts[3]))
                                    {
                                        anntext.GetS(0x0070, 0x0003, ref b_o);
                                        if (b_o.ToLower().Trim() == "display")
                                        {
                                            for (int a = 0; a < rectpts.Length; a += 2)
                                            {
                                                rectpts[a] *= m_width;
                                                rectpts[a+1] *= m_height;
                                            }
                                        }
                                        anchor_pt = new PointF(rectpts[0], rectpts[1]);
                                        bounding_box = new RectangleOverlay();
                                        bounding_box.points = rectpts;
                                    }

                                    PolylineOverlay leader_line = null;
                                    string ch = null;
                                    float textpoint_x = 0;
                                    float textpoint_y = 0;
                                    anntext.GetS(0x0070, 0x0006, ref ch);
                                    // Without an anchor point the text is placed at the box
                                    // corner. With one, DISPLAY units are scaled likewise, and a
                                    // "Y" anchor visibility starts a leader line from it when a
                                    // box exists.
                                    if (!anntext.GetF(0x0070, 0x0014, 0, ref textpoint_x) ||
                                        !anntext.GetF(0x0070, 0x0014, 1, ref textpoint_y))
                                    {
                                        textpoint_x = rectpts[0];
                                        textpoint_y = rectpts[1];
                                    }
                                    else
                                    {
                                        anntext.GetS(0x0070, 0x0004, ref b_o);
                                        if (b_o.ToLower().Trim() == "display")
                                        {
                                            textpoint_x *= m_width;
                                            textpoint_y *= m_height;
                                        }
                                        string leader = "";
                                        anntext.GetS(0x0070, 0x0015, ref leader);
                                        if (leader.Trim().ToLower() == "y" && anchor_pt != new PointF(-1, -1))
                                        {
                                            leader_line = new PolylineOverlay();
                                            leader_line.points = new float[4];
                                            leader_line.points[0] = textpoint_x;
                                            leader_line.points[1] = textpoint_y;
                                        }
                                    }
                                    if (anchor_pt == new PointF(-1, -1))
                                    {
                                        anchor_pt = new PointF(textpoint_x, textpoint_y);
                                    }
                                    PointF [] arrowpts = new PointF[10];
                                    Rectangle r = clientRect;
                                    // With a box the text fills the box. Otherwise the anchor is
                                    // mapped to image and then display coordinates, and the
                                    // rectangle runs from there to the client area's edge.
                                    if (bounding_box != null) // using bounding box
                                    {
                                        r = bounding_box.get_rect(v, cell_index);
                                    }
                                    else
                                    {
                                        Point p;
                                        if (gsps_transform == RotateFlipType.RotateNoneFlipX)
                                            p = DisplayToImage((int)(m_width - textpoint_x),
												(int)anchor_pt.Y, cell_index, this.m_orig_transform, 
												v, m_width, m_height);
                                        else if (gsps_transform == RotateFlipType.Rotate180FlipX)
                                            p = DisplayToImage((int)textpoint_x, m_height - (int)anchor_pt.Y, cell_index, m_orig_transform, v, m_width, m_height);
                                        else
                                            p = DisplayToImage((int)textpoint_x,
												(int)anchor_pt.Y, cell_index, this.m_orig_transform, 
												v, m_width, m_height);
                                        Point newp = v.ImageToDisplay(new Point(p.X, p.Y), cell_index);
                                        r.X = newp.X;
                                        r.Y = newp.Y;
                                        r.Width = clientRect.Width - r.X;
                                        r.Height = clientRect.Height - r.Y;
                                    }
                                    TextOverlay txt = new TextOverlay(ch, new Point(r.X, r.Y));
                                    txt.Draw(g, f, Brushes.Black, Brushes.White, r, arrowpts);
                                    // The leader line ends at the text's horizontal middle.
                                    // Vertically it ends at the top edge when the text is below
                                    // the anchor, the bottom edge when above, and the middle
                                    // otherwise. The end is converted back to image coordinates
                                    // because the polyline draws from image coordinates.
                                    if (leader_line != null && bounding_box != null)
                                    {
                                        SizeF text_size = g.MeasureString(ch, f);
                                        leader_line.points[2] = r.X + text_size.Width/2;
                                        if (r.Y > leader_line.points[1])
                                        {
                                            leader_line.points[3] = r.Y;
                                        }
                                        else if (r.Y +text_size.Height < leader_line.points[1])
                                        {
                                            leader_line.points[3] = r.Y+text_size.Height;
                                        }
                                        else
                                        {
                                            leader_line.points[3] = r.Y + text_size.Height/2;
                                        }
                                        Point p = v.DisplayToImage(new Point((int)leader_line.points[2], (int)leader_line.points[3]), 
                                            cell_index);
                                        leader_line.points[2] = p.X;
                                        leader_line.points[3] = p.Y;
                                        leader_line.Draw(g, v, f, cell_index);
                                    }
                                }
                            }
                            TagValue graphicobjects = imgann.GetVR(0x0070, 0x0009);
                            if (graphicobjects != null)
                            {
                                TagList gs = graphicobjects.GetTagList();
                                for (int k = 0; k < gs.Count; k++)
                                {
                                    DicomObject annt = (DicomObject)gs.GetTag(k).Value;
                                    int size = annt.GetSize_ge(0x0070, 0x0022);
                                    float [] floats = new float[size];
                                    for (int l = 0; l < size; l++)
                                    {
                                        annt.GetF(0x0070, 0x0022, l, ref floats[l]);
                                    }
                                    string graphic_type = null;
                                    annt.GetS(0x0070, 0x0023, ref graphic_type);
                                    PolylineOverlay curve = null;
                                    if (graphic_type.ToLower().Trim() == "polyline")
                                        curve = new PolylineOverlay();
                                    else if (graphic_type.ToLower().Trim() == "ellipse")
                                        curve = new EllipseOverlay();
                                    else if (graphic_type.ToLower().Trim() == "interpolated")
                                        curve = new CurveOverlay();
                                    else if (graphic_type.ToLower().Trim() == "point")
                                        curve = new PolylineOverlay();
                                    else if (graphic_type.ToLower().Trim() == "circle")
                                    {
                                        curve = new EllipseOverlay();
                                        float dx = Math.Abs(floats[0] - floats[2]);
                                        float dy = Math.Abs(floats[1] - floats[3]);
                                        float radius = (float)Math.Sqrt(dx*dx + dy*dy);
                                        float cx = floats[0];
                                        float cy = floats[1];
                                        floats = new float[8];
                                        floats[0] = cx-radius;
                                        floats[2] = cx+radius;
                                        floats[1] = floats[3] = cy;
                                        floats[4] = floats[6] = cx;
                                        floats[5] = cy - radius;
                                        floats[7] = cy + radius;
                                    }
                                    string b_o = "";
                                    annt.GetS(0x0070, 0x0005, ref b_o);
                                    if (b_o.ToLower().Trim() == "display")
                                    {
                                        for (int a = 0; a < floats.Length; a += 2)
                                        {
                                            floats[a] *= m_width;
                                            floats[a+1] *= m_height;
                                        }
                                    }
                                    curve.points = floats;
                                    string fill = "";
                                    annt.GetS(0x0070, 0x0024, ref fill);
                                    if (fill.ToLower().Trim() == "y")
                                    {
                                        curve.fill = true;
                                    }
                                    // The display points are used only for their count; every
                                    // entry is then replaced by the flipped and transformed image
                                    // coordinates before drawing.
                                    Point [] curve_points = curve.GetDisplayPoints(v, cell_index);
                                    float [] floats1 = new float[curve_points.Length*2];
                                    for (int a1 = 0; a1 < curve_points.Length*2; a1 += 2)
                                    {
                                        if (gsps_transform == RotateFlipType.RotateNoneFlipX)
                                            curve_points[a1/2] = DisplayToImage(
												m_width - (int)floats[a1], (int)floats[a1+1], cell_index,
												m_orig_transform, v, m_width, m_height);
                                        else if (gsps_transform == RotateFlipType.Rotate180FlipX)
                                            curve_points[a1/2] = DisplayToImage(
												(int)floats[a1], m_height - (int)floats[a1+1], cell_index,
												m_orig_transform, v, m_width, m_height);
                                        else
                                            curve_points[a1/2] = DisplayToImage(
												(int)floats[a1], (int)floats[a1+1], cell_index,
												m_orig_transform, v, m_width, m_height);
                                        floats1[a1] = curve_points[a1/2].X;
                                        floats1[a1+1] = curve_points[a1/2].Y;
                                    }
                                    curve.points = floats1;
                                    curve.Draw(g, v, f, cell_index);
                                }
                            }
                        }
                    }                    
                }
            }
        }
        /// <summary>
        /// Maps a point through a RotateFlipType, swapping width and height first for quarter
        /// turns. For example, with width 512 and height 256 under Rotate90FlipNone, (10,20)
        /// becomes (20,502).
        /// </summary>
        public Point DisplayToImage(int newx, int newy, int cell_index, RotateFlipType transform, Viewport v, int width, int height)
        {
            Point p = new Point();
            int tmp;
            int rot_w = width;
            int rot_h = height;

            // Figure out if the transform of the points is needed
            // Only consider 90 degree rotations
            if (transform == RotateFlipType.Rotate270FlipNone ||
                transform == RotateFlipType.Rotate90FlipNone ||
                transform == RotateFlipType.Rotate90FlipX ||
                transform == RotateFlipType.Rotate270FlipX)
            {
                // Temp is used as a width/height swap
                tmp = rot_h;
                rot_h = rot_w;
                rot_w = tmp;
            }

            // transform to match the image orientation state
            switch (transform)
            {
                case RotateFlipType.RotateNoneFlipX:
                    newx = rot_w - newx;
                    break;
                case RotateFlipType.Rotate180FlipX:
                    newy = rot_h - newy;
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    newx = rot_w - newx;
                    newy = rot_h - newy;
                    break;
                case RotateFlipType.Rotate90FlipNone:
                    // Swap height and width and re-calculate
                    tmp = newx;
                    newx = newy;
                    newy = rot_h - tmp;
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    // Swap height and width and re-calculate
                    tmp = newx;
                    newx = rot_w - newy; // Width used instead of height because dims are swapped
                    newy = tmp;
                    break;
                case RotateFlipType.Rotate90FlipX:
                    // Swap height and width and re-calculate
                    tmp = newx;
                    newx = newy;
                    newy = tmp;
                    break;
                case RotateFlipType.Rotate270FlipX:
                    // Swap height and width and re-calculate
                    tmp = newx;
                    newx = rot_w - newy; // Width used instead of height because dims are swapped
                    newy = rot_h - tmp; // Width used instead of height because dims are swapped
                    break;
                case RotateFlipType.RotateNoneFlipNone:
                default:
                    break;
            }

            p.X = newx;
            p.Y = newy;
            return p;
        }
        /// <summary>
        /// Applies a GSPS softcopy VOI item (0028,3110) that references the displayed instance, and
        /// its frame when the image is multiframe; in a multiframe image, items without a frame
        /// number are skipped. The values are converted with the image's rescale, where an empty or
        /// "0" slope counts as 1. Only when they differ from the current window/level is the bitmap
        /// rebuilt and the view repainted. For example, 400/40 with intercept -1024 gives 400/1064.
        /// </summary>
        private void DrawGSPSwl(Viewport v, Image img)
        {
            string uid = null;
            v.img.DO.GetS(0x0008, 0x0018, ref uid);

            string refuid = null;
            string framenum = null;
            int orig_frame = frame_index+1;

            TagValue annotimgtv = img.DO.GetVR(0x0028, 0x3110);
            string rwindow = null;
            string rlevel = null;
            string r_intercept = null;
            string r_slope = null;

            if (annotimgtv != null)
            {
                TagList tl = annotimgtv.GetTagList();
                for (int j = 0; j < tl.Count; j++)
                {
                    DicomObject wlann = (DicomObject)tl.GetTag(j).Value;
                    TagValue tvd = wlann.GetVR(0x0008, 0x1140);
                    if (tvd == null)
                        continue;
                    DicomObject imgseq = (DicomObject)tvd.GetTagList().GetTag(0).Value;
                    imgseq.GetS(0x0008, 0x1155, ref refuid);
                    imgseq.GetS(0x0008, 0x1160, ref framenum);

                    string numframes = "1";
                    v.img.DO.GetS(0x0028, 0x0008, ref numframes);
                    if (Image.atoi(numframes) > 1 && string.IsNullOrEmpty(framenum))
                        continue;
                    if (refuid != uid)
                        continue;
                    if (Image.atoi(numframes) > 1 && orig_frame != Image.atoi(framenum))
                        continue;
                    wlann.GetS(0x0028, 0x1050, ref rlevel);
                    wlann.GetS(0x0028, 0x1051, ref rwindow);
                    // An applicable item with neither value ends the search without changing
                    // anything.
                    if (rwindow == "" && rlevel == "")
                        return;
                    v.img.SetPresentation(v);
                    v.img.DO.GetS(0x0028, 0x1052, ref r_intercept);
                    v.img.DO.GetS(0x0028, 0x1053, ref r_slope);
                    if (string.IsNullOrEmpty(r_slope) || r_slope.Equals("0"))
                        r_slope = "1";
                    int wg = (int)Math.Round((atoi(rwindow) / atof(r_slope)));
                    int lv = (int)Math.Round(((atoi(rlevel)-atoi(r_intercept)) / atof(r_slope)));
                    if (v.img.m_window != wg || v.img.m_level != lv)
                    {
                        SetWindowLevel(rwindow, rlevel, r_intercept, r_slope);
				    	this.bm = GetBitmap(m_window, m_level, true);
					    Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the fixed overlays and then the header text overlays up to the viewport's overlay
        /// level. W/L is shown in modality units: stored 400/1064 with slope 1 and intercept -1024
        /// shows "400/40", with two decimals when the slope is below 0.01. Zoom is the cell width
        /// over the image width: 256 over 512 shows "0.50:1".
        /// </summary>
        public void DrawTextOverlays(Graphics g, Font f, Rectangle clientRect, Viewport v, int cell_index)
        {
            PointF[] arrowpts = new PointF[9];
            if (this.spp == 1)
            {
            	float window = m_window * m_rescale_slope;
            	float level = m_level * m_rescale_slope + m_rescale_intercept;
            	TextOverlay wl;
            	if (m_rescale_slope < 0.01)
            	    wl = new TextOverlay(window.ToString("F2") + "/" + level.ToString("F2"), "W/L: ", "", Position.OVL_BOTTOM_RIGHT);
            	else
            	    wl = new TextOverlay(((int)(window)).ToString() + "/" + ((int)(level)).ToString(), "W/L: ", "", Position.OVL_BOTTOM_RIGHT);
                // For right-sided images in a viewport that does not centre the image, these
                // labels are mirrored to the other side.
                if (v.CenterImage == false && v.img != null && v.img.image_laterality == "R")
                    wl.Flip();
                wl.Draw(g, f, Brushes.Black, Brushes.White, clientRect, arrowpts);
            }
            if (v.img.m_sop_type != Image.SOPType.SOP_SR)
            {
                TextOverlay zm = new TextOverlay(((float)v.cells[0].Width / m_width).ToString("F2") + ":1", "Zoom: ", "", Position.OVL_BOTTOM_RIGHT);
                if (v.CenterImage == false && v.img != null && v.img.image_laterality == "R")
                    zm.Flip();
                zm.Draw(g, f, Brushes.Black, Brushes.White, clientRect, arrowpts);
            }
            if (v.LinkedMode)
            {
                TextOverlay link = new TextOverlay("Linked", Position.OVL_BOTTOM_LEFT);
                link.Draw(g, f, Brushes.Black, Brushes.White, clientRect, arrowpts);
            }
            foreach (TextOverlay p in TextOverlays)
            {
                if (p.level <= v.OverlayLevel)
                {
                    bool replaced = false;
                    string old = p.m_value;
                    // %n becomes the image count and %i the 1-based position, zero-padded to the
                    // count's digits: image 5 of 120 shows "005". While loading is pending, the
                    // text after %i is cut for this draw and restored afterwards.
                    if (p.m_value.Contains("%i"))
                    {
                        string total = v.imgs.Count.ToString();
                        int index1 = p.m_value.IndexOf("%i");
                        if (v.isLoadingPending())
                        {
                            p.m_value = p.m_value.Remove(index1 + "%i".Length);
                            replaced = true;
                        }
                        else
                            p.m_value = p.m_value.Replace("%n", total);
                        p.m_value = p.m_value.Replace("%i", String.Format(
                            "{0:D" + total.Length + "}", (v.index+1+cell_index)));
                    }
                    p.Draw(g, f, Brushes.Black, Brushes.White, clientRect, arrowpts);
                    if (replaced)
                        p.m_value = old;
                }
            }
        }
        private float get_planes_vector(float[] plane1, float[] plane2)
        {
            float res = 0;
            for (int i = 0; i < 3; i++)
            {
                res += plane1[i]*plane2[i];
            }
            return res;
        }
        /// <summary>
        /// Cross product of the column vector (values 3 to 5) with the row vector (values 0 to 2).
        /// For example, row (1,0,0) and column (0,1,0) give (0,0,-1).
        /// </summary>
        private float[] get_normal_plane(float[] tuples)
        {
            float[] xyz = new float[3];
            float[] rxyz = new float[3];
            float[] cxyz = new float[3];
            Array.Copy(tuples, 0, rxyz, 0, 3);
            Array.Copy(tuples, 3, cxyz, 0, 3);
            xyz[0] = cxyz[1]*rxyz[2]-cxyz[2]*rxyz[1];
		    xyz[1] = rxyz[0]*cxyz[2]-cxyz[0]*rxyz[2];
		    xyz[2] = cxyz[0]*rxyz[1]-rxyz[0]*cxyz[1];
            return xyz;
        }
        /// <summary>
        /// Absolute dot product: 1 for parallel unit normals, 0 for perpendicular ones.
        /// </summary>
        private float get_planes_product(float[] p1, float[] p2)
        {
            float res = 0;
            for (int i = 0; i < p1.Length; i++)
            {
                res += p1[i]*p2[i];
            }
            return Math.Abs(res);
        }
        /// <summary>
        /// Re-expresses a point in the reference plane's axes: row, column and normal components.
        /// </summary>
        private void rotateImage(ref float locx, ref float locy, ref float locz, 
            float[] tuples, float[] norm_scout)
        {
            float x = tuples[0]*locx+tuples[1]*locy+tuples[2]*locz;
            float y = tuples[3]*locx+tuples[4]*locy+tuples[5]*locz;
            float z = norm_scout[0]*locx+norm_scout[1]*locy+norm_scout[2]*locz;
            locx = x;
            locy = y;
            locz = z;
        }
        /// <summary>
        /// Projects the plane of scoutDO into refDO's pixel grid. It takes the midpoints of the
        /// four edges of the scoutDO image in patient space and moves them into the reference
        /// frame, dividing x by the column spacing and y by the row spacing. Of the two
        /// opposite-midpoint pairs, the one farther apart after projection is returned as the
        /// intersection line.
        /// </summary>
        private Point[] GetScoutLine(DicomObject scoutDO, DicomObject refDO)
        {
            string val = null;
            float[] ScoutOR = new float[6];
            float[] RefOR = new float[6];
            for (int i = 0; i < 6; i++)
            {
                scoutDO.GetS(0x0020, 0x0037, i, ref val);
                ScoutOR[i] = atof(val);
                refDO.GetS(0x0020, 0x0037, i, ref val);
                RefOR[i] = atof(val);
            }
            get_normal_plane(ScoutOR);
            float[] NormalDCS = get_normal_plane(RefOR);

            float[] ScoutIPP = new float[3];
            float[] RefIPP = new float[3];
            for (int i = 0; i < 3; i++)
            {
                scoutDO.GetS(0x0020, 0x0032, i, ref val);
                ScoutIPP[i] = atof(val);
                refDO.GetS(0x0020, 0x0032, i, ref val);
                RefIPP[i] = atof(val);
            }
            int Scoutrows = 0, Scoutcolumns = 0;
            scoutDO.GetI(0x0028, 0x0010, ref Scoutrows);
            scoutDO.GetI(0x0028, 0x0011, ref Scoutcolumns);
            float[] ScoutPS = new float[2];
            float[] RefPS = new float[2];
            for (int i = 0; i < 2; i++)
            {
                scoutDO.GetS(0x0028, 0x0030, i, ref val);
                ScoutPS[i] = atof(val);
                refDO.GetS(0x0028, 0x0030, i, ref val);
                RefPS[i] = atof(val);
            }
            float ScoutWidth = Scoutcolumns*ScoutPS[0];
            float ScoutHeight = Scoutrows*ScoutPS[1];
            float[] m_x = new float[4];
            float[] m_y = new float[4];
            float[] m_z = new float[4];
            int[] ScoutCoordx = new int[4];
            int[] ScoutCoordy = new int[4];
            m_x[0] = ScoutIPP[0]+ScoutOR[0]*ScoutWidth/2;
            m_y[0] = ScoutIPP[1]+ScoutOR[1]*ScoutWidth/2;
            m_z[0] = ScoutIPP[2]+ScoutOR[2]*ScoutWidth/2;
            m_x[1] = ScoutIPP[0]+ScoutOR[0]*ScoutWidth + ScoutOR[3]*ScoutHeight/2;
            m_y[1] = ScoutIPP[1]+ScoutOR[1]*ScoutWidth + ScoutOR[4]*ScoutHeight/2;
            m_z[1] = ScoutIPP[2]+ScoutOR[2]*ScoutWidth + ScoutOR[5]*ScoutHeight/2;
            m_x[2] = m_x[0]+ScoutOR[3]*ScoutHeight;
            m_y[2] = m_y[0]+ScoutOR[4]*ScoutHeight;
            m_z[2] = m_z[0]+ScoutOR[5]*ScoutHeight;
            m_x[3] = ScoutIPP[0]+ScoutOR[3]*ScoutHeight/2;
            m_y[3] = ScoutIPP[1]+ScoutOR[4]*ScoutHeight/2;
            m_z[3] = ScoutIPP[2]+ScoutOR[5]*ScoutHeight/2;

            m_x[0] -= RefIPP[0];
            m_y[0] -= RefIPP[1];
            m_z[0] -= RefIPP[2];
            m_x[1] -= RefIPP[0];
            m_y[1] -= RefIPP[1];
            m_z[1] -= RefIPP[2];
            m_x[2] -= RefIPP[0];
            m_y[2] -= RefIPP[1];
            m_z[2] -= RefIPP[2];
            m_x[3] -= RefIPP[0];
            m_y[3] -= RefIPP[1];
            m_z[3] -= RefIPP[2];

            rotateImage(ref m_x[0], ref m_y[0], ref m_z[0], RefOR, NormalDCS);
            rotateImage(ref m_x[1], ref m_y[1], ref m_z[1], RefOR, NormalDCS);
            rotateImage(ref m_x[2], ref m_y[2], ref m_z[2], RefOR, NormalDCS);
            rotateImage(ref m_x[3], ref m_y[3], ref m_z[3], RefOR, NormalDCS);

            ScoutCoordx[0] = (int)(m_x[0]/RefPS[1]+0.5);
            ScoutCoordy[0] = (int)(m_y[0]/RefPS[0]+0.5);
            ScoutCoordx[1] = (int)(m_x[1]/RefPS[1]+0.5);
            ScoutCoordy[1] = (int)(m_y[1]/RefPS[0]+0.5);
            ScoutCoordx[2] = (int)(m_x[2]/RefPS[1]+0.5);
            ScoutCoordy[2] = (int)(m_y[2]/RefPS[0]+0.5);
            ScoutCoordx[3] = (int)(m_x[3]/RefPS[1]+0.5);
            ScoutCoordy[3] = (int)(m_y[3]/RefPS[0]+0.5);

            int[] arrayd = new int[2];
            for (int i = 0; i < 2; i++)
            {
                arrayd[i] = (ScoutCoordy[i]-ScoutCoordy[i+2])*(ScoutCoordy[i]-ScoutCoordy[i+2])+(ScoutCoordx[i]-ScoutCoordx[i+2])*(ScoutCoordx[i]-ScoutCoordx[i+2]);
            }
            int offset = 0;
            // The pair running along the reference plane shrinks toward a point, so the longer
            // pair is the visible line.
            if (arrayd[1] > arrayd[0])
                offset = 1;
            Point[] retPts = new Point[2];
            for (int i = 0; i < 2; i++)
            {
                retPts[i].X = ScoutCoordx[offset+i*2];
                retPts[i].Y = ScoutCoordy[offset+i*2];
            }
            return retPts;
        }
        /// <summary>
        /// Draws in green where the viewport's scout reference slice crosses this image. Nothing is
        /// drawn without a scout reference or headers, for different frames of reference, or when
        /// the plane normals are close to parallel (absolute dot above 0.2). For example, axial and
        /// coronal normals give 0 and the line is drawn. Errors are ignored.
        /// </summary>
        public void DrawScoutLine(Graphics g, 
            Rectangle cr, Viewport v, int cell_index)
        {
            Overlay curve = new Overlay();
            if (v.ScoutRef == null)
                return;

            if (DO == null || v.ScoutRef.DO == null)
                return;
            string uid1 = null;
            string uid2 = null;
            string val = null;
            try
            {
                DO.GetS(0x0020, 0x0052, ref uid1);
                v.ScoutRef.DO.GetS(0x0020, 0x0052, ref uid2);

                if (uid1 != uid2)
                    return;

                float[] ScoutOR = new float[6];
                float[] RefOR = new float[6];
                for (int i = 0; i < 6; i++)
                {
                    DO.GetS(0x0020, 0x0037, i, ref val);
                    ScoutOR[i] = Image.atof(val);
                    v.ScoutRef.DO.GetS(0x0020, 0x0037, i, ref val);
                    RefOR[i] = Image.atof(val);
                }
                float[] NormalScout = get_normal_plane(ScoutOR);
                float[] NormalDCS = get_normal_plane(RefOR);
                if (get_planes_product(NormalScout, NormalDCS) > 0.2)
                    return;
                Point[] p = GetScoutLine(v.ScoutRef.DO, DO);
                curve.DrawLine(g, Pens.Green, Pens.Green, 
                    v.ImageToDisplay(p[0], cell_index), v.ImageToDisplay(p[1], cell_index));
            }
            catch {}
        }
        /// <summary>
        /// Non-mammography images get labels from their header; mammography images get a blank
        /// Orientation, and their flips are handled in SetImageParams.
        /// </summary>
        public void SetOrientationLabels()
        {
            string modality = "";
            if (this.DO != null)
                this.DO.GetS(0x0008, 0x0060, ref modality);
            if (modality.ToUpper() != "MG")
            {
                this.orientation = new Orientation(DO);
                return;
            }
            this.orientation = new Orientation();
        }
        /// <summary>
        /// Committed boxes are drawn first so boxes still being edited appear on top.
        /// </summary>
        public void DrawOverlays(Graphics g, Viewport v, int cell_index)
        {
            foreach (BoxOverlay o in this.BoxOverlaysCommitted)
            {
                o.Draw(g, v, cell_index);
            }
            foreach (BoxOverlay o in this.BoxOverlays)
            {
                o.Draw(g, v, cell_index);
            }
        }
        #endregion
	}
}
