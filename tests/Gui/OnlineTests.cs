namespace Veldelor.Tests.Gui
{
    using System.Linq;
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

                Assert.True(MainWindow.WaitFor(() => info().Contains("127.0.0.1:" + rtu.Port + " (Ready)")), info());
                Assert.True(window.Ui(() => online.Checked));

                window.Click("tsbOnline");
                Assert.True(MainWindow.WaitFor(() => info().Contains("(Closed)")), info());
                Assert.Equal(ConnectionState.Closed, view.Connection.Connected);

                window.Click("tsbOnline");
                Assert.True(MainWindow.WaitFor(() => info().Contains("(Ready)")), info());
                Assert.True(window.Ui(() => online.Checked));
            }
        }

        private static string Labels(Control control)
        {
            return string.Concat(control.Controls.Cast<Control>().Select(c => (c is Label ? c.Text : string.Empty) + Labels(c)));
        }
    }
}
