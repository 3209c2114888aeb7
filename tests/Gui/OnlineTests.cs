/*
 * Checks the connection state the window shows, through the online button and the ConnectionView
 * in pnlHardware. The view is read by the text of its labels and by the colour its Light paints.
 * One test takes a StandIn through connect, disconnect and reconnect. The other holds a connect
 * pending on a raw socket to show that switching the trace on does not take the window offline.
 */
namespace Veldelor.Tests.Gui
{
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Tests.Support;
    using Xunit;

    public class OnlineTests
    {
        [Fact]
        public void OnlineButtonConnectsAndDisconnectsAndTheConnectionViewShowsIt()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                var online = window.Get<ToolStripButton>("tsbOnline");
                ConnectionView view = window.Ui(() => window.Get<FlowLayoutPanel>("pnlHardware").Controls.OfType<ConnectionView>().Single());
                System.Func<string> info = () => window.Ui(() => Labels(view));

                // The view shows address, port and state, and the window comes up online without
                // any click.
                Assert.True(MainWindow.WaitFor(() => info().Contains("127.0.0.1:" + rtu.Port + " (Ready)")), info());
                Assert.True(window.Ui(() => online.Checked));
                Color lamp = window.Ui(() => Lamp(view));
                // The lamp counts as green when its green channel is more than twice its red.
                Assert.True(lamp.G > 2 * lamp.R, lamp.ToString());

                window.Click("tsbOnline");
                Assert.True(MainWindow.WaitFor(() => info().Contains("(Closed)")), info());
                // Connected holds a state rather than a flag, and after the click it reads Closed.
                Assert.Equal(ConnectionState.Closed, view.Connection.Connected);
                lamp = window.Ui(() => Lamp(view));
                // Offline, the lamp is red by the same more-than-twice rule.
                Assert.True(lamp.R > 2 * lamp.G, lamp.ToString());

                window.Click("tsbOnline");
                Assert.True(MainWindow.WaitFor(() => info().Contains("(Ready)")), info());
                Assert.True(window.Ui(() => online.Checked));
            }
        }

        [Fact]
        public void SwitchingTheTraceOnWhileTheLinkIsConnectingLeavesTheWindowOnline()
        {
            // An RTU that takes no new connection for now: its one queued connection fills its
            // listen queue, so the window's connect stays pending.
            using (var busy = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var queued = new TcpClient())
            {
                busy.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                busy.Listen(0);
                // Binding to port 0 lets the system pick a free port, which is read back here for
                // the window.
                int port = ((IPEndPoint)busy.LocalEndPoint).Port;
                queued.Connect(IPAddress.Loopback, port);
                using (var window = new MainWindow(port))
                {
                    var online = window.Get<ToolStripButton>("tsbOnline");
                    ConnectionView view = window.Ui(() => window.Get<FlowLayoutPanel>("pnlHardware").Controls.OfType<ConnectionView>().Single());
                    // With the listen queue full, the window's link stays Connecting.
                    Assert.Equal(ConnectionState.Connecting, view.Connection.Connected);

                    window.EditSetting("TraceTarget", Path.Combine(window.Folder, "trace.txt"));
                    window.Click("btnTrace");
                    // The tracer's state change reaches the window by BeginInvoke; this call is
                    // handled after it.
                    window.Ui(() => { });

                    // After the trace is switched on, the button and Online stay on and the link
                    // is still Connecting.
                    Assert.True(window.Ui(() => online.Checked && window.Form.Online));
                    Assert.Equal(ConnectionState.Connecting, view.Connection.Connected);
                    // Offline before the window closes, so the pending connect does not end by
                    // reporting to a window that has gone.
                    window.Click("tsbOnline");
                }
            }
        }

        /// <summary>The colour the view's lamp paints near its lower right edge.</summary>
        private static Color Lamp(Control view)
        {
            // The lamp is the single Light inside the view's first child control.
            Light light = view.Controls[0].Controls.OfType<Light>().Single();
            using (var bitmap = new Bitmap(light.Width, light.Height))
            {
                light.DrawToBitmap(bitmap, new Rectangle(Point.Empty, light.Size));
                // The sample is the pixel at three quarters of the width and height, for example
                // (15, 15) on a 20 by 20 light.
                return bitmap.GetPixel(light.Width * 3 / 4, light.Height * 3 / 4);
            }
        }

        private static string Labels(Control control)
        {
            // Walks all nested controls depth first and joins the text of every Label, so labels
            // inside inner panels count too.
            return string.Concat(control.Controls.Cast<Control>().Select(c => (c is Label ? c.Text : string.Empty) + Labels(c)));
        }
    }
}
