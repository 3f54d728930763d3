/*
 * Paints a grid of image cells and turns mouse presses into new or edited measurement and box
 * overlays. Viewport_Paint walks the rows and columns, takes each cell's rectangle from
 * get_cell_client_rect and hands it to PaintOneImage. On a cell's first paint, PaintOneImage fits
 * the bitmap into the cell and stores the fitted rectangle in cells[], then draws overlays, text,
 * progress bar and widgets on top. Viewport_MouseDown finds the clicked cell with get_cell_index,
 * reopens a selected overlay or opens a text editor over a filled box, then advances the active
 * tool, with edit_lo carrying the overlay being built across clicks. The text box handlers write
 * text and font back to the BoxOverlay held in the box's Tag, dividing font size by the cell zoom.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using PacsForm;
using System.Windows.Forms;

namespace QCImage
{
	/// <summary>
	/// Featured Picturebox-derived class that displays images.
	/// </summary>
	public partial class Viewport : PictureBox
	{
		/// <summary>
		/// Scales an Arial 10 reference string to the cell, aiming for a line about a tenth of the
		/// height and half the width, then halves that factor; the result is at least 8 and, on
		/// screen only, at most 16. For example, if the string measured 20x200 and the cell is
		/// 400x300, the factors are 1.5 and 1.0, the minimum halved is 0.5, and 10*0.5=5 rises to
		/// the floor of 8.
		/// </summary>
		private float GetFontSize(Graphics g, Size sz, bool off_screen)
		{
			// The measuring font is disposed as soon as the size is computed, since only its
			// nominal Size is used afterwards.
			Font f = new Font("Arial", 10);
			SizeF nominal_text = g.MeasureString("VeryLONGLastName,FirstName Middle", f);
		    float len_factor = sz.Height / nominal_text.Height / 10;
			float wid_factor = sz.Width  / nominal_text.Width  / 2;
			float size_factor = Math.Min(len_factor, wid_factor) / 2;

			float size = Math.Max(8f, f.Size * size_factor);
			f.Dispose();
			if (!off_screen && size > 16)
				size = 16;

			return size;
		}

		/// <summary>
		/// Paint handler that draws every cell of the n_rows by n_cols grid in row-major order with
		/// bilinear scaling.
		/// </summary>
		public void Viewport_Paint(object sender, PaintEventArgs e)
		{
			Viewport pb = (Viewport)sender;
			Graphics g = e.Graphics;
			g.InterpolationMode = InterpolationMode.Bilinear;
			try
			{
				for (int r = 0; r < this.n_rows; r++)
				{
					for (int c = 0; c < this.n_cols; c++)
					{
						// Row-major index; in a 2x3 grid, row 1 column 2 gives 1*3+2=5, the same
						// index get_cell_client_rect decodes.
						int cell_index = r*n_cols + c;
						Image c_img = get_cell_image(cell_index);
						// m_blank is checked after fetching each image, so setting it stops the
						// whole paint, not just the current cell.
						if (m_blank) return;
						if (c_img != null)
							try
							{
								// Each cell has its own try, so an exception in one cell's drawing
								// skips only that cell.
								PaintOneImage(pb, g, cell_index, c_img, pb.get_cell_client_rect(cell_index), false);
							}
							catch { } // the next cells are still painted
					}
				}
			}
			catch { }
		}
        
		/// <summary>
		/// Draws one cell in fixed stages: fit and cache the display rectangle, draw the bitmap,
		/// blend the optional overlay viewport's image, then overlays, lines, text, GSPS, caliper,
		/// scout line and orientation labels, then the highlight, progress bar, widgets and
		/// controls. The same code serves off-screen rendering through off_screen, which only lifts
		/// the font cap.
		/// </summary>
		public void PaintOneImage(Viewport v, Graphics g, int cell_index, Image c_img, Rectangle client_rect, bool off_screen)
		{
            c_img.SetPresentation(this);

			Rectangle client_rect_ = client_rect;

			Font leftfont = new Font("Swiss", v.GetFontSize(g, client_rect_.Size, off_screen));

			if (c_img != null && c_img.IsLoaded())
			{
				InitalizePresets();

				g.SetClip(client_rect_);

				c_img.DrawOverlays(g, this, cell_index);

				// The bitmap is requested at the cell size; where it lands is decided by
				// cells[cell_index], not by this size.
				Bitmap bm = c_img.GetBitmap(new Size(client_rect.Width, client_rect.Height));
				if (bm != null)
				{
					// An empty cached rectangle means the cell has not been laid out yet; once
					// set, later paints reuse it without refitting.
					if (cells[cell_index] == new Rectangle())
					{
						Rectangle r = client_rect_;

						// aspect is height over width times the pixel aspect ratio. A 512x256
						// bitmap with ratio 1 gives 0.5; in a 400x400 cell pp=200 fits the height,
						// so the image becomes 400x200 moved down by 100.
						float aspect = 1f / ((float)bm.Width / (float)bm.Height) * c_img.m_pixel_aspect_ratio;
						int pp = (int)(r.Width * aspect);
						int ss = (int)(r.Height / aspect);

						if (pp < r.Height)
						{
							r.Y += ((r.Height - pp) / 2);
							r.Height = pp;
						}
						else
						{
							r.X += ((r.Width - ss) / 2);
							r.Width = ss;
						}

						// Zoom scales the fitted width and derives the height from the same
						// aspect; the result is centred on any axis where it is smaller than the
						// cell and otherwise starts at the cell's corner. With zoom 2 the 400x200
						// example becomes 800x400 placed at the cell origin.
						if (zoom_factor != 1.0f)
						{
							ss = (int)(r.Width * zoom_factor);
							pp = (int)(ss * aspect);
							r.Width = ss;
							r.Height = pp;

							r.X = client_rect_.X;
							r.Y = client_rect_.Y;

							if (pp < client_rect_.Height)
								r.Y += ((client_rect_.Height - pp) / 2);
							if (ss < client_rect_.Width)
								r.X += ((client_rect_.Width - ss) / 2);

							cells[cell_index] = r;

							Point new_t_l = ImageToDisplay(topleft[cell_index], cell_index);
							if (r.X < new_t_l.X)
								r.X += r.X - new_t_l.X;
							if (r.Y < new_t_l.Y)
								r.Y += r.Y - new_t_l.Y;
						}

						// With centring off and a laterality value present, an image whose
						// laterality starts with "L" is pushed to the cell's left edge and any
						// other to the right edge; the vertical position is kept.
						if (!CenterImage && c_img.image_laterality.Length > 0)
						{
							if (c_img.image_laterality.StartsWith("L"))
								r.X = client_rect_.X;
							else
								r.X = client_rect_.Right - r.Width;
						}

						cells[cell_index] = r;
					}

					ImageAttributes attr = null;
					ColorPalette cp = null;
					// The viewport palette is swapped in only for this DrawImage and the bitmap's
					// own palette is put back afterwards, so the shared bitmap is left as it was.
					if (this.Palette != null)
					{
						cp = bm.Palette;
						bm.Palette = this.Palette;
					}

					if (attr != null)
						g.DrawImage(bm, cells[cell_index], 0, 0, bm.Width, bm.Height, GraphicsUnit.Pixel, attr);
					else
						g.DrawImage(bm, cells[cell_index]);

					if (cp != null)
						bm.Palette = cp;
				}

				try
				{
					// A second image from overlay_V is blended only when it exists and the
					// transparency is positive; the matrix is identity except alpha, which is
					// scaled by m_transparency.
					if (overlay_V != null && m_transparency > 0.0f)
					{
						ColorMatrix cm = new ColorMatrix();
						cm.Matrix00 = 1f;
						cm.Matrix11 = 1f;
						cm.Matrix22 = 1f;
						cm.Matrix44 = 1f;
						cm.Matrix33 = m_transparency;
						ImageAttributes alpha_attr = new ImageAttributes();
						alpha_attr.SetColorMatrix(cm);

						// find the overlay image corresponding to the currently displayed primary image
						string prime_img_start, prime_start_d, scout_start_d;
						prime_img_start = "";
						prime_start_d = "";
						scout_start_d = "";
						// The third component of this multi-valued string picks the overlay slice;
						// it is converted with atof and passed to FindImageAtPosition as the z of
						// the lookup position.
						c_img.DO.GetS(0x20, 0x32, 2, ref prime_img_start);

						Image overlay_im = (Image)(overlay_V.imgs[overlay_V.FindImageAtPosition(new float[3] { 0f, 0f, QCImage.Image.atof(prime_img_start) }, 1.0f)]);

						// The overlay slice is rendered with the overlay viewport's own window and
						// level, not the primary image's.
						Bitmap overlay_bm = overlay_im.GetBitmap(overlay_V.img.m_window, overlay_V.img.m_level);
						if (overlay_bm != null)
						{
							if (overlay_V.Palette != null)
								overlay_bm.Palette = overlay_V.Palette;

							c_img.DO.GetS(0x28, 0x30, 1, ref prime_start_d);
							overlay_im.DO.GetS(0x28, 0x30, 1, ref scout_start_d);
							

							float zoom_factor_x, zoom_factor_y;
							// The scale is the width ratio of the two bitmaps times the ratio of
							// the two values read from each dataset. With widths 512 and 256 and
							// values 0.5 and 1.0, 2*0.5=1, so the overlay fills the primary
							// rectangle exactly.
							zoom_factor_x = ((float)(bm.Width)) / ((float)(overlay_bm.Width));
							zoom_factor_y = QCImage.Image.atof(prime_start_d)/QCImage.Image.atof(scout_start_d);
							zoom_factor_x *= zoom_factor_y;

							Rectangle dest = cells[cell_index];
							int overlay_rect_width, overlay_rect_height;
							// Both sides are divided by the same factor, so the overlay keeps the
							// primary rectangle's proportions and is centred inside it.
							overlay_rect_width = (int)((float)(dest.Width)/zoom_factor_x);
							overlay_rect_height = (int)((float)(dest.Height)/zoom_factor_x);

							Rectangle r_overlay = new Rectangle(dest.X + (dest.Width - overlay_rect_width) / 2, dest.Y + (dest.Height - overlay_rect_height) / 2, overlay_rect_width, overlay_rect_height);
							
							ColorPalette cp2 = null;
							if (overlay_V.Palette != null)
							{
								cp2 = overlay_bm.Palette;
								overlay_bm.Palette = overlay_V.Palette;
							}
							g.DrawImage(overlay_bm, r_overlay, 0, 0, overlay_bm.Width, overlay_bm.Height, GraphicsUnit.Pixel, alpha_attr);
							if (cp2 != null)
								overlay_bm.Palette = cp2;
						}
						alpha_attr.Dispose();
					}
				}
				catch { }

				g.SetClip(client_rect_);

				// Overlays are drawn again after the bitmap so they appear above it; the clip is
				// reset before each stage.
				c_img.DrawOverlays(g, this, cell_index);

				g.SetClip(client_rect_);
				c_img.DrawLines(g, leftfont, this, cell_index);

				if (v.DrawTextOverlays)
				{
					// Render Multi Frame Icon if:
					// 1. Image object is multiple frame
					// 2. Viewer height is 256
					string nof = "";

					// A value that is not numeric makes Int32.Parse throw, which ends this cell's
					// painting in the caller's per-cell catch.
					if (c_img.DO.GetS(0x28, 8, ref nof) && Int32.Parse(nof) > 1)
					{
						Size viewerSize = v.ClientSize;
						if (viewerSize.Height == 256)
						{
							try
							{
								// The icon is placed at fixed viewport coordinates, not relative
								// to the cell, and drawn from a clone that is disposed right
								// after.
								Point p = new Point(5, 85);
								Bitmap image_clone = (Bitmap)m_multiFrameIcon.Clone();

								g.DrawImage(image_clone, p);
								image_clone.Dispose();
							}
							catch
							{
							}
						}
					}

					c_img.DrawTextOverlays(g, leftfont, client_rect_, this, cell_index);
				}

				if (v.DrawGSPS)
					c_img.DrawGSPSOverlays(g, leftfont, client_rect_, this, cell_index);

				if (v.DrawCaliper)
				{
					try
					{
						c_img.DrawCaliper(g, leftfont, this, cell_index, client_rect);
					}
					catch { }
				}

				if (v.DrawScoutLine)
				{
					c_img.DrawScoutLine(g, client_rect_, this, cell_index);
				}

				if (v.DrawTextOverlays)
					c_img.DrawOrientationLabels(g, leftfont, client_rect_, this);
			}

			leftfont.Dispose();

			// The border is one pixel short in width and height so its right and bottom edges stay
			// inside the clip.
			if (v.highlight > 0)
			{
				g.SetClip(client_rect_);
				g.DrawRectangle(this.highlightPen, client_rect_.X, client_rect_.Y, client_rect_.Width-1, client_rect_.Height-1);
			}

			if (v.pbar != null)
			{
				float pct = v.pbar.Get();
				// The bar shows only while progress is strictly between 0 and 1. It is half the
				// cell width, centred, 6 pixels high at the bottom; with width 400 and pct 0.25
				// the frame spans x+100 to x+300 and the fill is 50 wide.
				if (pct < 1.0f && pct > 0.0f && c_img != null)
				{
					SolidBrush b = new SolidBrush(v.pbar.color);

					Rectangle r1 = client_rect_;
					Rectangle r = new Rectangle(r1.X + r1.Width/4, r1.Bottom - 6, r1.Width/2, 6);

					Rectangle r2 = r;
					r2.Width = (int)(r.Width * pct);

					g.FillRectangle(b, r2);
					Draw3DBorder(g, r);

					b.Dispose();
				}
			}

			// Render widgets and controls
			ArrayList widgets_w_controls = new ArrayList();
			// Both live and committed widgets are redrawn each paint, scaled by displayed cell
			// height over image height and placed from their image-space point in user_data; a
			// cell 200 high showing a 400-row image gives zoom 0.5.
			widgets_w_controls.AddRange(c_img.Widgets);
			widgets_w_controls.AddRange(c_img.WidgetsCommitted);

			foreach (PgfImage w_ in widgets_w_controls)
			{
				((PgfWidget)w_).Zoom = (1.0f * cells[cell_index].Height) / c_img.m_height;
				w_.Location = ImageToDisplay((Point)((PgfWidget)w_).user_data, cell_index);

				((PgfWidget)w_).Render(g);
			}

			foreach (Control c in c_img.Controls)
			{
				if (c is PgfControl)
				{
					PgfControl pc = (PgfControl)c;
					Point nl = ImageToDisplay((Point)((Control)pc).Tag, cell_index);
					pc.Zoom = (1.0f * cells[cell_index].Height) / c_img.m_height;
					// A control is moved only when its new position differs by more than one pixel
					// in total, so rounding does not reposition it on every paint.
					if (Math.Abs(nl.X - ((Control)pc).Location.X) + Math.Abs(nl.Y - ((Control)pc).Location.Y) > 1)
						((Control)pc).Location = nl;
					pc.PrintWindow(g);
				}
			}
		}
		/// <summary>
		/// Splits the client area evenly with integer division; leftover pixels at the right and
		/// bottom belong to no cell. With width 1001 and 2 columns each cell is 500 wide and column
		/// 1000 is outside every cell.
		/// </summary>
		public Rectangle get_cell_client_rect(int cell_index)
		{
			int cw = this.ClientRectangle.Width / n_cols;
			int ch = this.ClientRectangle.Height / n_rows;

			int rr = cell_index / n_cols;

			return new Rectangle((cell_index % n_cols) * cw, rr*ch, cw, ch);
		}

		/// <summary>
		/// Returns the first cell whose rectangle contains the point, or -1 when it lies in none,
		/// including the leftover strip.
		/// </summary>
		public int get_cell_index(Point p)
		{
			for (int i = 0; i < this.cells.Length; i++)
			{
				if (this.get_cell_client_rect(i).Contains(p))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Dark top and left lines with white bottom and right lines give a sunken frame; bw keeps
		/// the far edges inside r.
		/// </summary>
		private void Draw3DBorder(Graphics g, Rectangle r)
		{
			int bw = (int)Pens.White.Width;
			g.DrawLine(Pens.DarkGray, new Point(r.Left, r.Top), new Point(r.Right-bw, r.Top));
			g.DrawLine(Pens.DarkGray, new Point(r.Left, r.Top), new Point(r.Left, r.Bottom-bw));
			g.DrawLine(Pens.White, new Point(r.Left, r.Bottom-bw), new Point(r.Right-bw, r.Bottom-bw));
			g.DrawLine(Pens.White, new Point(r.Right-bw, r.Top), new Point(r.Right-bw, r.Bottom-bw));
		}

		/// <summary>
		/// Focuses and captures the mouse, stops cine, raises VPMouseDown, records the clicked
		/// cell, and for the left button either reopens a selected overlay or steps the current
		/// tool.
		/// </summary>
		private void Viewport_MouseDown(object sender, MouseEventArgs e)
		{
			Viewport pb = (Viewport)sender;

			pb.Focus();
			pb.Capture = true;

			if (cine)
			{
				// If it is a cine stack, it stops the cine.
				Cine();
			}

			if (VPMouseDown != null)
			{
				VPMouseDown(sender, e);
			}

			int c = get_cell_index(e.Location);
			this.cell_index = c;

			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				pb.current_index = c;
				this.click_location = this.lastpos = e.Location;
				Overlay lo = null;

				try
				{
					// If there is an existing measurement overlay that's selected, activate it and punt
					foreach (Overlay o in (pb.get_cell_image(c).MeasureOverlays))
					{
						if (o.selected)
						{
							pb.get_cell_image(c).MeasureOverlays.Remove(o);
							pb.Invalidate();

							lo = o;
							lo.selected = false;

							if (o is LineOverlay)
								pb.tool = Viewport.ToolType.TOOL_MEASURE_LINE;
							else if (o is AngleOverlay)
								pb.tool = Viewport.ToolType.TOOL_MEASURE_ANGLE;
							else if (o is CobbAngleOverlay)
								pb.tool = Viewport.ToolType.TOOL_MEASURE_COBBANGLE;
							else if (o is ROIOverlay)
								pb.tool = Viewport.ToolType.TOOL_MEASURE_ROI;

							break;
						}
					}

					// Box overlays get the same reopen treatment; an unselected filled box under
					// the click instead opens an editable TextBox laid over it.
					if (lo == null)
					{
						// If there is an existing annotation overlay that's selected, activate it and punt
						foreach (Overlay o in pb.get_cell_image(c).BoxOverlays)
						{
							// The cast assumes every entry is a BoxOverlay; any other type throws
							// into the catch below and ends this search.
							BoxOverlay lo2 = (BoxOverlay)o;

							if (o.selected)
							{
								pb.get_cell_image(c).BoxOverlays.Remove(o);
								pb.Invalidate();

								lo = o;
								lo.selected = false;

								lo2 = (BoxOverlay)lo;
								lo2.finalized = false;

								if (lo2.fill_inside)
									pb.tool = Viewport.ToolType.TOOL_MASK;
								else
									pb.tool = Viewport.ToolType.TOOL_SHUTTER;

								break;
							}
							else {
								// Check if it is an annotation
								if (lo2.fill_inside) {
									Rectangle r = new Rectangle();
									
									Point p1 = pb.ImageToDisplay(o.ip1, c);
									Point p2 = pb.ImageToDisplay(o.ip2, c);
									r.X = Math.Min(p1.X, p2.X);
									r.Y = Math.Min(p1.Y, p2.Y);
									r.Width = Math.Abs(p2.X - p1.X);
									r.Height = Math.Abs(p2.Y - p1.Y);

									// Check is click is in rectangle of annotation area - puts it in editing mode
									if (r.Contains(this.click_location))
									{
										// Create new TextBox for annotation editing
										TextBox tb = new TextBox();
										tb.Tag = o;
										tb.Text = lo2.text;
						
										tb.Location = new Point(r.X-1, r.Y-1);
										tb.AcceptsReturn = true;
										tb.Multiline = true;
										tb.WordWrap = false;
										tb.ClientSize = r.Size + new Size(1, 1);
										tb.BackColor = Color.Black;
						
										tb.ForeColor = Color.White;

										tb.ContextMenu = new ContextMenu();
										tb.ContextMenu.MenuItems.Add(new MenuItem(mLocalizer.Format("Cut"), new EventHandler(CutText)));
										tb.ContextMenu.MenuItems.Add(new MenuItem(mLocalizer.Format("Copy"), new EventHandler(CopyText)));
										tb.ContextMenu.MenuItems.Add(new MenuItem(mLocalizer.Format("Paste"), new EventHandler(PasteText)));
										tb.ContextMenu.MenuItems.Add(new MenuItem(mLocalizer.Format("Select All"), new EventHandler(SelectAllText)));
										tb.ContextMenu.MenuItems.Add(new MenuItem("-"));
										tb.ContextMenu.MenuItems.Add(new MenuItem(mLocalizer.Format("Choose Font"), new EventHandler(ChooseFont)));

										// The stored font is in image units and is scaled to
										// screen by cell height over image height; 12 points with
										// a 200-pixel cell over 400 image rows shows at 6 points.
										float zoom_factor = (float)(this.cells[c].Height) / (float)(img.m_height);
										if (lo2.Font == null)
											lo2.Font = new Font("Arial", 12);

										tb.Font = new Font(lo2.Font.FontFamily, lo2.Font.Size * zoom_factor, lo2.Font.Style);

										// All three events end in textBox_Leave, which commits
										// only when the cursor is outside the box.
										tb.MouseLeave += new EventHandler(textBox_Leave);
										tb.Leave += new EventHandler(textBox_Leave);
										tb.LostFocus += new EventHandler(textBox_Leave);
										pb.Controls.Add(tb);
									}
								}
							}
						}
					}
				}
				catch {}

				// Activate the appropriate tool.

				if (pb.tool == Viewport.ToolType.TOOL_MEASURE_LINE)
				{
					try
					{
						// A first click starts a line at ip1; the next click while edit_lo is set
						// supplies ip2.
						if (lo == null && edit_lo == null)
						{
							lo = new LineOverlay();
							lo.ip1 = pb.DisplayToImage(lastpos, c);
						}
						else if (edit_lo != null)
						{
							lo = edit_lo;
							lo.ip2 = pb.DisplayToImage(lastpos, c);
							// Both coordinates within 3 units counts as a click rather than a
							// line, so the overlay is dropped, the tool reverted, and the throw
							// skips re-adding it.
							if (Math.Abs(lo.ip1.X - lo.ip2.X) < 3 && Math.Abs(lo.ip1.Y - lo.ip2.Y) < 3)
							{
								pb.get_cell_image(c).MeasureOverlays.Remove(lo);
								pb.Invalidate();
								edit_lo = null;
								pb.RevertTool();
								throw new Exception();
							}
						}

						// Remove then Add keeps one copy and moves it to the end of the list.
						pb.get_cell_image(c).MeasureOverlays.Remove(lo);
						pb.get_cell_image(c).MeasureOverlays.Add(lo);
						edit_lo = lo;
					}
					catch{}
					this.Cursor = Cursors.Arrow;
				}
				else if (pb.tool == Viewport.ToolType.TOOL_MEASURE_ANGLE)
				{
					try
					{
						AngleOverlay ao;
						// The angle is built across clicks: the first sets ip1 and waits for point
						// 2, the next records ip2 and waits for point 3; returning there avoids
						// adding the overlay twice.
						if (lo == null && edit_lo == null)
						{
							ao = new AngleOverlay();
							ao.ip1 = pb.DisplayToImage(lastpos, c);
							ao.current_point = 2;
							ao.ip2 = new Point();
							lo = ao;
						}
						else
						{
							if (edit_lo != null)
							{
								ao = (AngleOverlay)edit_lo;
								if (ao.current_point == 2)
								{
									ao.ip2 = pb.DisplayToImage(lastpos, c);
									ao.ip3 = new Point();
									ao.current_point = 3;
								}

								return;
							}
							else
							{
								ao = (AngleOverlay)lo;
							}
						}

						pb.get_cell_image(c).MeasureOverlays.Add(lo);
						edit_lo = lo;
					}
					catch{}
					this.Cursor = Cursors.Arrow;
				}
				else if (pb.tool == Viewport.ToolType.TOOL_MEASURE_ROI)
				{
					try
					{
						if (lo == null && edit_lo == null)
						{
							lo = new ROIOverlay();
							lo.ip1 = pb.DisplayToImage(lastpos, c);
						}
						else if (edit_lo != null)
						{
							lo = edit_lo;
							lo.ip2 = pb.DisplayToImage(lastpos, c);
							// Unlike the line tool, the ROI is discarded when either side is under
							// 3 units, and the tool is not reverted.
							if (Math.Abs(lo.ip1.X - lo.ip2.X) < 3 || Math.Abs(lo.ip1.Y - lo.ip2.Y) < 3)
							{
								pb.get_cell_image(c).MeasureOverlays.Remove(lo);
								pb.Invalidate();
								edit_lo = null;
								throw new Exception();
							}
						}

						pb.get_cell_image(c).MeasureOverlays.Remove(lo);
						pb.get_cell_image(c).MeasureOverlays.Add(lo);
						edit_lo = lo;
					}
					catch{}
					this.Cursor = Cursors.Arrow;
				}
				else if (pb.tool == Viewport.ToolType.TOOL_MEASURE_COBBANGLE)
				{
					try
					{
						CobbAngleOverlay cao;
						// Same click sequence as the angle tool, extended to four points: each
						// click while editing fills the point named by current_point and advances
						// it.
						if (lo == null && edit_lo == null)
						{
							cao = new CobbAngleOverlay();
							cao.ip1 = pb.DisplayToImage(lastpos, c);
							cao.current_point = 2;
							cao.ip2 = new Point();
							lo = cao;
						}
						else
						{
							if (edit_lo != null)
							{
								cao = (CobbAngleOverlay)edit_lo;
								if (cao.current_point == 2)
								{
									cao.ip2 = pb.DisplayToImage(lastpos, c);
									cao.ip3 = new Point();
									cao.current_point = 3;
								}
								else if (cao.current_point == 3)
								{
									cao.ip3 = pb.DisplayToImage(lastpos, c);
									cao.ip4 = new Point();
									cao.current_point = 4;
								}

								return;
							}
							else
							{
								cao = (CobbAngleOverlay)lo;
							}
						}

						pb.get_cell_image(c).MeasureOverlays.Add(lo);
						edit_lo = lo;
					}
					catch{}
					this.Cursor = Cursors.Arrow;
				}
				else if (pb.tool == Viewport.ToolType.TOOL_MEASURE_POINT)
				{
					// Each press replaces the tooltip, disposing the previous one first.
					if (ttp != null)
						ttp.Dispose();
					ttp = new ToolTip();
					ttp.SetToolTip(pb, "");
				}
				else if (pb.tool == Viewport.ToolType.TOOL_WL || pb.tool == Viewport.ToolType.TOOL_ZOOM)
				{
					// For window/level and zoom drags the cursor is hidden and tagged, and caliper
					// and GSPS window/level drawing are turned off.
					Cursor.Hide();
					this.Cursor.Tag = "hidden";
					this.DrawCaliper = false;
					this.allowDrawGSPSWL = false;
				}
				else if (pb.tool == Viewport.ToolType.TOOL_MASK || pb.tool == Viewport.ToolType.TOOL_SHUTTER)
				{
					try
					{
						BoxOverlay bo;
						// A new box starts with both corners at the click; the shutter tool clears
						// fill_inside. Later clicks while editing only move ip2.
						if (lo == null && edit_lo == null)
						{
							bo = new BoxOverlay();
							bo.ip1 = pb.DisplayToImage(lastpos, c);
							bo.ip2 = bo.ip1;
							if (pb.tool == Viewport.ToolType.TOOL_SHUTTER)
							{
								bo.fill_inside = false;
							}
						}
						else
						{
							if (edit_lo != null)
							{
								bo = (BoxOverlay)edit_lo;
								bo.ip2 = pb.DisplayToImage(lastpos, c);
								return;
							}
							else
							{
								bo = (BoxOverlay)lo;
							}
						}

						pb.get_cell_image(c).BoxOverlays.Add(bo);
						edit_lo = bo;
					}
					catch{}
				}
				else if (pb.tool == Viewport.ToolType.TOOL_GLIFF)
				{
					Image i = pb.get_cell_image(c);

					// The focused widget gets first chance at the click; otherwise focus is
					// cleared and the first enabled widget hit in list order takes focus, with the
					// right button opening its menu instead of a press.
					if (i.m_FocusedWidget != null && i.m_FocusedWidget.Enabled && i.m_FocusedWidget.HitTest(e.X, e.Y))
					{
						if (MouseButtons == MouseButtons.Right)
						{
							i.m_FocusedWidget.ShowMenu(this, e.X, e.Y);
						}
						else
							i.m_FocusedWidget.MouseDown(e.X, e.Y);

						return;
					}
					else if (i.m_FocusedWidget != null && i.m_FocusedWidget.Enabled && !i.m_FocusedWidget.HitTest(e.X, e.Y))
					{
						i.FocusWidget(null);
					}
	
					foreach (PacsForm.PgfWidget w in i.Widgets)
					{
						if (w.Enabled && w.HitTest(e.X, e.Y))
						{
							i.FocusWidget(w);
							
							if (MouseButtons == MouseButtons.Right)
							{
								w.ShowMenu(this, e.X, e.Y);
							}
							else
								w.MouseDown(e.X, e.Y);

							return;
						}
					}

					// Click outside of current focused widget
					if (i.m_FocusedWidget != null && i.m_FocusedWidget.Enabled)
					{
						i.FocusWidget(null);
						return;
					}
				}
			}
			else if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				// A right click only records its position.
				this.click_location = e.Location;
			}
        }
        
		private void CopyText(object sender, EventArgs e)
		{
			// The TextBox is found through the menu item's parent context menu, whose
			// SourceControl is the box that owns it.
			TextBox tb = (TextBox)((ContextMenu)((MenuItem)sender).Parent).SourceControl;
			tb.Copy();
		}

		private void PasteText(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)((ContextMenu)((MenuItem)sender).Parent).SourceControl;
			tb.Paste();
		}

		private void CutText(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)((ContextMenu)((MenuItem)sender).Parent).SourceControl;
			tb.Cut();
		}

		private void SelectAllText(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)((ContextMenu)((MenuItem)sender).Parent).SourceControl;
			tb.SelectAll();
		}

		private void ChooseFont(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)((ContextMenu)((MenuItem)sender).Parent).SourceControl;
			FontDialog fonter = new FontDialog();
			fonter.Font = tb.Font;
			if (fonter.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
			{
				BoxOverlay o = (BoxOverlay)tb.Tag;

				// We need to adjust for zoom factors when modifying font-size
				float zoom_factor = (float)(this.cells[this.cell_index].Height) / (float)(img.m_height);
				o.Font = new Font(fonter.Font.FontFamily, fonter.Font.Size/zoom_factor, fonter.Font.Style);
				tb.Font = fonter.Font;
				this.Invalidate();
			}
		}

		private void textBox_Leave(object sender, EventArgs e)
		{
			TextBox tb = (TextBox)sender;

			// Because MouseLeave, Leave and LostFocus all arrive here, the cursor check keeps the
			// editor open while the pointer is still over it.
			if (!tb.ClientRectangle.Contains(tb.PointToClient(Cursor.Position)))
			{
				BoxOverlay o = (BoxOverlay)tb.Tag;
				o.text = tb.Text;

				// We need to adjust for zoom factors when modifying font-size
				float zoom_factor = (float)(this.cells[this.cell_index].Height) / (float)(img.m_height);
				o.Font = new Font(tb.Font.FontFamily, tb.Font.Size/zoom_factor, tb.Font.Style);

				this.Controls.Remove(tb);
				tb.ContextMenu.Dispose();
				this.BeginInvoke(new MethodInvoker(tb.Dispose)); // once its own event is done
			}
		}
	}
}
