/*
 * Draws a strip of tab buttons that wrap into rows, and turns mouse input into selecting, closing,
 * reordering or detaching the pages they stand for. Layout is deferred: OnLayout only sets a flag,
 * and the next paint measures and places each button, stores its rectangle and resizes the control
 * to fit the rows. Mouse handling hit-tests against those stored rectangles, so it follows the
 * most recent paint. A left press remembers the button, releasing over another button reorders
 * Buttons, and dragging out of the control shows the page as a form; colours come from TabsParent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Veldelor.Technology.UI
{
    public class TabLayoutPanel : Control
    {
        public TabLayoutPanel()
        {
            // The following lines are to reduce painting flicker:
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, true);
            Buttons = new List<TabPanelPageButton>();
            // Holds each button's position from the last layout, keyed by button, and uses the
            // default comparer, so the button type must be comparable for Add to succeed.
            Rectangles = new SortedDictionary<TabPanelPageButton, Rectangle>();
        }
        /// <summary>
        /// Prevents the layout pass in OnPaint from nesting while setting Height raises resize and
        /// layout events.
        /// </summary>
        private bool mPerformingLayout = false;
        /// <summary>
        /// Set by OnLayout and OnMouseUp, and consumed by the next paint.
        /// </summary>
        private bool mNeedsLayout = false;
        public TabPanel TabsParent { get; set; }

        public FlowDirection FlowDirection { get; set; }

        public List<TabPanelPageButton> Buttons { get; private set; }
        public SortedDictionary<TabPanelPageButton, Rectangle> Rectangles { get; private set; }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            mNeedsLayout = true;
            base.OnLayout(levent);
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            // PerformLayout only marks layout as needed, and Invalidate forces the paint that
            // actually places the buttons.
            PerformLayout();
            Invalidate();
            base.OnSizeChanged(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (mNeedsLayout)
            {
                if (!mPerformingLayout)
                {
                    mPerformingLayout = true;
                    // Height used when there are no buttons; otherwise it ends as the last
                    // button's bottom edge.
                    int maxy = 20;
                    int buttonheight = 20;
                    Rectangles.Clear();
                    var y = 0;
                    var xpos = 0;
                    foreach (var button in Buttons)
                    {
                        var rect = button.GetButtonRectangle(Font);
                        rect.X = xpos;
                        // A button that would cross the right edge starts a new row unless it is
                        // first in its row, where it stays at x 0 even if wider than the control.
                        // Example: width 100 with buttons 60 and 50 wide puts the first at x 0,
                        // and the second would end at 110, so it moves to x 0, y 20.
                        if (rect.Right > this.Width)
                        {
                            if (xpos != 0)
                            {
                                // Rows advance by a fixed 20 pixels whatever the measured button
                                // height.
                                y += buttonheight;
                                xpos = 0;
                                rect.X = 0;
                            }
                        }
                        rect.Y = y;
                        maxy = rect.Bottom;
                        xpos += rect.Width;
                        Rectangles.Add(button, rect);
                    }
                    // A layout request raised by this resize sets mNeedsLayout, which is cleared
                    // just after, so it causes no second pass.
                    this.Height = maxy;
                    mPerformingLayout = false;
                }
                mNeedsLayout = false;
            }
            if (TabsParent != null)
            {
                e.Graphics.Clear(TabsParent.CanvasColor);
                // Both brushes are built once per paint, shared by all buttons and disposed after.
                var checkedBrush = new SolidBrush(TabsParent.CheckedForeColor);
                var uncheckedBrush = new SolidBrush(TabsParent.UncheckedForeColor);
                foreach (var button in Buttons)
                {
                    Rectangle rect;
                    // Buttons added since the last layout have no rectangle yet and are skipped in
                    // this paint.
                    if (Rectangles.TryGetValue(button, out rect))
                    {
                        Color foreColor;
                        Brush foreBrush;
                        Color backColor;
                        if (button.ParentPage.Checked)
                        {
                            foreColor = TabsParent.CheckedForeColor;
                            foreBrush = checkedBrush;
                            backColor = TabsParent.CheckedBackColor;
                        }
                        else
                        {
                            foreColor = TabsParent.UncheckedForeColor;
                            foreBrush = uncheckedBrush;
                            backColor = TabsParent.UncheckedBackColor;
                        }
                        button.Paint(e.Graphics, foreBrush, rect, Font, foreColor, backColor, TabsParent.CanvasColor);
                    }
                }
                checkedBrush.Dispose();
                uncheckedBrush.Dispose();
            }
        }

        TabPanelPageButton mMouseDownButton = null;
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The hit test uses the rectangles from the last paint.
            var button = FindButton(e.Location);
            // Cleared first so that a press off any button, or with a non-left button, starts no
            // drag.
            this.mMouseDownButton = null;
            if (button != null)
            {
                    // A click on the close box closes the page for any mouse button and starts no
                    // drag. A locked page's button has no close box.
                    if(button.CloseRect.Contains(e.Location))
                    {
                        button.ParentPage.Close(true);
                        return;
                    }
                if (e.Button == MouseButtons.Left)
                {
                    mMouseDownButton = button;
                    if (button.ParentPage != null)
                    {
                        TabsParent.SelectedTab = button.ParentPage;
                    }
                }
                else if (e.Button == MouseButtons.Middle)
                {
                    // A middle click is ignored on locked pages.
                    if (!button.ParentPage.Locked)
                    {
                        button.ParentPage.Close(true);
                    }
                }
            }
            this.Invalidate();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Find the tab button that is located at a particular location
        /// </summary>
        private TabPanelPageButton FindButton(Point location)
        {
            TabPanelPageButton button = null;
            // Returns the first rectangle containing the point, in the dictionary's sorted key
            // order, or null when the point is on no button.
            foreach (var entry in this.Rectangles)
            {
                if (entry.Value.Contains(location))
                {
                    button = entry.Key;
                    break;
                }
            }
            return button;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.None)
            {
                // Moving with no button held drops any pending drag.
                mMouseDownButton = null;
            }
            else
            {
                if (!this.ClientRectangle.Contains(e.Location))
                {
                    // Only leaving the client area with the left button down detaches the page,
                    // and clearing the remembered button makes it detach once per press.
                    if ((e.Button == System.Windows.Forms.MouseButtons.Left) && (mMouseDownButton != null))
                    {
                        mMouseDownButton.ParentPage.DisplayAsForm();
                        mMouseDownButton = null;
                    }
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if ((mMouseDownButton != null) && (e.Button == System.Windows.Forms.MouseButtons.Left))
            {
                // Releasing over another tab moves the dragged one to that tab's index; releasing
                // on empty space, or on a tab removed since the last paint, moves it to the end.
                var newTarget = FindButton(e.Location);
                // Releasing over the same button counts as a plain click and leaves the order
                // unchanged.
                if (newTarget != this.mMouseDownButton)
                {
                    int newTargetIndex = -1;
                    // Removed first so the target index is read from the shortened list. A tab
                    // closed during the drag is no longer in the list and is not put back.
                    var wasInList = Buttons.Remove(mMouseDownButton);
                    if (newTarget != null)
                    {
                        // Example: with Buttons [A, B, C], dragging A onto C removes A to give [B,
                        // C], finds C at index 1 and inserts to give [B, A, C].
                        newTargetIndex = Buttons.IndexOf(newTarget);
                    }
                    if (newTargetIndex < 0)
                    {
                        newTargetIndex = Buttons.Count;
                    }
                    if (wasInList)
                    {
                        Buttons.Insert(newTargetIndex, mMouseDownButton);
                    }
                    mMouseDownButton = null;
                    // Rectangles are rebuilt only at the next paint, so hit tests use the old
                    // positions until then.
                    this.mNeedsLayout = true;
                    Invalidate();
                }
            }
            base.OnMouseUp(e);
        }
    }
}
