/*
 * Names nine overlay slots of a three-by-three grid, numbered row by row from zero, plus 9 for
 * unknown.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Pacsgear.DicomLib;
namespace QCImage
{
	public enum Position
	{
		OVL_TOP_LEFT = 0,
		OVL_TOP_MIDDLE = 1,
		OVL_TOP_RIGHT = 2,
		OVL_MID_LEFT = 3,
		OVL_MID_MIDDLE = 4,
		OVL_MID_RIGHT = 5,
		OVL_BOTTOM_LEFT = 6,
		OVL_BOTTOM_MIDDLE = 7,
		OVL_BOTTOM_RIGHT = 8,
		OVL_UNKNOWN = 9
	}
}
