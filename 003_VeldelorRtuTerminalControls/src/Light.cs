/*
 * Draws a round indicator that fills the control's bounds as an ellipse. The ellipse is shaded by
 * a linear gradient from ColorOne to ColorTwo. Setting either color invalidates the control, so
 * the next paint uses the new shading.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Veldelor.RtuTerminal.Controls
{
    public class Light : Control
    {
        private Color mColorOne;
        private Color mColorTwo;
        private IContainer components;

        public Light()
        {
            this.InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            // The gradient runs diagonally from the top-left corner (0,0) to the point given by
            // the control's size. A new brush is created and disposed on each paint.
            using (var brush = new LinearGradientBrush(new Point(), new Point(this.Size), this.ColorOne, this.ColorTwo))
            {
                var graphics = pe.Graphics;
                graphics.FillEllipse(brush, 0, 0, this.Width, this.Height);
            }
        }

        public Color ColorOne
        {
            get { return this.mColorOne; }
            set
            {
                this.mColorOne = value;
                this.Invalidate();
            }
        }

        public Color ColorTwo
        {
            get { return this.mColorTwo; }
            set
            {
                this.mColorTwo = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Disposes the container made in InitializeComponent before the base control releases its
        /// own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
        }
    }
}
