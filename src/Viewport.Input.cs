/*
 * Turns mouse and keyboard input on the viewer control into window/level, zoom, pan, measurement
 * and mask edits, and into hover selection of drawn overlays. Mouse-move either moves the overlay
 * being drawn (edit_lo), applies the current tool from the movement since the last event, or
 * hit-tests overlays. Mouse-up then commits or discards that overlay, spreads settings to other
 * images and clears current_index. The wheel, the keys and the cine timers all change the shown
 * position through ScrollImages, and cine pacing runs on two timers that share nextloaded, cnt and
 * the target rate kept in timer2.Tag. DisplayToImage and ImageToDisplay convert points between a
 * cell rectangle and image pixels under the combined rotate/flip transform.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using I18N;
using System.Threading;
using System.Xml;

namespace QCImage
{
    public partial class Viewport : System.Windows.Forms.PictureBox
    {
        /// <summary>
        /// Ends a press by releasing capture, fixing the cell, finishing the current tool's work
        /// and restoring the cursor. A button other than the left one offers to delete a selected
        /// overlay in that cell instead.
        /// </summary>
        void Viewport_MouseUp(object sender, MouseEventArgs e)
        {
            Viewport tg = (Viewport)sender;
            // Taking focus here lets the keyboard shortcuts in Viewport_KeyDown reach this
            // viewport after any click.
            tg.Focus();
            tg.Capture = false;
            int n = get_cell_index(e.Location);
            // A cell fixed earlier in the drag (current_index >= 0) overrides the cell under the
            // pointer, so a drag that strays into a neighbouring cell still finishes on the cell
            // where it began.
            if (tg.current_index >= 0) n = tg.current_index;

            // A focused widget in the fixed cell is told of the release before any tool handling
            // runs.
            if (tg.get_cell_image(current_index) != null && tg.get_cell_image(current_index).m_FocusedWidget != null)
                    tg.get_cell_image(current_index).m_FocusedWidget.MouseUp();

            // Only the left button drives tools; every other button goes to RemoveOverlay further
            // down.
            if (e.Button == MouseButtons.Left)
            {
                if (tg.tool == ToolType.TOOL_WL || tg.tool == ToolType.TOOL_ZOOM)
                {
                    if (tg.tool == ToolType.TOOL_WL)
                    {
                        try
                        {
                            // The window and level left on cell n by the drag are pushed to every
                            // visible cell. Cell n is re-rendered through the overload that also
                            // takes the control size, and the other cells through the two-argument
                            // overload.
                            int window = tg.get_cell_image(n).m_window;
                            int level = tg.get_cell_image(n).m_level;
                            for (int i = 0; i < cells.Length; i++)
                            {
                                Image im = tg.get_cell_image(i);
                                if (im != null)
                                {
                                    im.SetPresentation(tg);
                                    if (i == n)
                                        im.GetBitmap(window, level, true, tg.Size);
                                    else
                                        im.GetBitmap(window, level);
                                }
                            }
                            tg.Invalidate();
                            // After the visible cells, ApplyWindowLevelToAllSlices carries the
                            // setting to every other loaded image, and wlChanged listeners then
                            // get the final values. Any failure, such as an empty cell n, is
                            // swallowed so the cursor still gets restored below.
                            ApplyWindowLevelToAllSlices(get_cell_image(n));
                            if (wlChanged != null) wlChanged(this, window, level);
                        }
                        catch { }
                    }

                    // delta is the offset from the release point back to click_location. A press
                    // at (100,100) and a release at (140,90) give delta (-40,10), so the screen
                    // cursor moves back to where the press began.
                    Point delta = new Point(-e.X + click_location.X, -e.Y + click_location.Y);

                    Cursor.Position = new Point(Cursor.Position.X + delta.X, Cursor.Position.Y + delta.Y);
                    // The cursor marked hidden during the drag is shown again and the mark is
                    // cleared, so the second check at the end of the method does nothing.
                    if ((string)this.Cursor.Tag == "hidden")
                    {
                        System.Windows.Forms.Cursor.Show();
                        this.Cursor.Tag = null;
                    }
                    tg.DrawCaliper = true;
                    tg.Invalidate();
                }
                else if (tg.tool == ToolType.TOOL_MEASURE_LINE)
                {
                    try
                    {
                        // If edit_lo is null or not a LineOverlay, the access throws and the catch
                        // drops it. A line whose second point is still empty stays in edit, so the
                        // next press goes on with the same line.
                        LineOverlay lo = (LineOverlay)edit_lo;
                        if (lo.ip2 != Point.Empty)
                        {
                            if (VPoverlayChanged != null)
                                VPoverlayChanged(this);
                            edit_lo = null;
                            tg.RevertTool();
                        }
                    }
                    catch
                    {
                        // The catch path takes the unfinished overlay out of cell n, redraws and
                        // returns to the previous tool.
                        tg.get_cell_image(n).MeasureOverlays.Remove(edit_lo);
                        tg.Invalidate();
                        edit_lo = null;
                        tg.RevertTool();
                    }
                }
                else if (tg.tool == ToolType.TOOL_MEASURE_ANGLE)
                {
                    try
                    {
                        // An angle is complete once its third point is set. Resetting
                        // current_point to 0 stops the next mouse move from treating it as still
                        // being drawn.
                        AngleOverlay ao = (AngleOverlay)edit_lo;
                        if (ao.ip3 != Point.Empty)
                        {
                            if (VPoverlayChanged != null)
                                VPoverlayChanged(this);
                            ao.current_point = 0;
                            edit_lo = null;
                            tg.RevertTool();
                        }
                    }
                    catch
                    {
                        tg.get_cell_image(n).MeasureOverlays.Remove(edit_lo);
                        tg.Invalidate();
                        edit_lo = null;
                        tg.RevertTool();
                    }
                }
                else if (tg.tool == ToolType.TOOL_MEASURE_ROI)
                {
                    try
                    {
                        ROIOverlay lo = (ROIOverlay)edit_lo;
                        if (lo.ip2 != Point.Empty)
                        {
                            if (VPoverlayChanged != null)
                                VPoverlayChanged(this);
                            edit_lo = null;
                            tg.RevertTool();
                        }
                    }
                    catch
                    {
                        tg.get_cell_image(n).MeasureOverlays.Remove(edit_lo);
                        tg.Invalidate();
                        edit_lo = null;
                        tg.RevertTool();
                    }
                }
                else if (tg.tool == ToolType.TOOL_MEASURE_COBBANGLE)
                {
                    try
                    {
                        // A Cobb angle is two separate segments. When the first segment's end is
                        // in place (current_point 2 with ip2 set), point 3 is cleared and made
                        // current, so mouse moves start placing the second segment. The angle is
                        // committed only once ip4 is set.
                        CobbAngleOverlay co = (CobbAngleOverlay)edit_lo;
                        if (co.current_point == 2 && co.ip2 != Point.Empty)
                        {
                            co.ip3 = new Point();
                            co.current_point = 3;
                        }
                        if (co.ip4 != Point.Empty)
                        {
                            if (VPoverlayChanged != null)
                                VPoverlayChanged(this);
                            co.current_point = 0;
                            edit_lo = null;
                            tg.RevertTool();
                        }
                    }
                    catch
                    {
                        tg.get_cell_image(n).MeasureOverlays.Remove(edit_lo);
                        tg.Invalidate();
                        edit_lo = null;
                        tg.RevertTool();
                    }
                }
                else if (tg.tool == ToolType.TOOL_MEASURE_POINT)
                {
                    // Releasing the point tool hides and disposes the pixel-value tooltip that was
                    // shown while dragging.
                    if (ttp != null)
                    {
                        ttp.Hide(tg);
                        ttp.Dispose();
                        ttp = null;
                    }
                }
                else if (tg.tool == ToolType.TOOL_MASK || tg.tool == ToolType.TOOL_SHUTTER)
                {
                    try
                    {
                        // Mask and shutter share BoxOverlay. ip2 snaps to the release point in
                        // image pixels; a release outside the cell makes DisplayToImage throw, and
                        // the inner catch then keeps the ip2 last set by mouse-move.
                        BoxOverlay bo = (BoxOverlay)edit_lo;
                        if (bo.ip2 != Point.Empty)
                        {
                            try { Point pt = tg.DisplayToImage(e.Location, n); bo.ip2 = pt; } catch { }
                            bo.finalized = true;
                            // A box narrower or shorter than 5 image pixels counts as accidental.
                            // For example ip1 (10,10) and ip2 (12,80) give a width of 2, and the
                            // throw sends it to the outer catch, which removes it and reverts the
                            // tool.
                            if (System.Math.Abs(bo.ip1.X - bo.ip2.X) < 5 || System.Math.Abs(bo.ip1.Y - bo.ip2.Y) < 5)
                                throw new Exception();
                            // The series question only comes up with more than one image in the
                            // list; a single image just raises maskChanged with scope 1.
                            if (imgs.Count > 1)
                            {
                                Image curr_img = tg.get_cell_image(n);
                                string otype = "Mask";
                                if (tg.tool == ToolType.TOOL_SHUTTER)
                                    otype = "Shutter";
                                DialogResult answer = DialogResult.No;
                                // For a frame of a multiframe object the user only gets a notice
                                // and answer stays No, so the box then spreads through the frame
                                // loop below rather than the series loop.
                                if (bo.current_point != -2)
                                {//show question only when creating new object, not when loading from DICOM tags
                                    if (curr_img.frame_index > 0 || curr_img.multiframe_already_parsed)
                                    {
                                        //a multiframe image - no way to skip the frame - but assume series
                                        MessageBox.Show(mLocalizer.Format(otype + " will be applied to the entire series."));
                                    }
                                    else
                                        answer = MessageBox.Show(mLocalizer.Format("Apply " + otype.ToLower() + " to entire series?"), mLocalizer.Format(otype + " Tool"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                }
                                else if (bo.propagate_series)
                                    answer = DialogResult.Yes;
                                // The same BoxOverlay instance is added to each other image, so
                                // every image shares one box. propagate_series records this so
                                // that deleting the box later removes it everywhere. maskChanged
                                // gets -1 here and 1 in the other branches.
                                if (answer == DialogResult.Yes)
                                {
                                    bo.propagate_series = true;
                                    foreach (Image im in imgs)
                                    {
                                        if (im != curr_img && !im.BoxOverlays.Contains(bo))
                                        {
                                            im.SetPresentation(tg);
                                            im.BoxOverlays.Add(bo);
                                        }
                                    }
                                    if (maskChanged != null)
                                        maskChanged(this, -1, bo.ip1, bo.ip2);
                                }
                                else
                                {
                                    if (curr_img.frame_index > 0 || curr_img.multiframe_already_parsed)
                                    {//propagate to other frames
                                        // prop_index is the position in imgs of frame 0 of the
                                        // current object: index + n minus frame_index. With index
                                        // 20, n 0 and frame_index 3 the loop starts at 17 and
                                        // stops at the first image after 20 whose frame_index is
                                        // 0, which is where the next object begins.
                                        int prop_index = index + n - curr_img.frame_index;
                                        for (int i = prop_index; i < imgs.Count; i++)
                                        {
                                            Image im = (Image)imgs[i];
                                            if (i > index + n && im.frame_index == 0) break;
                                            if (im != curr_img && !im.BoxOverlays.Contains(bo))
                                            {
                                                im.SetPresentation(tg);
                                                im.BoxOverlays.Add(bo);
                                            }
                                        }
                                    }
                                    if (maskChanged != null)
                                        maskChanged(this, 1, bo.ip1, bo.ip2);
                                }
                            }
                            else
                                if (maskChanged != null)
                                    maskChanged(this, 1, bo.ip1, bo.ip2);
                            // A committed mask or shutter leaves the tool selected; only the
                            // failure path below calls RevertTool.
                            edit_lo = null;
                            tg.Invalidate();
                        }
                    }
                    catch
                    {
                        tg.get_cell_image(n).BoxOverlays.Remove(edit_lo);
                        edit_lo = null;
                        tg.Invalidate();
                        tg.RevertTool();
                    }
                }
            }
            else
                RemoveOverlay(tg, n);
            // Clearing current_index makes the next mouse move hit-test the cell under the pointer
            // again.
            tg.current_index = -1;
            if ((string)this.Cursor.Tag == "hidden")
            {
                System.Windows.Forms.Cursor.Show();
                this.Cursor.Tag = null;
            }
        }

        /// <summary>
        /// Moves the first shown index back by delta, so a positive delta goes toward earlier
        /// images. With loop the double modulo wraps negatives into range: 10 images, index 0,
        /// delta 1 gives -1, then (-1 % 10 + 10) % 10 = 9. Without loop the index is clamped
        /// between 0 and the start of the last page: 10 images in 4 cells gives 9 / 4 * 4 = 8.
        /// </summary>
        public void ScrollImages(int delta, bool loop)
        {
            int new_index = index - delta;
            if (loop)
                new_index = (new_index % imgs.Count + imgs.Count) % imgs.Count;
            else
                new_index = Math.Max(0, Math.Min(new_index, (imgs.Count - 1) / cells.Length * cells.Length));
            ReplaceImage(new_index);
        }

        void Viewport_MouseWheel(object sender, MouseEventArgs e)
        {
            // A standard wheel notch reports 120, so each notch moves one image and wheel-up goes
            // to earlier images. A partial delta under 120 truncates to 0 and reloads the current
            // index.
            ScrollImages(e.Delta / 120, false);
        }

        /// <summary>
        /// Runs in one of three modes: the overlay being drawn follows the pointer, a left drag
        /// applies the current tool, or with no button held the overlay under the pointer gets
        /// selected. Exceptions are swallowed so that lastpos, the event and the repaint at the end
        /// still happen.
        /// </summary>
        void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            int n = get_cell_index(e.Location);
            if (current_index >= 0) n = current_index;
            Image im = get_cell_image(n);
            // dx and dy are measured from the previous move event, so each tool gets small steps
            // that add up over the drag.
            int dx = e.X - lastpos.X, dy = e.Y - lastpos.Y;
            try
            {
                if (edit_lo != null)
                {
                    // the overlay being drawn follows the mouse: the point it waits for, by its current_point
                    Point pt = DisplayToImage(e.Location, n);
                    if (edit_lo is AngleOverlay && edit_lo.current_point == 3)
                        ((AngleOverlay)edit_lo).ip3 = pt;
                    else if (edit_lo is CobbAngleOverlay && edit_lo.current_point == 3)
                        ((CobbAngleOverlay)edit_lo).ip3 = pt;
                    else if (edit_lo is CobbAngleOverlay && edit_lo.current_point == 4)
                        ((CobbAngleOverlay)edit_lo).ip4 = pt;
                    else
                        edit_lo.ip2 = pt;
                }
                else if (e.Button == MouseButtons.Left && im != null)
                {
                    switch (tool)
                    {
                        case ToolType.TOOL_WL:
                            im.SetPresentation(this);
                            // Horizontal movement changes the window and vertical movement the
                            // level, one unit per pixel. A drag of 5 px right and 3 px down raises
                            // the window by 5 and the level by 3.
                            im.GetBitmap(im.m_window + dx, im.m_level + dy, true, Size);
                            if (wlChanged != null) wlChanged(this, im.m_window, im.m_level);
                            break;
                        case ToolType.TOOL_ZOOM:
                            // Each pixel of upward movement multiplies the zoom by 1.01 and each
                            // pixel downward divides by it. Ten pixels up gives 1.01^10, about
                            // 1.105; all cell rectangles are then emptied.
                            zoom_factor *= (float)Math.Pow(1.01, -dy);
                            for (int i = 0; i < cells.Length; i++)
                                cells[i] = new Rectangle();
                            break;
                        case ToolType.TOOL_PAN:
                            // Panning moves only cell n's rectangle. Because the cells hold
                            // Rectangle values, Offset changes the array element in place, and
                            // both coordinate mappings follow the moved rectangle.
                            cells[n].Offset(dx, dy);
                            break;
                        case ToolType.TOOL_MEASURE_POINT:
                            Point ipt = DisplayToImage(e.Location, n);
                            // The tooltip shows the pixel value under the pointer and sits 10 px
                            // right and below it.
                            if (ttp != null) ttp.Show(im.GetPixelValue(ipt.X, ipt.Y), this, e.X + 10, e.Y + 10);
                            break;
                        case ToolType.TOOL_GLIFF:
                            if (im.m_FocusedWidget != null)
                                im.m_FocusedWidget.user_data = DisplayToImage(new Point(im.m_FocusedWidget.Location.X + dx, im.m_FocusedWidget.Location.Y + dy), n);
                            break;
                        case ToolType.TOOL_REASSIGN:
                            // DoDragDrop does not return until the drop ends, and the image itself
                            // is the dragged data.
                            DoDragDrop(im, DragDropEffects.Copy | DragDropEffects.Move);
                            break;
                    }
                }
                else if (e.Button == MouseButtons.None)
                {
                    // a measurement or box overlay under the pointer becomes selected
                    bool found = false;
                    // A 7 px pen gives IsOutlineVisible a hit band of about 3.5 px on each side of
                    // an outline.
                    Pen near = new Pen(Color.Black, 7);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        Image ci = get_cell_image(i);
                        if (ci == null) continue;
                        // Measurements are tested before boxes, and each overlay in every cell is
                        // reassigned, so only the first hit in cell n ends up selected and every
                        // other overlay is cleared.
                        ArrayList overlays = new ArrayList(ci.MeasureOverlays);
                        overlays.AddRange(ci.BoxOverlays);
                        foreach (Overlay o in overlays)
                        {
                            GraphicsPath gp = new GraphicsPath();
                            Point p1 = ImageToDisplay(o.ip1, i), p2 = ImageToDisplay(o.ip2, i);
                            // r spans ip1 and ip2 whatever the drag direction and is used only for
                            // the ellipse and rectangle shapes.
                            Rectangle r = Rectangle.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
                            if (o is ROIOverlay)
                                gp.AddEllipse(r);
                            else if (o is BoxOverlay)
                                gp.AddRectangle(r);
                            else
                                gp.AddLine(p1, p2);
                            // An angle's second arm starts at the shared vertex p2 within the same
                            // figure. A Cobb angle's second segment starts a new figure, so its
                            // two lines are tested as separate strokes.
                            if (o is AngleOverlay)
                                gp.AddLine(p2, ImageToDisplay(((AngleOverlay)o).ip3, i));
                            if (o is CobbAngleOverlay)
                            {
                                gp.StartFigure();
                                gp.AddLine(ImageToDisplay(((CobbAngleOverlay)o).ip3, i), ImageToDisplay(((CobbAngleOverlay)o).ip4, i));
                            }
                            // The hit test uses the outline, not the fill, so an ROI or box is
                            // picked only near its edge and not from its inside.
                            o.selected = !found && i == n && gp.IsOutlineVisible(e.Location, near);
                            found |= o.selected;
                            gp.Dispose();
                        }
                    }
                    near.Dispose();
                }
            }
            catch { }
            // lastpos is updated only after the tool work, so the next event's dx and dy are
            // measured from this point.
            lastpos = e.Location;
            if (VPMouseMoved != null)
                VPMouseMoved(sender, e);
            Invalidate();
        }

        /// <summary>
        /// Copies the window and level of curimg to every other image, working in rescaled units.
        /// curimg's values become window*slope and level*slope + intercept, and each other image
        /// gets them converted back with its own slope and intercept. Slope 1 and intercept -1024
        /// with window 400 and level 1064 give 400 and 40; an image with slope 2 and intercept 0
        /// then gets window 200 and level 20.
        /// </summary>
        private void ApplyWindowLevelToAllSlices(Image curimg)
        {
            int temp_w = curimg.m_window;
            int temp_l = curimg.m_level;
            allowDrawGSPSWL = false;  //Don't draw GSPS
            temp_w = (int)System.Math.Round((double)(curimg.m_window * curimg.m_rescale_slope));
            temp_l = (int)System.Math.Round((double)(curimg.m_level * curimg.m_rescale_slope + curimg.m_rescale_intercept));

            foreach (Image im in imgs)
            {
                if (im != curimg)
                {
                    // Each other image is set to this viewport's presentation before its
                    // window/level changes, and CleanBM is called on it afterwards.
                    im.SetPresentation(this);
                    im.SetWindowLevel((int)System.Math.Round((double)(temp_w / im.m_rescale_slope)), (int)System.Math.Round((double)((temp_l - im.m_rescale_intercept) / im.m_rescale_slope)));
                    im.CleanBM();
                }
            }
        }

        /// <summary>
        /// Offers to delete the first selected overlay. A valid in_index limits the search to that
        /// cell: with 4 cells, in_index 2 searches only cell 2, while -1 searches cells 0 to 3. It
        /// returns true once a selected overlay is found, whether the user confirms or cancels, and
        /// false when none is found or something throws, such as an empty cell.
        /// </summary>
        public bool RemoveOverlay(Viewport current, int in_index)
        {
            int n_cells = cells.Length;
            if (in_index >= 0 && in_index < n_cells)
                n_cells = in_index + 1;
            else
                in_index = 0;
            try
            {
                for (int i = in_index; i < n_cells; i++)
                {
                    foreach (Overlay ol in current.get_cell_image(i).MeasureOverlays)
                    {
                        if (ol.selected)
                        {
                            if (MessageBox.Show(mLocalizer.Format("Do you want to delete this measurement?"), mLocalizer.Format("Confirm Delete"), MessageBoxButtons.OKCancel) == DialogResult.OK)
                            {
                                // The method returns straight after Remove, so the foreach never
                                // moves on over the list it has just changed.
                                current.get_cell_image(i).MeasureOverlays.Remove(ol);
                                current.Invalidate();
                                if (VPoverlayChanged != null)
                                    VPoverlayChanged(this);
                            }
                            return true;
                        }
                    }
                    foreach (BoxOverlay bo in current.get_cell_image(i).BoxOverlays)
                    {
                        if (bo.selected)
                        {
                            Image im = current.get_cell_image(i);
                            // The word in the prompt comes from fill_inside: a box that fills
                            // inside is called a mask, any other box a shutter.
                            string otype = "mask";
                            if (!bo.fill_inside)
                                otype = "shutter";
                            if (MessageBox.Show(mLocalizer.Format("Do you want to delete this " + otype + "?"), mLocalizer.Format("Confirm Delete"), MessageBoxButtons.OKCancel) == DialogResult.OK)
                            {
                                // A box that was spread to a series or to the frames of a
                                // multiframe object is one shared instance, so it is taken out of
                                // every other image that holds it before being removed from this
                                // one.
                                if (bo.propagate_series || im.frame_index > 0 || im.multiframe_already_parsed)
                                {
                                    foreach (Image nim in imgs)
                                    {
                                        if (nim != im && nim.BoxOverlays.Contains(bo))
                                        {
                                            nim.SetPresentation(current);
                                            nim.BoxOverlays.Remove(bo);
                                        }
                                    }
                                }
                                im.BoxOverlays.Remove(bo);
                                if (maskChanged != null)
                                    maskChanged(this, 1, bo.ip1, bo.ip2);
                                current.Invalidate();
                            }
                            return true;
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        private void Viewport_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Left and Right are marked as input keys so they reach KeyDown instead of being used
            // for focus navigation.
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left ) // if arrow keys, set the IsInputKey flag to true to capture them
                e.IsInputKey = true;
        }

        /// <summary>
        /// Handles the keyboard shortcuts. While any box overlay on img is not finalized, that is,
        /// still being drawn, every key is ignored.
        /// </summary>
        private void Viewport_KeyDown(object sender, KeyEventArgs e)
        {
            foreach (BoxOverlay bo in img.BoxOverlays)
            {
                if (!bo.finalized) return;
            }
            switch (e.KeyCode)
            {	// respond to selected keys for key-down events
                // PageUp and PageDown move a whole page of cells.Length images; Up and Down move
                // one image. Neither wraps at the ends.
                case Keys.PageUp:
                    ScrollImages(cells.Length, false);
                    break;
                case Keys.PageDown:
                    ScrollImages(-cells.Length, false);
                    break;
                case Keys.Up:
                    ScrollImages(1, false);
                    break;
                case Keys.Down:
                    ScrollImages(-1, false);
                    break;
                case Keys.C:
                    Cine();
                    break;
                case Keys.A:
                    {
                        try
                        {
                            // The A key toggles text overlays. When they go off, last_selected
                            // records whether GSPS or the overlay bitmap was showing, and both are
                            // switched off. When they come back on, only the recorded source is
                            // restored, and only if it is still available: GSPS UIDs are present,
                            // or the overlay bitmap is non-empty.
                            DrawTextOverlays = !DrawTextOverlays;
                            if (!DrawTextOverlays)
                            {
                                if (DrawGSPS)
                                    last_selected = "GSPS";
                                else
                                    if (img.load_overlay_bitmap || QCImage.Image.load_bo_by_default && !img.all_overlays_off)
                                        if (!DrawGSPS)
                                            last_selected = "bitmap";
                            }
                            if (!DrawTextOverlays)
                            {
                                DrawGSPS = false;
                                img.load_overlay_bitmap = false;
                                img.all_overlays_off = true;

                                Invalidate();
                            }
                            else
                            {
                                if (last_selected == "GSPS" && gspsUIDs.Count > 0)
                                {
                                    DrawGSPS = true;
                                    last_selected = "";
                                }
                                if (last_selected == "bitmap" && img.m_boverlay != null && img.m_boverlay.Length > 0)
                                {
                                    img.load_overlay_bitmap = true;
                                    img.all_overlays_off = false;
                                    last_selected = "";
                                }
                                Invalidate();
                            }
                        }
                        catch { }
                    }
                    break;

                case Keys.S:
                    // The S key flips scout-line drawing and lets VPScoutValue listeners react to
                    // the new state.
                    DrawScoutLine = !DrawScoutLine;
                    if (VPScoutValue != null)
                        VPScoutValue(this);
                    break;

                // The letter keys pick tools directly. Q picks the reassign tool only when QCMode
                // is above 0, and any other unlisted key falls through to VPKeyDown.
                case Keys.W:
                    tool = ToolType.TOOL_WL;
                    break;

                case Keys.Z:
                    tool = ToolType.TOOL_ZOOM;
                    break;

                case Keys.P:
                    tool = ToolType.TOOL_PAN;
                    break;

                case Keys.M:
                    tool = ToolType.TOOL_MEASURE_LINE;
                    break;

                case Keys.N:
                    tool = ToolType.TOOL_MEASURE_POINT;
                    break;

                case Keys.V:
                    tool = ToolType.TOOL_MEASURE_ANGLE;
                    break;

                case Keys.B:
                    tool = ToolType.TOOL_MEASURE_COBBANGLE;
                    break;

                case Keys.O:
                    tool = ToolType.TOOL_MEASURE_ROI;
                    break;

                case Keys.Q:
                    if (QCMode > 0)
                        tool = ToolType.TOOL_REASSIGN;
                    break;

                case Keys.I: // Invert WL
                    Invert();
                    break;

                case Keys.R: // Reset
                    Reset();
                    break;

                case Keys.Home:
                    ReplaceImage(0);
                    break;

                case Keys.End:
                    // End jumps to the start of the last page: 10 images in 4 cells gives 8, the
                    // same page start that ScrollImages clamps to.
                    ReplaceImage((imgs.Count - 1) / cells.Length * cells.Length);
                    break;
                case Keys.Delete:
                    // Delete first tries a selected overlay in any cell. Only when none is
                    // selected is the host asked through VPmenuItemClicked. The image-or-series
                    // choice is offered only for a plain image in a list of at least two whose
                    // value read into TN is not above 1; otherwise the host is offered series
                    // deletion alone.
                    if (RemoveOverlay((Viewport)sender, -1))
                        break;
                    try
                    {
                        string TN = "";
                        img.DO.GetS(0x0028, 0x0008, ref TN);
                        if(img.m_sop_type != QCImage.Image.SOPType.SOP_IMAGE || imgs.Count < 2 || QCImage.Image.atoi(TN) > 1)
                            VPmenuItemClicked(this, "Delete Series", null);
                        else
                            VPmenuItemClicked(this, "Delete Image|Delete Series", null);
                    }
                    catch { }
                    break;

                default:
                    if (VPKeyDown != null)
                        VPKeyDown(sender, e);
                    break;
            }
        }

        #region Cine stuff
        /// <summary>
        /// Reports whether playback is running, as kept in m_cine by Cine.
        /// </summary>
        public bool cine { get { return m_cine; } }

        /// <summary>
        /// Toggles playback, and only in a single-cell layout. Stopping disables both timers,
        /// detaches the handlers added at start so a later start does not attach them twice, and
        /// raises VPindexChanged. Starting works out a target frame rate, sets up the timers and
        /// subscribes cineNext to both image-load events.
        /// </summary>
        public void Cine()
        {
            if (cells.Length > 1) return;
            if (timer1.Enabled)
            {
                timer1.Enabled = false;
                timer2.Enabled = false;
                timer1.Tick -= new EventHandler(timer1_Tick);
                timer2.Tick -= new EventHandler(timer2_Tick);
                VPImageLoaded -= new VPImageLoadedEventHandler(cineNext);
                VPImageAlreadyLoaded -= new VPImageLoadedEventHandler(cineNext);
                m_cine = false;
                
                try { VPindexChanged(this); } catch { }

                if (sf != null)
                {
                    sf.Stop();
                    sf.Dispose();
                    sf = null;
                }
            }
            else
            {
                cnt = 0;
                int cine_rate = 0;
                string LRS = "";
                // This local img is the image in cell 0 and hides the field img for the rest of
                // the branch.
                Image img = get_cell_image(0);
                // The rate is searched in order. A positive integer from the first tag read into
                // LRS, or from the second when the first read fails, is frames per second.
                // Otherwise a third value is taken as milliseconds per frame: 33.3 gives
                // round(1000 / 33.3) = 30 fps. If no rate is found, the modality strings US, NM
                // and PT still get 15 fps.
                if(img != null && img.DO != null)
                   if (!img.DO.GetS(0x0008, 0x2144, ref LRS))
                    img.DO.GetS(0x0018, 0x0040, ref LRS);

                if (LRS != "" && QCImage.Image.atoi(LRS) > 0)
                {
                    cine_rate = QCImage.Image.atoi(LRS);
                }
                else if (img != null && img.DO != null && img.DO.GetS(0x0018, 0x1063, ref LRS))
                {
                    float tmp = QCImage.Image.atof(LRS);
                    if (tmp > 0) cine_rate = (int)System.Math.Round(1000.0 / tmp);
                }
                if (cine_rate == 0 && img != null && img.DO != null)
                {//check if no cine
                    string moda = "";
                    img.DO.GetS(0x0008, 0x0060, ref moda);
                    if (moda.ToUpper() == "US" || moda.ToUpper() == "NM" || moda.ToUpper() == "PT")
                        cine_rate = 15;
                }
                // timer2.Tag keeps the target rate, 0 meaning unknown, and both tick handlers read
                // it.
                timer2.Tag = cine_rate;

                if (cine_rate > 0)
                {
                    // At 30 fps timer1 fires every 1000 / 30 = 33 ms.
                    timer1.Interval = 1000 / cine_rate;
                }
                else
                    timer1.Interval = 66; //cine at 15 fps if not specified

                timer2.Interval = 1000;
                timer1.Tick += new EventHandler(timer1_Tick);
                timer2.Tick += new EventHandler(timer2_Tick);

                // Subscribing cineNext and setting nextloaded to true let the first tick advance
                // without waiting for a load event. timer1.Tag holds the timestamp that
                // timer1_Tick measures elapsed time from.
                ContinueLoading();
                VPImageLoaded += new VPImageLoadedEventHandler(cineNext);
                VPImageAlreadyLoaded += new VPImageLoadedEventHandler(cineNext);
                m_cine = true;
                timer1.Tag = DateTime.Now;
                nextloaded = true;
                timer1.Start();
                if (cine_rate > 0) // timer2 steers toward the series' own rate: toward none (0) it would slow the cine each second
                    timer2.Start();

                // A WaveFile built from waveform starts at the current position as a fraction of
                // the series, so index 25 of 100 starts it at 0.25.
                sf = new WaveFile(waveform);
                sf.Tag = this;
                sf.Play((float)index / imgs.Count);
            }
            if (VPcineChanged != null)
                VPcineChanged(this);
        }

        /// <summary>
        /// Either image-load event marks the next frame as ready; timer1_Tick only advances while
        /// this flag is set.
        /// </summary>
        void cineNext(object sender)
        {
            nextloaded = true;
        }

        /// <summary>
        /// Runs once a second. cnt frames in a 1000 ms interval give fps = cnt. If the target is
        /// off by more than 1, timer1's interval shrinks by the difference, with a floor of 1 ms.
        /// Target 30 and measured 25 give diff 5, so 33 ms becomes 28; measured 35 gives -5, so 33
        /// ms becomes 38. cnt then restarts for the next second.
        /// </summary>
        void timer2_Tick(object sender, EventArgs e)
        {
            int fps = cnt * 1000 / timer2.Interval;
            int diff = (int)timer2.Tag - fps;
            if (System.Math.Abs(diff) > 1)
            {
                if (timer1.Interval > diff)
                    timer1.Interval = timer1.Interval - diff;
                else
                    timer1.Interval = 1;
            }
            cnt = 0;
        }

        /// <summary>
        /// timer1 is stopped on entry so a slow tick cannot overlap the next one, and started again
        /// after the work.
        /// </summary>
        void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            try
            {
                if (nextloaded)
                {
                    nextloaded = false;
                    // With a known rate, the frames due are the time elapsed since the last
                    // scheduled frame divided by the frame interval. At 20 fps the interval is 50
                    // ms, so 130 ms elapsed gives 2 frames, and the Tag moves on by 100 ms so the
                    // 30 ms remainder counts toward the next tick. With no rate, num_imgs stays 1
                    // and each tick steps one image.
                    TimeSpan delta = DateTime.Now - (DateTime)timer1.Tag;
                    int spc = (int)timer2.Tag;
                    int interv = 0;
                    int num_imgs = 1;
                    if (spc > 0)
                    {
                        interv = (1000 / spc);
                        num_imgs = ((int)delta.TotalMilliseconds / interv);
                    }

                    // When more frames are due than there are images, as after a long stall,
                    // playback steps a single image and resets the clock to now instead of
                    // skipping whole loops. With no frame due yet, nextloaded is set back so the
                    // next tick checks again.
                    if (num_imgs > 0 && num_imgs < imgs.Count)
                    {
                        cnt += num_imgs;
                        // continue_loading is set before the looping forward scroll, and Update
                        // paints at once so every frame is shown before the timer restarts.
                        continue_loading = true;
                        ScrollImages(-num_imgs, true);
                        this.Update();
                        timer1.Tag = ((DateTime)timer1.Tag).AddMilliseconds(num_imgs * interv);
                    }
                    else if (num_imgs > 0)
                    {
                        continue_loading = true;
                        ScrollImages(-1, true);
                        this.Update();
                        timer1.Tag = DateTime.Now;
                    }
                    else
                    {
                        nextloaded = true;
                    }
                }
                timer1.Start();
            }
            catch { }
        }
        
        #endregion
        /// <summary>
        /// Converts a client point in a cell to image pixels. It takes the offset inside the cell
        /// rectangle, undoes the combined rotate/flip, then scales by image size over cell size.
        /// With a 512x512 cell at (0,0), a 256x256 image and no transform, (100,50) maps to
        /// (50,25); with RotateNoneFlipX, x becomes 512 - 100 = 412 and maps to 206. An empty cell
        /// gives (0,0).
        /// </summary>
        public Point DisplayToImage(Point clientPt, int cell_index)
        {
            Point imgPt = new Point();
            Rectangle r = cells[cell_index];
            Image cur_img = get_cell_image(cell_index);
            if (cur_img == null) return new Point(0, 0);
            int w = cur_img.m_width;
            int h = cur_img.m_height;

            // make sure the click falls within this cell
            if (!r.Contains(clientPt))
            {
                // The callers above rely on this throw: mouse-up keeps the previous ip2 and
                // mouse-move skips the update through their catches.
                throw new System.InvalidOperationException("Point outside of valid area");
            }

            int imgx = clientPt.X - r.Left;
            int imgy = clientPt.Y - r.Top;

            int sizex = imgx;
            int sizey = imgy;

            int imgw = r.Width;
            int imgh = r.Height;

            RotateFlipType rft = cur_img.CombineTransforms(cur_img.m_orig_transform, cur_img.m_transform);

            // For quarter-turn transforms the cell shows the image on its side, so width and
            // height are swapped to measure along the image's own axes before unflipping and
            // scaling.
            if (rft == RotateFlipType.Rotate270FlipNone || rft == RotateFlipType.Rotate90FlipNone || rft == RotateFlipType.Rotate90FlipX || rft == RotateFlipType.Rotate270FlipX)
            {
                int tmp = imgh;
                imgh = imgw;
                imgw = tmp;
            }

            switch (rft)
            {
                case RotateFlipType.RotateNoneFlipX:
                    sizex = imgw - sizex;
                    break;
                case RotateFlipType.Rotate180FlipX:
                    sizey = imgh - sizey;
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    sizex = imgw - sizex;
                    sizey = imgh - sizey;
                    break;
                case RotateFlipType.Rotate90FlipNone:
                    {
                        int tmpx = sizex; sizex = sizey;
                        sizey = imgh - tmpx;
                    }
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    {
                        int tmpx = sizex;
                        sizex = imgw - sizey;
                        sizey = tmpx;
                    }
                    break;
                case RotateFlipType.Rotate90FlipX:
                    {
                        int tmpx = sizex;
                        sizex = sizey;
                        sizey = tmpx;
                    }
                    break;
                case RotateFlipType.Rotate270FlipX:
                    {
                        int tmpx = sizex;
                        sizex = imgw - sizey;
                        sizey = imgh - tmpx;
                    }
                    break;
                default:
                    break;
            }
            imgPt.X = (int)System.Math.Round(sizex * (w / (float)imgw));
            imgPt.Y = (int)System.Math.Round(sizey * (h / (float)imgh));
            return imgPt;
        }

        /// <summary>
        /// Reverses DisplayToImage by scaling first, then applying the rotate/flip, then adding the
        /// cell origin. Each case undoes the matching case there; for Rotate90FlipNone, x = imgh -
        /// y and y = x invert x = y and y = imgh - x. No bounds are checked, and rounding on a
        /// scale that is not a whole number can leave a round trip one pixel off.
        /// </summary>
        public Point ImageToDisplay(Point ImgPt, int cell_index)
        {
            Rectangle r = cells[cell_index];
            Image cur_img = get_cell_image(cell_index);
            if (cur_img == null) return new Point(0, 0);
            
            int w = cur_img.m_width;
            int h = cur_img.m_height;
            Point outPt = new Point();
            int imgw = r.Width;
            int imgh = r.Height;

            RotateFlipType rft = cur_img.CombineTransforms(cur_img.m_orig_transform, cur_img.m_transform);

            if (rft == RotateFlipType.Rotate270FlipNone || rft == RotateFlipType.Rotate90FlipNone || rft == RotateFlipType.Rotate90FlipX || rft == RotateFlipType.Rotate270FlipX)
            {
                int tmp = imgh;
                imgh = imgw;
                imgw = tmp;
            }
            int sizex = (int)System.Math.Round(ImgPt.X * (imgw / (float)w));
            int sizey = (int)System.Math.Round(ImgPt.Y * (imgh / (float)h));

            switch (rft)
            {
                case RotateFlipType.RotateNoneFlipX:
                    sizex = imgw - sizex;
                    break;
                case RotateFlipType.Rotate180FlipX:
                    sizey = imgh - sizey;
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    sizex = imgw - sizex;
                    sizey = imgh - sizey;
                    break;
                case RotateFlipType.Rotate90FlipNone:
                    {
                        int tmpx = sizex;
                        sizex = imgh - sizey;
                        sizey = tmpx;
                    }
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    {
                        int tmpx = sizex;
                        sizex = sizey;
                        sizey = imgw - tmpx;
                    }
                    break;
                case RotateFlipType.Rotate90FlipX:
                    {
                        int tmpx = sizex;
                        sizex = sizey;
                        sizey = tmpx;
                    }
                    break;
                case RotateFlipType.Rotate270FlipX:
                    {
                        int tmpx = sizex;
                        sizex = imgh - sizey;
                        sizey = imgw - tmpx;
                    }
                    break;
                default:
                    break;
            }
            outPt.X = sizex + r.Left;
            outPt.Y = sizey + r.Top;
            return outPt;
        }

        /// <summary>
        /// Raises overlaysChanged for code that changes overlays from outside this control.
        /// </summary>
        public void fire_overlay_event()
        {
            if (overlaysChanged != null)
                overlaysChanged(this);
        }

        public partial class ProgressIndicator
        {
            /// <summary>
            /// Holds a range and a value with a draw colour. Step adds m_step only while the value
            /// is below m_max, so it can overshoot: with 0 to 100 and step 30 it goes 0, 30, 60,
            /// 90, 120. Set(float) maps a fraction onto the range, so 0.25 gives 25 on 0 to 100 and
            /// 20 on 10 to 50; Set(int) is not clamped.
            /// </summary>
            public Color color = Color.Yellow;
            private int m_min;
            private int m_max = 100;
            private int m_step = 1;
            private int m_value;

            public ProgressIndicator(int min, int max, int step)
            {
                m_min = min;
                m_max = max;
                m_step = step;
            }

            public void Step()
            {
                if (m_value < m_max)
                    m_value += m_step;
            }

            public void Set(int value)
            {
                m_value = value;
            }

            public void Set(float value)
            {
                Set((int)(value * (m_max - m_min) + m_min));
            }
        }

        /// <summary>
        /// Copies display settings from another viewport. The overlay-bitmap state is copied into
        /// this viewport's img and switches GSPS off. The GSPS check runs afterwards, so when the
        /// source draws GSPS, GSPS drawing wins and gspsUIDs is assigned from the source. The
        /// waveform, if any, then gets this view added.
        /// </summary>
        public void CopyMiscProperties(Viewport source_vp)
        {
            MAX_VIEWPORT_MEMORY = source_vp.MAX_VIEWPORT_MEMORY;
            Palette = source_vp.Palette;
            m_size = source_vp.m_size;
            waveform = source_vp.waveform;
            gsps = source_vp.gsps;
            toolsToolStripMenuItem = source_vp.toolsToolStripMenuItem;
            if (source_vp.img.load_overlay_bitmap)
            {
                img.load_overlay_bitmap = true;
                img.m_overlay_to_display = source_vp.img.m_overlay_to_display;
                img.m_boverlay = source_vp.img.m_boverlay;
                img.all_overlays_off = source_vp.img.all_overlays_off;
                img.gsps_selected = source_vp.img.gsps_selected;
                gspsUIDs.Clear();
                allowDrawGSPSWL = false;
                DrawGSPS = false;
            }
            if (source_vp.DrawGSPS)
            {
                allowDrawGSPSWL = true;
                DrawGSPS = true;
                gspsUIDs = source_vp.gspsUIDs;
                img.gsps_selected = source_vp.img.gsps_selected;
            }
            if (waveform != null)
            {
                waveform.AddView(this);//need to move origin of the wave file
            }
        }

        #region Image loading/caching

        /// <summary>
        /// m_size grows by the data buffer's length plus height*width*spp; a 512x512 image with spp
        /// 1 adds 262144. ClearImageMemory subtracts the same terms.
        /// </summary>
        public void AddImageMemory(Image cur_img)
        {
            if (cur_img.m_databuffer != null)
                m_size += cur_img.m_databuffer.Length;  //only for progressive, all seems to be 0
            m_size += cur_img.m_height * cur_img.m_width * cur_img.spp; //only for progressive decode, all seems to be 0
        }

        /// <summary>
        /// Releases an image's data buffer and every presentation bitmap and takes their size off
        /// m_size. The element at 0x7FE0,0x0010 is removed from DO only for images that are not
        /// frames of a multiframe object, and the text overlays are reset to an empty list.
        /// </summary>
        void ClearImageMemory(Image im)
        {
            if (im.m_databuffer != null)
            {
                m_size -= im.m_databuffer.Length;
                im.m_databuffer = null;
            }
            for (int i = 0; i < im.Presentations.Count; i++)
            {
                if (((Presentation)im.Presentations[i]).bm != null)
                {
                    ((Presentation)im.Presentations[i]).bm.Dispose();
                    ((Presentation)im.Presentations[i]).bm = null;
                }
            }
            m_size -= im.m_height * im.m_width * im.spp;
            if (im.frame_index <= 0 && !im.multiframe_already_parsed && im.DO != null)
                im.DO.Remove(0x7FE0, 0x0010);
            im.TextOverlays = new ArrayList();
        }

        private void ClearImageMemory(int id)
        {
            // An id outside the image list is ignored.
            if (id < 0 || id > imgs.Count - 1) return;
            Image im = (Image)imgs[id];
            ClearImageMemory(im);
        }

        /// <summary>
        /// Reports memory as available for any image; the argument is not examined.
        /// </summary>
        public bool VerifyAvailableMemory(Image cur_img)
        {
            return true;
        }
        #endregion

        #region whatever old crap

        static object m_ThreadLock = new object();

        /// <summary>
        /// windowing preset support 
        /// </summary>
        public class PresetTable
        {
            /// <summary>
            /// The flag check happens outside the lock. Monitor.Exit in the catch releases the lock
            /// before the rethrow so a failed load cannot leave it held. Since InitFromXML catches
            /// its own errors, a missing file still ends with the table marked initialized and
            /// presets_entries unchanged.
            /// </summary>
            public static void Initialize()
            {
                if (m_bInitialized)
                    return;
                Monitor.Enter(DDictLock);
                try
                {
                    InitFromXML();
                }
                catch (Exception)
                {
                    Monitor.Exit(DDictLock);
                    throw;
                }

                m_bInitialized = true;
                Monitor.Exit(DDictLock);
            }

            public static void Deinitialize()
            {
                // Clearing the flag and the entries lets the next Initialize reload the file.
                m_bInitialized = false;
                presets_entries = new PresetTableEntry[0];
            }

            /// <summary>
            /// Reads presets.xml from the config folder under the startup path. Each preset
            /// element's six attributes are read in the order of values, and a missing attribute
            /// becomes an empty string. The new array replaces presets_entries only after every
            /// element is parsed, so any error leaves the previous entries in place.
            /// </summary>
            private static void InitFromXML()
            {
                try
                {
                    string[] values = { "name", "window", "level", "modality", "key", "ApplyOnLoad" };
                    string[] results = new string[values.Length];
                    XmlDocument doc = new XmlDocument();
                    doc.Load(System.Windows.Forms.Application.StartupPath + @"\config\presets.xml");

                    XmlNodeList nodeList = doc.GetElementsByTagName("preset");
                    PresetTableEntry[] entries = new PresetTableEntry[nodeList.Count];

                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        XmlAttributeCollection attributes = nodeList[i].Attributes;
                        for (int j = 0; j < values.Length; j++)
                        {
                            XmlNode node = attributes.GetNamedItem(values[j]);
                            if (node != null)
                                results[j] = node.Value;
                            else
                                results[j] = "";
                        }
                        entries[i] = new PresetTableEntry(results[0], results[1], results[2], results[3], results[4], results[5]);
                    }
                    presets_entries = entries;
                }
                catch
                { }
            }

            public class PresetTableEntry
            {
                public string m_modality = null;
                public string m_name = null;
                public string m_wl = null;
                public Keys m_key = Keys.None;
                public string m_applyonload = null;

                /// <summary>
                /// m_wl joins the trimmed window and level with a slash, so " 400 " and "40" give
                /// "400/40". The modality is lowercased, and the key text maps case-insensitively
                /// onto F1 to F12, with anything else giving Keys.None.
                /// </summary>
                public PresetTableEntry(string nm, string w, string l, string mod, string key, string applyonload)
                {
                    m_name = nm;
                    m_wl = w.Trim() + "/" + l.Trim();
                    m_modality = mod.ToLower();
                    m_applyonload = applyonload;
                    switch (key.Trim().ToUpper())
                    {
                        case "F1": m_key = Keys.F1; break;
                        case "F2": m_key = Keys.F2; break;
                        case "F3": m_key = Keys.F3; break;
                        case "F4": m_key = Keys.F4; break;
                        case "F5": m_key = Keys.F5; break;
                        case "F6": m_key = Keys.F6; break;
                        case "F7": m_key = Keys.F7; break;
                        case "F8": m_key = Keys.F8; break;
                        case "F9": m_key = Keys.F9; break;
                        case "F10": m_key = Keys.F10; break;
                        case "F11": m_key = Keys.F11; break;
                        case "F12": m_key = Keys.F12; break;
                        default:
                            m_key = Keys.None;
                            break;
                    }
                }
            }

            public static PresetTableEntry[] presets_entries = new PresetTableEntry[0];

            static bool m_bInitialized = false;
            static Object DDictLock = new Object();
        }

        /// <summary>
        /// Sorts by presentation_descr; CompareTo throws for objects of another type. The second
        /// constructor falls back to "GSPS" plus the level number when descr is null or empty, so
        /// level 2 gives "GSPS2".
        /// </summary>
        public class gspsDescr : IComparable
        {
            public int frame_id = -1;
            public int gsps_lvl = -1;
            public string presentation_descr;
            public string UID;
            public bool enabled;
            public gspsDescr(int frame, string descr)
            {
                frame_id = frame;
                presentation_descr = descr;
                enabled = false;
            }
            public gspsDescr(int frame, int gsps, string descr, string imgUID)
            {
                if (string.IsNullOrEmpty(descr))
                    presentation_descr = "GSPS" + gsps;
                else
                    presentation_descr = descr;
                frame_id = frame;
                enabled = false;
                UID = imgUID;
                gsps_lvl = gsps;
            }
            public int CompareTo(object obj)
            {
                if (this.GetType() != obj.GetType())
                {
                    throw new ApplicationException("The object are not same type");
                }
                return this.presentation_descr.CompareTo(((gspsDescr)obj).presentation_descr);
            }
        }

        /// <summary>
        /// Equality and hashing use only cur, so two values with the same cur match in lookups
        /// whatever busy and cur_img hold.
        /// </summary>
        private struct LIA
        {
            public int cur;
            public bool busy;
            public Image cur_img;
            public LIA(int c, Image im)
            { cur = c; busy = false; cur_img = im; }
            public override bool Equals(object obj)
            { LIA t = (LIA)obj; return cur == t.cur; }
            public override int GetHashCode()
            { return cur.GetHashCode(); }
        }
        #endregion
    }
}
