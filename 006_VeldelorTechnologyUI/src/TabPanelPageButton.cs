namespace Veldelor.Technology.UI
{
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The owner-drawn tab button of a TabPanelPage. TabLayoutPanel lays it out, paints it and
    /// hit-tests it; it is not a control of its own.
    /// </summary>
    public class TabPanelPageButton : IComparable<TabPanelPageButton>
    {
        private const int BUTTON_HEIGHT = 20;
        private const int PADDING = 6;
        private const int CLOSE_SIZE = 8;

        private static int sLastId;

        /// <summary>
        /// Fixed at construction, so the order of buttons as keys of a sorted dictionary never
        /// changes, whatever their text.
        /// </summary>
        private readonly int mId = Interlocked.Increment(ref sLastId);
        private string mText = string.Empty;

        public TabPanelPage ParentPage { get; set; }

        /// <summary>
        /// The close box in the coordinates of the panel the button was last painted on. Empty
        /// until the first paint, and for a locked page, which has no close box.
        /// </summary>
        public Rectangle CloseRect { get; private set; }

        public string Text
        {
            get
            {
                return mText;
            }
            set
            {
                if (mText != value)
                {
                    mText = value ?? string.Empty;
                    OnTextChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler TextChanged;

        protected void OnTextChanged(EventArgs e)
        {
            if (TextChanged != null)
            {
                TextChanged(this, e);
            }
        }

        /// <summary>
        /// The size the button needs for its text, icon and close box, at (0, 0).
        /// </summary>
        public Rectangle GetButtonRectangle(Font font)
        {
            var textSize = TextRenderer.MeasureText(mText, font);
            var width = PADDING + textSize.Width + PADDING + CLOSE_SIZE + PADDING;
            if ((ParentPage != null) && (ParentPage.Icon != null))
            {
                width += 16 + PADDING;
            }
            return new Rectangle(0, 0, width, BUTTON_HEIGHT);
        }

        public void Paint(Graphics g, Brush foreBrush, Rectangle rect, Font font, Color foreColor, Color backColor, Color canvasColor)
        {
            using (var backBrush = new SolidBrush(backColor))
            {
                g.FillRectangle(backBrush, rect);
            }
            using (var canvasPen = new Pen(canvasColor))
            {
                g.DrawRectangle(canvasPen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            var x = rect.X + PADDING;
            if ((ParentPage != null) && (ParentPage.Icon != null))
            {
                g.DrawIcon(ParentPage.Icon, new Rectangle(x, rect.Y + (rect.Height - 16) / 2, 16, 16));
                x += 16 + PADDING;
            }
            var textSize = TextRenderer.MeasureText(mText, font);
            g.DrawString(mText, font, foreBrush, x, rect.Y + (rect.Height - textSize.Height) / 2);

            if ((ParentPage != null) && ParentPage.Locked)
            {
                CloseRect = Rectangle.Empty;
            }
            else
            {
                var box = new Rectangle(rect.Right - PADDING - CLOSE_SIZE, rect.Y + (rect.Height - CLOSE_SIZE) / 2, CLOSE_SIZE, CLOSE_SIZE);
                using (var forePen = new Pen(foreColor))
                {
                    g.DrawLine(forePen, box.Left, box.Top, box.Right, box.Bottom);
                    g.DrawLine(forePen, box.Left, box.Bottom, box.Right, box.Top);
                }
                CloseRect = box;
            }
        }

        public int CompareTo(TabPanelPageButton other)
        {
            return (other == null) ? 1 : mId.CompareTo(other.mId);
        }
    }
}
