/*
 * Two tests click menu items on a MainWindow opened on rtu.Port. One checks that About leaves
 * exactly one AboutBoxMain open and visible, then closes it. The other deletes the configuration
 * file, clicks Close, and checks that the window ended, the file exists again and the redirect
 * thread stops.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Tests.Support;
    using Xunit;

    public class WindowTests
    {
        [Fact]
        public void AboutShowsTheAboutBox()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Click("mnuAbout");

                Assert.True(window.Ui(() => Application.OpenForms.OfType<AboutBoxMain>().Single().Visible));
                window.Ui(() => Application.OpenForms.OfType<AboutBoxMain>().Single().Close());
            }
        }

        [Fact]
        public void CloseSavesTheConfigurationAndEndsTheProgram()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                // Deleting the file first means the later File.Exists can only pass if Close wrote
                // the file, not because an older copy was left behind.
                File.Delete(window.ConfigPath);

                window.Click("mnuClose");

                Assert.True(window.Ended);
                Assert.True(File.Exists(window.ConfigPath));
                Assert.True(MainWindow.WaitFor(() => !window.Get<Thread>("mRedirectThread").IsAlive));
            }
        }
    }
}
