namespace Veldelor.Tests.Gui
{
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Tests.Support;
    using Xunit;

    public class ConfigurationTests
    {
        [Fact]
        public void TerminalSettingsDialogEditsTheTerminalAndClosingSavesThem()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.EditSetting("BackColor", Color.Yellow);

                Assert.True(window.Ui(() => window.Settings.Visible && window.Settings.Text == "Terminal"));
                Assert.Equal(Color.Yellow.ToArgb(), window.Ui(() => window.Terminal.Pane.BackColor.ToArgb()));

                window.Ui(() => window.Settings.Close());
                Assert.False(window.Ui(() => window.Settings.Visible));
                Assert.Contains("b=\"0\"", File.ReadAllText(window.ConfigPath));
            }
        }

        [Fact]
        public void SavedConfigurationLoadsBackAfterResetAll()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string saved = Path.Combine(window.Folder, "saved.rtc");
                window.EditSetting("SendLFWithCR", true);
                window.Ui(() => typeof(TerminalMain).GetProperty("ConfigPath").SetValue(window.Form, saved));
                window.Call("SaveConfiguration");
                Assert.Equal(saved, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["latestConfigPath"].Value);

                window.Click("mnuDefaultAll");
                Assert.False(window.Form.Terminal.SendLFWithCR);
                Assert.IsType<SerialComm>(Connection(window));

                window.Call("LoadConfiguration", true);
                Assert.True(window.Form.Terminal.SendLFWithCR);
                Assert.True(MainWindow.WaitFor(() => Connection(window) is TcpComm && Connection(window).Connected == ConnectionState.Ready));
            }
        }

        [Fact]
        public void ResetProtocolReplacesTheConnection()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Answer(DialogResult.Yes);
                window.Click("mnuResetToSerial");
                Assert.IsType<SerialComm>(Connection(window));

                window.Answer(DialogResult.Yes);
                window.Click("mnuResetToTcp");
                Assert.IsType<TcpComm>(Connection(window));
                Assert.Null(((TcpComm)Connection(window)).Host);
            }
        }

        [Fact]
        public void AfterResetAllTheOperationsViewStillFollowsTheOperations()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Click("mnuDefaultAll");
                window.Click("tsbOperations");

                window.Ui(() => window.Form.CommHandler.EnqueueOperation(new DelayOperation(500, "Wait")));

                Assert.True(MainWindow.WaitFor(() => OperationsTests.Rows(window).Length == 1));
                Assert.True(window.Ui(() => window.Get<ToolStripButton>("tsbOperations").Checked));
                Assert.True(MainWindow.WaitFor(() => OperationsTests.Rows(window).Length == 0));
            }
        }

        /// <summary>The one connection the window's connection views show.</summary>
        private static ConnectionFilter Connection(MainWindow window)
        {
            return window.Ui(() => window.Get<FlowLayoutPanel>("pnlHardware").Controls.OfType<ConnectionView>().Single().Connection);
        }
    }
}
