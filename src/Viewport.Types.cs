using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;

namespace QCImage
{
    /// <summary>
    /// Handles 2d image display
    /// </summary>
    public partial class Viewport : PictureBox
    {
        #region Nested types

        #region ToolType enum
        /// <summary>
        /// Currently selected mouse tool type
        /// </summary>
        public enum ToolType
        {
            /// <summary>
            /// No tool, use this to prevent any mouse events
            /// </summary>
            TOOL_NONE = 0,
            /// <summary>
            /// W/L tool, alters the window width and the window level to adjust apparent contrast
            /// </summary>
            TOOL_WL,
            /// <summary>
            /// Zoom tool, zooms in and out of the image
            /// </summary>
            TOOL_ZOOM,
            /// <summary>
            /// Pan tool, moves the image around
            /// </summary>
            TOOL_PAN,
            /// <summary>
            /// Cine tool, easily changes the current frame number of the image using the mouse
            /// </summary>
            TOOL_CINE,
            /// <summary>
            /// Measurement tool for calculating the euclidian distance between two points on the image using a line
            /// </summary>
            TOOL_MEASURE_LINE,
            /// <summary>
            /// Measurement tool for creating and moving points of interest
            /// </summary>
            TOOL_MEASURE_POINT,
            /// <summary>Angle measurement tool, measures in degrees</summary>
            TOOL_MEASURE_ANGLE,
            /// <summary>
            /// Members after TOOL_NONE are numbered implicitly in declaration order. Inserting or
            /// reordering a member shifts the numeric value of every member after it.
            /// </summary>
            TOOL_MEASURE_COBBANGLE,
            TOOL_MEASURE_ROI,
			TOOL_MASK,
			TOOL_SHUTTER,
            TOOL_REASSIGN,
			TOOL_GLIFF
		}
        #endregion

        #region ProgressIndicator type
		/// <summary>Used to communicate progress events to the parent form.</summary>
		public partial class ProgressIndicator
		{
			/// <summary>Returns a 0-1 representation of the progress</summary>
			/// <returns>float value between 0 and 1</returns>
			public float Get()
			{ 
				// 1.0 is also what comes back if the computation throws, because the catch
				// discards the exception and leaves this default.
				float val = 1.0f;
				// When max equals min the range is empty and the division is skipped, so 1.0 is
				// returned. With min 0, max 200 and value 50 the result is 50/200 = 0.25.
				try { if (m_max != m_min) val = (float)(m_value-m_min)/(float)(m_max-m_min); } catch { }
				return val;
			}
		}
        #endregion

        #endregion

        #region Global delegates

        #region Event delegates
        /// <summary>
        /// These handlers carry only the sender, so listeners read any changed state back from the
        /// Viewport itself.
        /// </summary>
        public delegate void VPIndexChangedEventHandler(object sender);
        /// <summary>Occurs when the menu of a viewport is opened.</summary>
        public delegate void VPMenuOpening(Viewport v, System.ComponentModel.CancelEventArgs e);
        /// <summary>Callback when a menu item of a viewport is selected.</summary>
        /// <param name="v">Instance of Viewport.</param>
        /// <param name="menuItem">Name of the menu item.</param>
        /// <param name="extra">Extra data for the menu item.</param>
        public delegate void VPMenuItemCallback(object v, string menuItem, object extra);
        public delegate void VPImageLoadedEventHandler(object sender);
        public delegate void VPFullFidelityLoadedEventHandler(object sender);
        public delegate void VPOverlayChangedEventHandler(object sender);
        public delegate void VPScoutChangedEventHandler(object sender);
        /// <summary>
        /// old_tool is the tool that was active before the change, so handlers can compare against
        /// it or restore it.
        /// </summary>
        public delegate void VPToolChangedEventHandler(object sender, ToolType old_tool);
        public delegate void VPTransformChangedEventHandler(object sender);
        public delegate void VPKeyDownEventHandler(object sender, KeyEventArgs e);
        public delegate void VPMouseEventHandler(object sender, MouseEventArgs e);
        public delegate void VPCineChangedEventHandler(object sender);
        #endregion

        #region Misc.
        public delegate void IMGOverlayEventHandler(object sender);
        /// <summary>
        /// w and l are the window width and window level the W/L tool adjusts, passed as integers.
        /// </summary>
        public delegate void IMGWLChangedEventHandler(object sender, int w, int l);
        public delegate void IMGMaskEventHandler(object sender, int count, Point tl, Point br);
        public delegate void GSPSLoadedEventHandler(object sender);
        public delegate void VPReset(Viewport v);
        #endregion

        #endregion

        #region Fields
        private delegate void RefreshFromThreadType(Viewport v);
        #endregion
    }
}
