namespace Veldelor.Tests.Support
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Drives windows the way a user does on the X display the tests run on (xvfb-run): real mouse
    /// and key events through xdotool, with this thread's messages pumped until a condition holds.
    /// The form is shown at the screen's top left; disposing disposes it.
    /// </summary>
    public sealed class Desktop : IDisposable, IMessageFilter
    {
        public Desktop(Form form)
        {
            Application.AddMessageFilter(this);
            Form = form;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = Point.Empty;
            form.Show();
            Pump(() => form.Visible && form.IsHandleCreated);
        }

        public Form Form { get; private set; }

        /// <summary>
        /// Pumps messages until the condition holds (true) or the time passes (false).
        /// </summary>
        public bool Pump(Func<bool> until, int milliseconds = 2000)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
                Application.DoEvents();
            }
            while (!until() && watch.ElapsedMilliseconds < milliseconds);
            return until();
        }

        /// <summary>
        /// Pumps messages for a moment, so that what is queued is handled.
        /// </summary>
        public void Settle()
        {
            Pump(() => false, 150);
        }

        /// <summary>
        /// Moves the pointer to a point given in the control's client coordinates.
        /// </summary>
        public void MoveTo(Control control, Point point)
        {
            var screen = control.PointToScreen(point);
            Xdotool("mousemove {0} {1}", screen.X, screen.Y);
        }

        public void Click(Control control, Point point)
        {
            MoveTo(control, point);
            Xdotool("click 1");
        }

        public void Click(Control control)
        {
            Click(control, new Point(control.Width / 2, control.Height / 2));
        }

        /// <summary>
        /// Presses the left button at one point, moves to the other and releases it there.
        /// </summary>
        public void Drag(Control control, Point from, Point to, Action beforeRelease = null)
        {
            MoveTo(control, from);
            Xdotool("mousedown 1");
            Settle();
            MoveTo(control, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            MoveTo(control, to);
            Settle();
            if (beforeRelease != null)
            {
                beforeRelease();
            }
            Xdotool("mouseup 1");
        }

        /// <summary>
        /// xdotool's key words: "keydown ctrl", "key Tab", "keyup ctrl", "key ctrl+F4", ...
        /// </summary>
        public void Keys(string keys)
        {
            Xdotool(keys);
        }

        private static void Xdotool(string format, params object[] args)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", string.Format(format, args)) { UseShellExecute = false }))
            {
                xdotool.WaitForExit();
            }
            Thread.Sleep(30);
        }

        /// <summary>
        /// Mono's DoEvents leaves out the key preprocessing (ProcessCmdKey, dialog keys) that the
        /// message loop of Application.Run does; this gives it back while the tests pump.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            var control = ((m.Msg >= 0x100) && (m.Msg <= 0x109)) ? Control.FromChildHandle(m.HWnd) : null;
            return (control != null) && (control.PreProcessControlMessage(ref m) == PreProcessControlState.MessageProcessed);
        }

        public void Dispose()
        {
            Application.RemoveMessageFilter(this);
            // Lets go of Ctrl in case a failed test left it held.
            Xdotool("keyup ctrl");
            Form.Dispose();
            Settle();
        }
    }
}
