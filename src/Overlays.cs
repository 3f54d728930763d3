/*
 * Holds the orientation labels and measurement overlays drawn over the image cells of a viewport.
 * Orientation turns the six direction cosines read from a DicomObject into up to two letters for
 * each image edge, falling back to the two patient orientation letter strings when the cosines are
 * absent, and Transform keeps those letters matched to a rotated or flipped display. Each overlay
 * keeps its control points in image pixels (ip1, ip2 and more, or a flat points array) and maps
 * them to display pixels through Viewport.ImageToDisplay on every draw. Measuring overlays call
 * ReadSpacing first, which caches horizontal and vertical pixel spacing on the instance; with
 * spacing they report millimetres, without it pixels. Most strokes pair a dark and a light copy
 * one pixel apart, and many Draw methods wrap their work in an empty catch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Pacsgear.DicomLib;

namespace QCImage
{
		/// <summary>
		/// Stores up to two labels for the left edge and two for the top edge; the right and bottom
		/// labels are never stored but derived as complements, so every setter writes only left and
		/// top.
		/// </summary>
		public class Orientation
		{
			/// <summary>
			/// Values double as indices into three-element direction vectors, so get_max_axis casts
			/// an index straight to Axis.
			/// </summary>
			public enum Axis:int {X=0, Y=1, Z=2};
			/// <summary>
			/// Each label's value is its own display character, so the label properties cast a
			/// label straight to char; NONE is a space and is skipped when building strings.
			/// </summary>
			public enum Axis_Label:int {NONE=(int)' ', ANTERIOR=(int)'A', POSTERIOR=(int)'P', 
									HEAD=(int)'H', FOOT=(int)'F',RIGHT=(int)'R', LEFT=(int)'L'};

			/// <summary>
			/// Index 0 holds the dominant direction and index 1 an optional secondary direction for
			/// oblique planes; NONE marks an unset slot.
			/// </summary>
			private Axis_Label[] left = {Axis_Label.NONE, Axis_Label.NONE};
			private Axis_Label[] top = {Axis_Label.NONE, Axis_Label.NONE};

			/// <summary>
			/// A squared off-axis displacement above THRESHOLD counts as a major contribution;
			/// above EPSILON it counts as a tilt large enough for a second letter.
			/// </summary>
			private const float THRESHOLD = 0.7f;
			private const float EPSILON = 0.04f;
  
			/// <summary>
			/// Any character other than the six upper-case letters, lower case included, gives
			/// NONE; SetOrientation upper-cases its input first.
			/// </summary>
			private Axis_Label FromString(char l)
			{
				switch (l)
				{
					case 'A': return Axis_Label.ANTERIOR;
					case 'P': return Axis_Label.POSTERIOR;
					case 'H': return Axis_Label.HEAD;
					case 'F': return Axis_Label.FOOT;
					case 'R': return Axis_Label.RIGHT;
					case 'L': return Axis_Label.LEFT;
				}

				return Axis_Label.NONE;
			}

			/// <summary>
			/// Returns the opposite end of the same body axis; NONE stays NONE, so complementing an
			/// unset slot keeps it unset.
			/// </summary>
			private Axis_Label CompLabel(Axis_Label l)
			{
				switch (l)
				{
					case Axis_Label.ANTERIOR: return Axis_Label.POSTERIOR;
					case Axis_Label.POSTERIOR: return Axis_Label.ANTERIOR; 
					case Axis_Label.FOOT: return Axis_Label.HEAD; 
					case Axis_Label.HEAD: return Axis_Label.FOOT; 
					case Axis_Label.LEFT: return Axis_Label.RIGHT;
					case Axis_Label.RIGHT: return Axis_Label.LEFT;
				}
				return Axis_Label.NONE;
			}

			/// <summary>
			/// 返回左侧的标签字符
			/// </summary>
			public string LeftLabel { get { string s = ""; foreach (Axis_Label al in left)	if (al != Axis_Label.NONE) s += new string((char)al,1); return s; } }
			/// <summary>
			/// 返回顶部的标签字符
			/// </summary>
			public string TopLabel  { get { string s = ""; foreach (Axis_Label al in top) 	{ char la = (char)al;	if (la != (char)Axis_Label.NONE) s += new string(la,1); } return s; } }
			/// <summary>
			/// 返回右侧的标签字符
			/// </summary>
			public string RightLabel { get { string s = ""; foreach (Axis_Label al in left) if(al != Axis_Label.NONE){ Axis_Label bl = CompLabel(al);  s+= new string((char)bl,1);} return s; } }
			/// <summary>
			/// 返回底部的标签字符
			/// </summary>
			public string BottomLabel { get{ string s = ""; foreach (Axis_Label al in top) if(al != Axis_Label.NONE){ Axis_Label bl = CompLabel(al);  s+= new string((char)bl,1);} return s; } }

			/// <summary>
			/// Sum of squares of one coordinate taken from both direction vectors; for unit row and
			/// column vectors the three results add up to 2, so at most two can exceed THRESHOLD.
			/// </summary>
			private float off_axis_displ(float d1, float d2)
			{
				return d1 * d1 + d2 * d2;
			}

			/// <summary>
			/// Picks the component with the largest magnitude and returns it with its sign; ties
			/// keep the earlier axis because the comparison is strict. Example: (0.6, -0.8, 0)
			/// gives max -0.8 on Y. An all-zero vector gives X with value 0.
			/// </summary>
			private void get_max_axis(float[] a_tuples, out float max, out Axis axis)
			{
				int index = 0;
				float max_val = -1.0f;

				for (int i = 0; i < a_tuples.Length; i++)
				{
					if (Math.Abs(a_tuples[i]) > max_val)
					{
						max_val = Math.Abs(a_tuples[i]);
						index = i;
					}
				}

				max = a_tuples[index];
				axis = (Axis) index;
			}

			/// <summary>
			/// Names the edge the vector points away from, using the DICOM patient frame where +X
			/// is the patient's left, +Y posterior and +Z head: a positive X component puts L at
			/// the far edge, so the near edge is R. Zero is treated like a negative value.
			/// </summary>
			private Axis_Label set_main_label(float max, Axis maxAxis)
			{
				switch (maxAxis)
				{
				case Axis.X:
					if (max > 0) return Axis_Label.RIGHT;
					return Axis_Label.LEFT;
				case Axis.Y:
					if (max > 0) return Axis_Label.ANTERIOR; 
					return Axis_Label.POSTERIOR;
				case Axis.Z:
					if (max > 0) return Axis_Label.FOOT;
					return Axis_Label.HEAD;
				}
				return Axis_Label.NONE;
			}

			/// <summary>
			/// Checks the row vector first and uses the column vector only when the row's component
			/// on this axis is too small; positive gives a2, negative a1, and both below EPSILON
			/// give NONE.
			/// </summary>
			private Axis_Label set_oblique_label(float[] v1, float[] v2,Axis axis,  Axis_Label a1, Axis_Label a2)
			{
				int ax = (int) axis;

				if (v1[ax] * v1[ax] > EPSILON)
				{
					if (v1[ax] > 0) return a2;
					return a1;
				}
				else if (v2[ax] * v2[ax] > EPSILON)
				{
					if (v2[ax] > 0) return a2;
					return a1;
				}

				return Axis_Label.NONE;
			}

			/// <summary>
			/// Cross product v2 × v1, the reverse of v1 × v2, so each sign tested in SetOrientation
			/// is that of the negated plane normal.
			/// </summary>
			private float[] get_normal_plane(float[] v1, float[] v2)
			{
				return new float[] {v2[1] * v1[2] - v2[2] * v1[1], 
									v1[0] * v2[2] - v2[0] * v1[2],  
									v2[0] * v1[1] - v1[0] * v2[1]};
			}

			public Orientation()
			{

			}
			
			/// <summary>
			/// Copies the label values element by element into this instance's own arrays, so later
			/// in-place writes by SetOrientation on either object stay local; a null source leaves
			/// both edges unset.
			/// </summary>
			public Orientation(Orientation source_o):this()
			{
				if (source_o!=null)
				{
					source_o.left.CopyTo(left, 0);
					source_o.top.CopyTo(top, 0);
				}
			}

			/// <summary>
			/// Sets the label orientation if the labels are accurately formed.
			/// </summary>
			public void SetOrientation(string r, string b)
			{
				// Rejects input with fewer than two letters in total or more than two for one
				// edge. Each letter is complemented because r describes the right edge and b the
				// bottom edge, while only left and top are stored.
				if ((r.Length + b.Length) < 2) return;
				if (r.Length > 2 || b.Length > 2) return;
    
				// Only as many slots as there are letters get written, so with a single letter the
				// second slot keeps its earlier value.
				char[] rs = r.ToUpper().ToCharArray();
    
				for(int i = 0;i<rs.Length;i++) 
				{
					left[i] = this.CompLabel(this.FromString(rs[i]));
				}
    
				char[] bs = b.ToUpper().ToCharArray();
    
				for (int i=0; i<bs.Length; i++)
				{
					top[i] = this.CompLabel(this.FromString(bs[i]));
				}
			}

			/// <summary>
			/// Set left and right label accorinding to DICOM standard if defined. Expected to be used for the second priority.
			/// </summary>
			public void OrientationFromLabels(DicomObject DO)
			{
				string l = null, r = null;
				// Both values of (0020,0020) must be present, row direction first and column
				// direction second; otherwise the labels are left unchanged.
				if(DO != null && DO.GetS(0x0020,0x0020,0,ref l) && DO.GetS(0x0020,0x0020,1,ref r)) SetOrientation(l,r);
			}

			/// <summary>
			/// Builds the labels from the DICOM image orientation, falling back to the patient orientation labels.
			/// </summary>
			public Orientation(DicomObject DO)
			{
				left = new Axis_Label[2]{Axis_Label.NONE, Axis_Label.NONE};
   				top = new Axis_Label[2]{Axis_Label.NONE, Axis_Label.NONE};

				string s = null;
				// A missing value among the six makes the constructor fall back to the letter
				// labels and return at once; any exception from reading, parsing or computing
				// falls back the same way through the catch.
				try
				{
					float[] tuples = new float[6];

					// Values 0–2 are the row direction cosines and values 3–5 the column direction
					// cosines.
					for(int i = 0; i < 6; i++)
					{
						if (DO != null && DO.GetS(0x0020,0x0037,i,ref s)) tuples[i] = Image.atof(s);
						else{ OrientationFromLabels(DO); return;}
					}
					this.SetOrientation(tuples);
				}
				catch
				{
					OrientationFromLabels(DO);
				}
			}

			/// <summary>
			/// Constructs the X and Y label based on DICOM image orientation.
			/// </summary>
			private void SetOrientation(float[] tuples)
			{
				float[] vector1 = new float[3];
				float[] vector2 = new float[3];
				float[] off_axis = new float[3];

				Array.Copy(tuples, 0, vector1, 0, 3);
				Array.Copy(tuples, 3, vector2, 0, 3);

				for(int i = 0; i < 3; i++)
				{
					off_axis[i] = off_axis_displ(vector1[i], vector2[i]);
				}

				float x_max;
				Axis x_max_axis;
				float y_max;
				Axis y_max_axis;

				// Slot 0 of each edge comes from the dominant axis of its own vector: the row
				// vector labels the left edge, the column vector the top edge.
				get_max_axis(vector1, out x_max, out x_max_axis);
				get_max_axis(vector2, out y_max, out y_max_axis);

				left[0] = set_main_label(x_max, x_max_axis);
				top[0] = set_main_label( y_max, y_max_axis);

				float[] normal = get_normal_plane(vector1, vector2);

				// Only these three combinations count as oblique, each adding a letter for the
				// weakest axis to slot 1 of left or top depending on that axis's sign in the
				// normal. Example: row (0.95, 0, 0.31) and column (0, 1, 0) give off_axis (0.90,
				// 1, 0.096) and normal z -0.95, so left[1] becomes FOOT and LeftLabel reads "RF"
				// while TopLabel reads "A".
				if (off_axis[2] > THRESHOLD && off_axis[1] > THRESHOLD && off_axis[0] > EPSILON)
				{
					if (normal[0] < 0)
						left[1] = set_oblique_label(vector1, vector2, Axis.X, Axis_Label.LEFT, Axis_Label.RIGHT); 
					else top[1] = set_oblique_label(vector1, vector2, Axis.X, Axis_Label.LEFT, Axis_Label.RIGHT);
				}
				else if(off_axis[0] > THRESHOLD && off_axis[1] > THRESHOLD && off_axis[2] > EPSILON)
				{
					if (normal[2] < 0)
						left[1] = set_oblique_label(vector1, vector2, Axis.Z, Axis_Label.HEAD, Axis_Label.FOOT);
					else top[1] = set_oblique_label(vector1, vector2, Axis.Z,Axis_Label.HEAD, Axis_Label.FOOT);
				}
				else if(off_axis[0] > THRESHOLD && off_axis[2] > THRESHOLD && off_axis[1] > EPSILON)
				{
					if (normal[1] < 0)
						left[1] = set_oblique_label(vector1, vector2, Axis.Y, Axis_Label.POSTERIOR, Axis_Label.ANTERIOR);
					else top[1] = set_oblique_label(vector1, vector2,Axis.Y, Axis_Label.POSTERIOR, Axis_Label.ANTERIOR);
				}
			}
    
			/// <summary>
			/// Builds a new array and leaves the input untouched, so Transform can reassign left
			/// and top while tempLabels still refers to the old array.
			/// </summary>
			private Axis_Label[] CompLabels(Axis_Label[] label)
			{
				Axis_Label[] n_label = new Axis_Label[label.Length];

				for (int i=0;i<label.Length;i++)
				{
					n_label[i] = CompLabel(label[i]);
				}

				return n_label;
			}
			/// <summary>
			/// Transforms the labels according to the image transformation.
			/// </summary>
			public void Transform(System.Drawing.RotateFlipType transform)
			{
				Axis_Label[] tempLabels = left;		

				// A flip reverses one edge pair, and a quarter turn moves edges around. Example:
				// Rotate90FlipNone turns clockwise, so the old left edge becomes the top and the
				// old bottom, the complement of top, becomes the left. Enum values alias each
				// other, so Rotate180FlipX is the same value as RotateNoneFlipY; values not
				// listed, such as RotateNoneFlipNone, leave the labels unchanged.
				switch (transform)
				{
				case System.Drawing.RotateFlipType.RotateNoneFlipX:
					left = CompLabels(left);
					break;
				case System.Drawing.RotateFlipType.Rotate180FlipX:
					top = CompLabels(top);
					break;
				case System.Drawing.RotateFlipType.Rotate180FlipNone:
					left = CompLabels(left);
					top = CompLabels(top);
					break;
				case System.Drawing.RotateFlipType.Rotate90FlipNone:
					tempLabels = left;
					left = CompLabels(top);
					top = tempLabels;
					break;
				case System.Drawing.RotateFlipType.Rotate270FlipNone:
					tempLabels = top;
					top = CompLabels(left);
					left = tempLabels;
					break;
				// A transpose about the main diagonal: left and top simply swap.
				case System.Drawing.RotateFlipType.Rotate90FlipX:
					tempLabels = left;
					left = top;
					top = tempLabels;
					break;
				// A transpose about the other diagonal: the labels swap and both are complemented.
				case System.Drawing.RotateFlipType.Rotate270FlipX:
					tempLabels = left;
					left = CompLabels(top);
					top = CompLabels(tempLabels);
					break;
				}
			}
		}

		public class CutSequence
		{
			/// <summary>
			/// frame comes before rate in the parameter list; rate is stored in fps.
			/// </summary>
			public CutSequence(float s, float e, float frame, float rate, bool isLetterbox, string d)
			{
				start = s;
				end = e;
				fps = rate;
				description = d;
				this.frame = frame;
				this.isLetterbox = isLetterbox;
			}
			public float start, end, fps, frame;
			public bool isLetterbox;
			public string description;
		};
        /// <summary>
        /// Base class of the overlays
        /// </summary>
		public class Overlay
		{
			/// <summary>
			/// Control points in image pixel coordinates. Subclasses that place points one by one
			/// treat Point.Empty (0, 0) as unset, so a point placed exactly at the image origin
			/// reads as not yet placed.
			/// </summary>
			public Point ip1 = Point.Empty;
			public Point ip2 = Point.Empty;

			public bool selected;

			internal int current_point = 1;

			/// <summary>
			/// Draws two 4×4 squares, the second one pixel up and left of the first, so pen2 covers
			/// pen1 where they overlap.
			/// </summary>
			public void DrawEndPt(Graphics g, Pen pen1, Pen pen2, Point p)
			{
				g.DrawRectangle(pen1, new Rectangle(p.X - 2, p.Y - 2, 4, 4));
				g.DrawRectangle(pen2, new Rectangle(p.X - 3, p.Y - 3, 4, 4));
			}

			/// <summary>
			/// The second copy, 2 pixels up and left in b2, is drawn over the first to give a
			/// shadowed label; with a transparent b1 only the b2 copy shows.
			/// </summary>
			public void DrawString(string str, Graphics g, Font f, Brush b1, Brush b2,PointF p1)
			{
				PointF p2 = new PointF(p1.X - 2, p1.Y - 2);
				g.DrawString(str, f, b1, p1);
				g.DrawString(str, f, b2, p2);
			}

			/// <summary>
			/// Draws the line in pen1, then the same line one pixel up and left in pen2 on top,
			/// forming a two-tone stroke.
			/// </summary>
			public void DrawLine(Graphics g, Pen pen1, Pen pen2, Point p1, Point p2)
			{
				Point p3 = new Point(p1.X - 1, p1.Y - 1);
				Point p4 = new Point(p2.X - 1, p2.Y - 1);
            
				g.DrawLine(pen1,p1, p2);
				g.DrawLine(pen2, p3, p4);
			}

			public void DrawDotLine(Graphics g, Pen pen1, Pen pen2, Point p1, Point p2)
			{
				// Builds fresh pens from the colours alone, because stock pens such as Pens.Black
				// reject changes to their dash settings; the clones have the default width of 1
				// and are disposed after use. The dash pattern is 10 on, 3 off, 3 on, 3 off, in
				// multiples of the pen width.
				Pen p1Clone = new Pen(pen1.Color), p2Clone = new Pen(pen2.Color);

				p1Clone.DashStyle = DashStyle.Dash;
				p2Clone.DashStyle = DashStyle.Dash;
				p1Clone.DashPattern= new float[] { 10.0f, 3.0f, 3.0f,3.0f};
				p2Clone.DashPattern= new float[] { 10.0f, 3.0f, 3.0f,3.0f};

				Point p3 = new Point(p1.X - 1, p1.Y - 1);
				Point p4 = new Point(p2.X - 1, p2.Y - 1);
            
				g.DrawLine(p1Clone,p1, p2);
				g.DrawLine(p2Clone, p3, p4);

				p1Clone.Dispose();
				p2Clone.Dispose();
			}

			/// <summary>
			/// Millimetres per image pixel across and down; 0 means unknown. Filled lazily by
			/// ReadSpacing and read by AngleOverlay.GetAngle.
			/// </summary>
			internal float h_spacing;
			internal float v_spacing;

			/// <summary>
			/// Reads the pixel spacing once: imager spacing, pixel spacing, then the per-frame pixel measures.
			/// </summary>
			internal void ReadSpacing(DicomObject DO)
			{
				string str = null;

				// Nothing is read once both values are non-zero, so the first DicomObject that
				// supplies them fixes the spacing for the overlay's lifetime.
				if(h_spacing == 0 || v_spacing == 0)
				{
					// Only this first lookup sits inside a try; exceptions from the later lookups
					// propagate to the caller.
					try
					{
						if (DO.GetS(0x018, 0x1164, 0, ref str))
						{
							h_spacing = Image.atof(str);
						}
						if (DO.GetS(0x0018, 0x1164, 1, ref str))
						{
							v_spacing = Image.atof(str);
						}
					}
					catch
					{
					}
					// Each fallback runs only while both values are still zero; if just one was
					// found, the other stays 0 and callers treat the spacing as unknown.
					if (h_spacing == 0 && v_spacing == 0)
					{
						if (DO.GetS(0x0028, 0x0030, 0, ref str))
						{
							h_spacing = Image.atof(str);
						}
						if (DO.GetS(0x0028, 0x0030, 1, ref str))
						{
							v_spacing = Image.atof(str);
						}
					}
					if (h_spacing == 0 && v_spacing == 0)
					{
						// Descends into the item held by the per-frame group, then into the pixel
						// measures item inside it, and reads the same two spacing values there.
						TagValue tv1 = DO.GetVR(0x5200, 0x9230);

						if (tv1 != null)
						{
							Tag temp1 = tv1.GetValue();
							
							if (temp1.Value is DicomObject)
							{
								DicomObject DO1 = temp1.Value as DicomObject;

								TagValue tv2 = DO1.GetVR(0x0028, 0x9110);

								if (tv2 != null)
								{
									Tag temp2 = tv2.GetValue();
                
									if (temp2.Value is DicomObject)
									{
										DicomObject DO2 = temp2.Value as DicomObject;

										if (DO2.GetS(0x0028, 0x0030, 0, ref str))
										{
											h_spacing = Image.atof(str);
										}
										if (DO2.GetS(0x0028, 0x0030, 1, ref str))
										{
											v_spacing = Image.atof(str);
										}
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Black and white, or yellow when selected
			/// </summary>
			internal void GetPens(out Pen inner_pen, out Pen outer_pen, out Brush inner_brush, out Brush outer_brush)
			{
				// Returns shared stock pens and brushes, so callers must not dispose them. When
				// selected both pens are yellow and the inner brush is transparent, so DrawString
				// shows only the yellow copy.
				inner_pen = Pens.Black;
				outer_pen = Pens.White;
				inner_brush = Brushes.Black;
				outer_brush = Brushes.White;
				if (selected)
				{
					inner_pen = outer_pen = Pens.Yellow;
					inner_brush = Brushes.Transparent;
					outer_brush = Brushes.Yellow;
				}
			}

			/// <summary>
			/// The default draws nothing; CaliperOverlay and BoxOverlay declare their own Draw
			/// methods with other parameters instead of overriding this one.
			/// </summary>
			public virtual void Draw(Graphics g, Viewport v, Font f, int cell_index) {}
		}
		/// <summary>
		/// 资助画标尺
		/// </summary>
		public class CaliperOverlay : Overlay
		{
			/// <summary>
			/// This field hides the base class's v_spacing; only this constructor fills it, and
			/// ReadSpacing never touches it.
			/// </summary>
			public float v_spacing;

			/// <summary>
			/// Looks up only the vertical spacing (the second value) in the same order as
			/// ReadSpacing, each step running while the value is still 0. With no image or
			/// DicomObject for the cell the spacing stays 0, and Draw then never draws.
			/// </summary>
			public CaliperOverlay(Viewport v, int id)
			{
				Image img = v.get_cell_image(id);
            
				if(img == null || img.DO == null)
				{
					return;
				}
            
				string str = null;

				try
				{
					if (img.DO.GetS(0x0018, 0x1164, 1, ref str))
					{
						v_spacing = Image.atof(str);
					}
				}
				catch
				{}
				try
				{
					if (v_spacing == 0 && img.DO.GetS(0x0028, 0x0030, 1, ref str))
					{
						v_spacing = Image.atof(str);
					}

					if (v_spacing == 0)
					{
						TagValue tv1 = img.DO.GetVR(0x5200, 0x9230);

						//PerFrameFunctionalGroupsSequence
						if (tv1 != null)
						{
							Tag temp1 = tv1.GetValue();
							if (temp1.Value is DicomObject)
							{
								TagValue tv2 = (temp1.Value as DicomObject).GetVR(0x0028, 0x9110);
                    
								//PixelMasureSequence
								if (tv2 != null)
								{
									Tag temp2 = tv2.GetValue();
									if (temp2.Value is DicomObject)
									{
										if ((temp2.Value as DicomObject).GetS(0x0028, 0x0030, 1, ref str))
										{
											v_spacing = Image.atof(str);
										}
									}
								}
							}
						}
					}
				}
				catch{}
			}

			/// <summary>
			/// Draws a vertical scale bar near the edge of the visible cell area, its length
			/// rounded down to a neat number of millimetres, with end marks and a tick every 10 mm.
			/// </summary>
			public void Draw(Graphics g, Font f, Viewport v, int cell_index, System.Drawing.Rectangle client_rect)
			{
				Pen p1 = Pens.Black, p2 = Pens.White;
				Brush b1 = Brushes.Black, b2 = Brushes.White;
				Rectangle rect = v.cells[cell_index];
				Rectangle dpRect = client_rect;

				Point p_top = v.DisplayToImage(new Point(rect.Left, Math.Max(rect.Top, dpRect.Top) + 1), cell_index);
				Point p_bottom = v.DisplayToImage(new Point(rect.Left, Math.Min(rect.Bottom, dpRect.Bottom) - 1), cell_index);

				// Skips drawing when the visible part of the cell spans less than 10 mm, which
				// includes every case where the spacing is 0.
				if (v_spacing * Math.Abs(p_top.Y - p_bottom.Y) < 10.0f) return;

				int x = (int)Math.Round(rect.Width * 0.97);
				int y = (int)Math.Round(rect.Height / 4.0);
       
				// The ends start at one quarter and three quarters of the cell height, pulled at
				// least 50 pixels inside the client area.
				Point p1_ = new Point(x + rect.Left, Math.Max((y +rect.Top), dpRect.Top + 50));
				Point p2_ = new Point(x + rect.Left, Math.Min((y * 3 + rect.Top), dpRect.Bottom - 50));

				ip1 = v.DisplayToImage(p1_, cell_index);
				ip2 = v.DisplayToImage(p2_, cell_index);

				if(ip1.Y > ip2.Y)
				{
					Point temp = ip1;
					ip1 = ip2;
					ip2 = temp;
				}

				// t is the bar length in millimetres, rounded to a whole number.
				double t = Math.Round((ip2.Y - ip1.Y) * v_spacing);

				int tt = 0;
				
				// Rounds down to multiples of 50 above 75 mm, to multiples of 10 above 10 mm, and
				// to whole millimetres otherwise.
				if(t > 75)
				{
					tt = (int)(Math.Floor(t / 50) * 50);
				}
				else if(t > 10)
				{
					tt = (int)(Math.Floor(t / 10) * 10);
				}
				else
				{
					tt = (int)(Math.Floor(t));
				}

				// tf is half the excess in image pixels and is zero or negative, so subtracting it
				// from ip1 and adding it to ip2 shortens the bar equally at both ends. Example:
				// spacing 0.5 and t 123 give tt 100 and tf -23, so the span shrinks from 246 to
				// 200 pixels and t becomes 100.
				int tf = (int)Math.Round((tt - t) / 2.0f / v_spacing);

				ip1.Y -= tf;
				ip2.Y += tf;

				t = Math.Round((ip2.Y - ip1.Y) * v_spacing);
				
				p1_ = v.ImageToDisplay(ip1, cell_index);
				p2_ = v.ImageToDisplay(ip2, cell_index);

				// The bar sits at 97% of the client width, or at 3% when the image is not centred
				// and its laterality is "R".
				float horzRate = 0.97f;

				if (!v.CenterImage && v.img != null && v.img.image_laterality == "R")
					horzRate = 0.03f;

				// X is recomputed from the client rectangle, so only the Y values of the mapped
				// ends are kept.
				p1_.X = p2_.X = (int)Math.Round(dpRect.Width * horzRate) + dpRect.Left;

				DrawLine(g, p1, p2, p1_, p2_);

				int y_spacing = (p2_.Y - p1_.Y) / 4;

				DrawLine(g, p1, p2, new Point(p1_.X - 3, p1_.Y), new Point(p1_.X + 3, p1_.Y));
				DrawLine(g, p1, p2, new Point(p2_.X - 3, p2_.Y), new Point(p2_.X + 3, p2_.Y));

				// One tick per 10 mm. y_spacing comes from integer division, so the ticks can fall
				// a few pixels short of the lower end. Bars under 5 mm get end marks but no ticks.
				int count = (int)Math.Round(t / 10.0);

				if (count < 1) return;

				y_spacing = (p2_.Y - p1_.Y) / count;

				for (int i = 1; i < count; i++)
				{
					DrawLine(g, p1, p2, new Point(p2_.X - 1, p1_.Y + y_spacing * i), new Point(p2_.X + 1, p1_.Y + y_spacing * i));
				}
			}
		}
		/// <summary>
		/// Rectangle type
		/// </summary>
		public class BoxOverlay : Overlay
		{
			/// <summary>
			/// When true the rectangle itself is filled; when false everything in the cell outside
			/// it is filled, masking the surroundings.
			/// </summary>
			public bool fill_inside = true;
			public bool finalized = false;
			public bool propagate_series = false;
			public string text = "";
			public Font Font = null;

			public void Draw(Graphics g, Viewport v, int cell_index)
			{
				Rectangle rect = new Rectangle();
				Point p1 = v.ImageToDisplay(ip1, cell_index);
				Point p2 = v.ImageToDisplay(ip2, cell_index);

				rect.X = Math.Min(p1.X, p2.X);
				rect.Y = Math.Min(p1.Y, p2.Y);
				rect.Width = Math.Abs(p2.X - p1.X);
				rect.Height = Math.Abs(p2.Y - p1.Y);

				Color color = Color.Black;

				// While still being drawn the fill is half-transparent (alpha 128), and the yellow
				// outline shows until it is finalized or while it is selected.
				if (!finalized)
				{
					color = Color.FromArgb(128, Color.Black);
				}
				Brush b = new SolidBrush(color);

				if (fill_inside)
				{
					g.FillRectangle(b, rect);
				}
				else
				{
					Region r = new Region(v.cells[cell_index]);
					r.Exclude(rect);
					g.FillRegion(b, r);
					r.Dispose();
				}

				b.Dispose();

				if(selected || !finalized)
				{
					g.DrawRectangle(Pens.Yellow, rect);
				}
				if (!v.cells[cell_index].IsEmpty && text.Length > 0)
				{
					// Scales the font by cell height over image height, keeping its size relative
					// to the image. Example: a 512-pixel cell showing a 1024-row image draws
					// 12-point Arial at 6 points.
					float zoom = (float)v.cells[cell_index].Height / (float)v.img.m_height;

					Font font;

					if (Font == null)
					{
						font = new Font("Arial", 12 * zoom);
					}
					else
					{
						font = new Font(Font.FontFamily, Font.Size * zoom, Font.Style);
					}

					StringFormat strFormat = new StringFormat();
					// NoWrap keeps the text on one line inside the box.
					strFormat.FormatFlags = StringFormatFlags.NoWrap;

					g.DrawString(text, font, Brushes.White, 
						new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), strFormat);
					font.Dispose();
					strFormat.Dispose();
				}
			}
		}
		/// <summary>
		/// Base class of polygon types
		/// </summary>
		public class PolylineOverlay : Overlay
		{
			/// <summary>
			/// Flat list of image coordinates x0, y0, x1, y1 and so on; the length must be even.
			/// </summary>
			public float[] points;
			public bool fill;

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen = Pens.Black, outer_pen = Pens.White;
				Brush brush = Brushes.White;

				try
				{
					Point[] p = GetDisplayPoints(v, cell_index);
					// Appends the points again in reverse without repeating the last one, so the
					// closed polygon retraces its path and shows as an open polyline: A, B, C
					// becomes A, B, C, B, A. A single point stays one element and is drawn as an
					// end marker. An empty array makes the resize length -1, which throws, and the
					// exception is swallowed, so nothing is drawn.
					int l = p.Length - 1;

					Array.Resize(ref p, p.Length + (p.Length - 1));

					for (int i = 1; i <= l; i++)
					{
						p[l + i] = new Point(p[l - i].X, p[l - i].Y);
					}

					// The same path one pixel up and left, drawn in the inner pen over the outer
					// one.
					Point[] p1 = new Point[p.Length];

					for (int i = 0; i < p.Length; i++)
					{
						p1[i] = new Point(p[i].X - 1, p[i].Y - 1);
					}
					
					if(p.Length < 2)
					{
						DrawEndPt(g, inner_pen, outer_pen, p[0]);
					}
					else if(fill)
					{
						g.FillPolygon(brush, p);
					}
					else
					{
						g.DrawPolygon(outer_pen, p);
						g.DrawPolygon(inner_pen, p1);
					}
				}
				catch{}
			}

			/// <summary>
			/// Coordinates are truncated to int before mapping; an odd length makes the last step
			/// read past both arrays and throw.
			/// </summary>
			internal Point[] GetDisplayPoints(Viewport v, int cell_index)
			{
				Point[] p = new Point[points.Length / 2];

				for(int i = 0; i < points.Length; i+= 2)
				{
					p[i /2] = v.ImageToDisplay(new Point((int)points[i], (int)points[i + 1]), cell_index);
				}

				return p;
			}
		}
		/// <summary>
		/// 曲线类
		/// </summary>
		public class CurveOverlay : PolylineOverlay
		{
			/// <summary>
			/// Draws a cardinal spline with tension 0.3 through the points. Unlike the base class
			/// there is no try here, so GDI+ or mapping exceptions reach the caller.
			/// </summary>
			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen = Pens.Black, outer_pen = Pens.White;
				Brush brush = Brushes.White;
				Point[] p = GetDisplayPoints(v, cell_index);
				Point[] p1 = new Point[p.Length];

				for (int i = 0; i < p.Length; i++)
				{
					p1[i] = new Point(p[i].X - 1, p[i].Y - 1);
				}
				if(fill)
				{
					g.FillClosedCurve(brush, p);
				}
				else
				{
					g.DrawCurve(outer_pen, p, 0.3f);
					g.DrawCurve(inner_pen, p1, 0.3f);
				}
			}
		}
		/// <summary>
		/// 圆
		/// </summary>
		public class EllipseOverlay : PolylineOverlay
		{
			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen = Pens.Black, outer_pen = Pens.White;
				Brush brush = Brushes.White;

				try
				{
					// The ellipse fits the bounding box of all the points, so point order does not
					// matter.
					Point[] p = GetDisplayPoints(v, cell_index);

					int minX = int.MaxValue, minY = int.MaxValue;
					int maxX = int.MinValue, maxY = int.MinValue;

					for (int i = 0; i < p.Length; i++)
					{
						minX = Math.Min(p[i].X, minX);
						maxX = Math.Max(p[i].X, maxX);
						minY = Math.Min(p[i].Y, minY);
						maxY = Math.Max(p[i].Y, maxY);
					}

					Rectangle outer_rect = Rectangle.FromLTRB(minX, minY, maxX, maxY);
					// inner_rect is in fact one pixel larger on every side, and it is drawn in the
					// inner pen after the outer ellipse.
					Rectangle inner_rect = Rectangle.FromLTRB(minX - 1, minY - 1, maxX + 1, maxY + 1);

					if(fill)
					{
						g.FillEllipse(brush, outer_rect);
					}
					else
					{
						g.DrawEllipse(outer_pen, outer_rect);
						g.DrawEllipse(inner_pen, inner_rect);
					}
				}
				catch{}
			}
		}
		/// <summary>
		/// 矩形
		/// </summary>
		public class RectangleOverlay : PolylineOverlay
		{
			/// <summary>
			/// Uses only the first two points as opposite corners; with fewer than two the indexing
			/// throws and Rectangle.Empty is returned.
			/// </summary>
			public Rectangle get_rect(Viewport v, int cell_index)
			{
				Rectangle outer_rect = Rectangle.Empty;
				try
				{
					Point[] p = GetDisplayPoints(v, cell_index);
					outer_rect = Rectangle.FromLTRB(p[0].X, p[0].Y, p[1].X, p[1].Y);
				}
				catch{}

				return outer_rect;
			}

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen = Pens.Black, outer_pen = Pens.White;
				Brush brush = Brushes.White;

				try
				{
					Rectangle outer_rect = get_rect(v, cell_index);
					// Inflate grows the rectangle by one pixel on each side, so the black outline
					// surrounds the white one.
					Rectangle inner_rect = Rectangle.Inflate(outer_rect, 1, 1);
				
					if(fill)
					{
						g.FillRectangle(brush, outer_rect);
					}
					else
					{
						g.DrawRectangle(outer_pen, outer_rect);
						g.DrawRectangle(inner_pen, inner_rect);
					}
				}
				catch{}
			}
		}

		public class LineOverlay : Overlay
		{
			public Rectangle TextRect;

			string m_Text = "";

			/// <summary>
			/// Rounds the length to a whole number: in pixels when either spacing is unknown,
			/// otherwise in mm with each axis scaled by its own spacing. Example: ip1 (0, 0) and
			/// ip2 (30, 40) give 50 pixels, or 25 mm at 0.5 spacing. After an exception the
			/// previous m_Text is returned.
			/// </summary>
			string GetText(DicomObject DO)
			{
				try
				{
					ReadSpacing(DO);
                    
					if(h_spacing == 0 || v_spacing == 0)
					{
						int distance = (int)Math.Round(Math.Sqrt(
							Math.Pow(ip1.X - ip2.X, 2) + Math.Pow(ip1.Y - ip2.Y, 2)));
						
						m_Text = distance.ToString() + " " + Viewport.mLocalizer.Format("pixels");
					}
					else
					{
						int distance = (int)Math.Round(Math.Sqrt(
							Math.Pow((ip1.X - ip2.X) * h_spacing, 2) + Math.Pow((ip1.Y - ip2.Y) * v_spacing, 2)));
                    
						m_Text = distance.ToString()  + " mm";
					}
				}
				catch{}

				return m_Text;
			}

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen, outer_pen;
				Brush inner_brush, outer_brush;

				// Same colour choice as GetPens.
				if (!selected)
				{
					inner_pen = Pens.Black;
					outer_pen = Pens.White;
					inner_brush = Brushes.Black;
					outer_brush = Brushes.White;
				}
				else
				{
					inner_pen = outer_pen = Pens.Yellow;

					inner_brush = Brushes.Transparent;

					outer_brush = Brushes.Yellow;

				}

				try
				{

					Point p1 = v.ImageToDisplay(ip1, cell_index);
					Point p2 = v.ImageToDisplay(ip2, cell_index);

					DrawEndPt(g, inner_pen, outer_pen, p1);

					DrawEndPt(g, inner_pen, outer_pen, p2);

					DrawLine(g, inner_pen, outer_pen, p1, p2);

					PointF text_p =  new PointF(
						(p1.X + p2.X) / 2.0f, (p1.Y + p2.Y) / 2.0f);

					SizeF size = g.MeasureString(GetText(v.get_cell_image(cell_index).DO), f);
					// The label starts at the line's midpoint; TextRect is public and keeps its
					// last value after Draw.
					TextRect = new Rectangle((int)text_p.X, (int)text_p.Y, (int)size.Width, (int)size.Height);

					Point pt1 = new Point();

					// Shifts p2.X for vertical lines so the slope divisions below cannot divide by
					// zero; the line itself has already been drawn.
					if (p2.X == p1.X)
						p2.X += 1;

					pt1.X = (int)((p1.X + p2.X) / 2.0d + 2);

					pt1.Y = (p2.Y - p1.Y) * (pt1.X - p1.X) / (p2.X - p1.X) + p1.Y;

					Point pt2 = new Point();

					pt2.X = (int)((p1.X + p2.X) / 2.0d - 2);

					pt2.Y = (p2.Y - p1.Y) * (pt2.X - p1.X) / (p2.X - p1.X) + p1.Y;

					// Slides the label left one pixel at a time until it covers neither sample
					// point; it ends once the rectangle's right edge passes left of both points.
					while(TextRect.Contains(pt1) || TextRect.Contains(pt2))
					{
						text_p.X -= 1;
						TextRect = new Rectangle((int)text_p.X, (int)text_p.Y, (int)size.Width, (int)size.Height);
					}

					// GetText runs a second time here; the spacing is cached, so the text matches
					// the measured size.
					DrawString(GetText(v.get_cell_image(cell_index).DO), g, f, inner_brush, outer_brush, text_p);
				}
				catch{}
			}
		}
		public class AngleOverlay : Overlay
		{
			/// <summary>
			/// The angle's vertex is ip2, between the arms to ip1 and ip3.
			/// </summary>
			public Point ip3 = Point.Empty;

			/// <summary>
			/// Angle in degrees (0 to 180) between the vectors a1-a2 and b1-b2, in mm where the image has a pixel spacing.
			/// </summary>
			internal static double GetAngle(Overlay o, Point a1, Point a2, Point b1, Point b2)
			{
				// With both spacings known the vectors are scaled to millimetres; otherwise pixel
				// units are used. Atan2 of cross and dot products gives the signed angle, and Abs
				// folds it to 0–180. Example: a (10, 0) and b (10, 10) with h 1 and v 2 become
				// (10, 0) and (10, 20), giving 63.4° instead of 45°.
				float h = 1, v = 1;
				if (o.h_spacing != 0 && o.v_spacing != 0)
				{
					h = o.h_spacing;
					v = o.v_spacing;
				}
				double x1 = (a2.X - a1.X) * h, y1 = (a2.Y - a1.Y) * v;
				double x2 = (b2.X - b1.X) * h, y2 = (b2.Y - b1.Y) * v;
				return Math.Abs(Math.Atan2(x1 * y2 - y1 * x2, x1 * x2 + y1 * y2)) * 180 / Math.PI;
			}

			public string GetText(DicomObject DO)
			{
				ReadSpacing(DO);
				return GetAngle(this, ip2, ip1, ip2, ip3).ToString("0.0") + "\u00B0";
			}

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen, outer_pen;
				Brush inner_brush, outer_brush;
				GetPens(out inner_pen, out outer_pen, out inner_brush, out outer_brush);

				try
				{
					Point p1 = v.ImageToDisplay(ip1, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p1);
					// Points are placed in order, so drawing stops at the first unset point: first
					// a lone marker, then the first arm, then the second arm and the label 5
					// pixels below and right of the vertex.
					if (ip2 == Point.Empty) return;

					Point p2 = v.ImageToDisplay(ip2, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p2);
					DrawLine(g, inner_pen, outer_pen, p1, p2);
					if (ip3 == Point.Empty) return;

					Point p3 = v.ImageToDisplay(ip3, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p3);
					DrawLine(g, inner_pen, outer_pen, p2, p3);

					DrawString(GetText(v.get_cell_image(cell_index).DO), g, f, inner_brush, outer_brush, new PointF(p2.X + 5, p2.Y + 5));
				}
				catch{}
			}
		}

		public class CobbAngleOverlay : Overlay
		{
			public Point ip3 = Point.Empty;
			public Point ip4 = Point.Empty;

			public string GetText(DicomObject DO)
			{
				ReadSpacing(DO);
				double angle = AngleOverlay.GetAngle(this, ip1, ip2, ip3, ip4);
				// Lines have no direction, so the angle is folded to its acute form: 150° becomes
				// 30°.
				return Math.Min(angle, 180 - angle).ToString("0.0") + "\u00B0";
			}

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen, outer_pen;
				Brush inner_brush, outer_brush;
				GetPens(out inner_pen, out outer_pen, out inner_brush, out outer_brush);

				try
				{
					Point p1 = v.ImageToDisplay(ip1, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p1);
					if (ip2 == Point.Empty) return;

					Point p2 = v.ImageToDisplay(ip2, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p2);
					DrawLine(g, inner_pen, outer_pen, p1, p2);
					// ip3's marker shows before ip4 is placed; the second line, dotted link and
					// label need all four points.
					if (ip3 == Point.Empty) return;

					Point p3 = v.ImageToDisplay(ip3, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p3);
					if (ip4 == Point.Empty) return;

					Point p4 = v.ImageToDisplay(ip4, cell_index);
					DrawEndPt(g, inner_pen, outer_pen, p4);
					DrawLine(g, inner_pen, outer_pen, p3, p4);

					// The dotted line joins the midpoints of the two lines, and the label sits 5
					// pixels right of its centre.
					Point m1 = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
					Point m2 = new Point((p3.X + p4.X) / 2, (p3.Y + p4.Y) / 2);
					DrawDotLine(g, inner_pen, outer_pen, m1, m2);

					DrawString(GetText(v.get_cell_image(cell_index).DO), g, f, inner_brush, outer_brush, new PointF((m1.X + m2.X) / 2.0f + 5, (m1.Y + m2.Y) / 2.0f));
				}
				catch{}
			}
		}

		public class ROIOverlay : Overlay
		{
			/// <summary>
			/// Mean and standard deviation of the image values inside the ellipse inscribed in ip1-ip2, and its area.
			/// </summary>
			public string GetText(Image img)
			{
				ReadSpacing(img.DO);
				// The ellipse is inscribed in the ip1–ip2 box: centre at its midpoint, semi-axes
				// half its width and height.
				double cx = (ip1.X + ip2.X) / 2.0, cy = (ip1.Y + ip2.Y) / 2.0;
				double rx = Math.Abs(ip2.X - ip1.X) / 2.0, ry = Math.Abs(ip2.Y - ip1.Y) / 2.0;
				double sum = 0, sum2 = 0;
				int count = 0;

				// Scans the box clipped to the image, keeping pixels whose normalised distance
				// from the centre is at most 1; each value comes as text from GetPixelValue and is
				// parsed by Image.atof.
				for (int y = Math.Max(0, (int)(cy - ry)); y <= Math.Min(img.m_height - 1, cy + ry); y++)
				{
					for (int x = Math.Max(0, (int)(cx - rx)); x <= Math.Min(img.m_width - 1, cx + rx); x++)
					{
						if (Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2) > 1)
							continue;
						double value = Image.atof(img.GetPixelValue(x, y));
						sum += value;
						sum2 += value * value;
						count++;
					}
				}

				double mean = sum / count;
				// Variance is the mean of squares minus the square of the mean, clamped at 0 so
				// rounding cannot make the square root negative.
				double sd = Math.Sqrt(Math.Max(0, sum2 / count - mean * mean));
				// The area comes from the ellipse formula, not from the pixel count. Example: ip1
				// (10, 10) and ip2 (30, 20) give rx 10 and ry 5, so 157 pixels, or 39.3 mm² at 0.5
				// mm spacing.
				string area = (Math.PI * rx * ry).ToString("0") + " " + Viewport.mLocalizer.Format("pixels");
				if (h_spacing != 0 && v_spacing != 0)
					area = (Math.PI * rx * ry * h_spacing * v_spacing).ToString("0.0") + " mm\u00B2";

				return "Mean " + mean.ToString("0.0") + "\nSD " + sd.ToString("0.0") + "\n" + area;
			}

			public override void Draw(Graphics g, Viewport v, Font f, int cell_index)
			{
				Pen inner_pen, outer_pen;
				Brush inner_brush, outer_brush;
				GetPens(out inner_pen, out outer_pen, out inner_brush, out outer_brush);

				try
				{
					// Nothing is drawn until the second corner is placed.
					if (ip2 == Point.Empty) return;

					Point p1 = v.ImageToDisplay(ip1, cell_index);
					Point p2 = v.ImageToDisplay(ip2, cell_index);
					Rectangle r = Rectangle.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));

					g.DrawEllipse(outer_pen, r);
					// The second ellipse is the same size, shifted one pixel up and left, in the
					// inner pen; the label goes 5 pixels right of the box top.
					g.DrawEllipse(inner_pen, new Rectangle(r.X - 1, r.Y - 1, r.Width, r.Height));
					DrawString(GetText(v.get_cell_image(cell_index)), g, f, inner_brush, outer_brush, new PointF(r.Right + 5, r.Top));
				}
				catch{}
			}
		}
}
