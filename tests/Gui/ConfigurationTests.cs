namespace Veldelor.Tests.Gui
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;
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
                // The pane takes the new color at once, but the file is not written until the
                // dialog closes.
                window.EditSetting("BackColor", Color.Yellow);

                Assert.True(window.Ui(() => window.Settings.Visible && window.Settings.Text == "Terminal"));
                Assert.Equal(Color.Yellow.ToArgb(), window.Ui(() => window.Terminal.Pane.BackColor.ToArgb()));

                // Before the dialog closes, the saved file does not hold yellow (255 255 0).
                Assert.NotEqual("255 255 0", SavedBackColor(window));

                window.Ui(() => window.Settings.Close());
                Assert.False(window.Ui(() => window.Settings.Visible));
                Assert.Equal("255 255 0", SavedBackColor(window));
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
                // ConfigPath is set by reflection, so the save goes to a file in the window's
                // folder.
                window.Ui(() => typeof(TerminalMain).GetProperty("ConfigPath").SetValue(window.Form, saved));
                window.Call("SaveConfiguration");
                // Saving also records its path in the application settings under latestConfigPath.
                Assert.Equal(saved, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["latestConfigPath"].Value);

                // Reset all brings back the defaults: LF off, and a serial connection in place of
                // TCP.
                window.Click("mnuDefaultAll");
                Assert.False(window.Form.Terminal.SendLFWithCR);
                Assert.IsType<SerialComm>(Connection(window));

                window.Call("LoadConfiguration", true);
                Assert.True(window.Form.Terminal.SendLFWithCR);
                Assert.True(MainWindow.WaitFor(() => Connection(window) is TcpComm && Connection(window).Connected == ConnectionState.Ready));
            }
        }

        [Fact]
        public void AConfigurationFileThatCannotBeReadIsReported()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string bad = Path.Combine(window.Folder, "bad.rtc");
                // Text that is not XML makes the load fail.
                File.WriteAllText(bad, "not a configuration");
                window.Ui(() => typeof(TerminalMain).GetProperty("ConfigPath").SetValue(window.Form, bad));

                window.Ui(() => window.Form.BeginInvoke((Action)(() => window.Call("LoadConfiguration", true))));

                Assert.True(MainWindow.WaitFor(() => window.Ui(() => MainWindow.MessageBoxes().Any(box => Message(box).StartsWith("Error loading the configuration " + bad)))));
            }
        }

        [Fact]
        public void ClosingWithASettingThatCannotBeSavedSaysSo()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                // What the settings grid sets when the font's text is cleared.
                window.EditSetting("TerminalFont", null);

                // Closing triggers the save, and the save fails on the cleared font.
                window.Ui(() => window.Form.BeginInvoke((Action)(() => window.Form.Close())));

                Assert.True(MainWindow.WaitFor(() => window.Ui(() => MainWindow.MessageBoxes().Any(box => Message(box).StartsWith("Error while saving configuration")))));
            }
        }

        [Fact]
        public void ResetProtocolReplacesTheConnection()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                // Answer sets the reply to the question each reset asks before it goes ahead.
                window.Answer(DialogResult.Yes);
                window.Click("mnuResetToSerial");
                Assert.IsType<SerialComm>(Connection(window));

                window.Answer(DialogResult.Yes);
                window.Click("mnuResetToTcp");
                Assert.IsType<TcpComm>(Connection(window));
                // The new TCP connection has no host set.
                Assert.Null(((TcpComm)Connection(window)).Host);
            }
        }

        [Fact]
        public void AfterResetAllBackslashCommandsAreEchoedAndReadAndQuitReachTheWindow()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string script = Path.Combine(window.Folder, "help.rtmf");
                File.WriteAllText(script, "\\HELP DELAY\r\n");
                window.Click("mnuDefaultAll");
                // After reset, this button switches special commands on, so backslash lines are
                // taken as commands.
                window.Click("btnActivateSpecialCommands");

                window.Type("\\read " + script + "\r");
                // The script's help text is shown, and so is the typed \read line. The terminal is
                // enabled again once the script has ended.
                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("Make a delay")), window.Shown);
                Assert.Contains("\\read " + script, window.Shown);
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => window.Terminal.Enabled)));

                window.Type("\\quit\r");
                // \quit turns the special-commands button off rather than closing the window.
                Assert.True(MainWindow.WaitFor(() => !window.Ui(() => window.Get<ToolStripButton>("btnActivateSpecialCommands").Checked)));
            }
        }

        [Fact]
        public void ConnectionDialogLinksToTheAddressSetThereAndARefusedOneIsAHardwareError()
        {
            using (var rtu = new StandIn())
            using (var second = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                // Single throws unless there is exactly one connection view.
                ConnectionView view = window.Ui(() => window.Get<FlowLayoutPanel>("pnlHardware").Controls.OfType<ConnectionView>().Single());
                Assert.True(MainWindow.WaitFor(() => view.Connection.Connected == ConnectionState.Ready));

                EditConnection(window, view, "127.0.0.1", second.Port);
                Assert.True(MainWindow.WaitFor(() => view.Connection.Connected == ConnectionState.Ready));
                Assert.Equal(second.Port, ((TcpComm)view.Connection).Port);
                Assert.Contains("port=\"" + second.Port + "\"", File.ReadAllText(window.ConfigPath));

                // A port nothing listens on. (Mono takes an empty address for this machine's own,
                // which some machines leave unanswered for minutes.)
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
                // Starting and then stopping the listener leaves a port that nothing listens on,
                // so the connection is refused.
                closed.Stop();
                EditConnection(window, view, "127.0.0.1", closedPort);
                // A refused connection shows a box starting with "Hardware error" and leaves the
                // link Closed.
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => MainWindow.MessageBoxes().Any(box => Message(box).StartsWith("Hardware error")))));
                Assert.True(MainWindow.WaitFor(() => view.Connection.Connected == ConnectionState.Closed));
            }
        }

        [Fact]
        public void AfterResetAllTheOperationsViewStillFollowsTheOperations()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                // The operations view, opened after reset, must still follow the queue of the
                // handler that reset put in place.
                window.Click("mnuDefaultAll");
                window.Click("tsbOperations");

                window.Ui(() => window.Form.CommHandler.EnqueueOperation(new DelayOperation(500, "Wait")));

                // The 500 ms delay shows as one row, and the row goes away once the delay ends.
                Assert.True(MainWindow.WaitFor(() => OperationsTests.Rows(window).Length == 1));
                Assert.True(window.Ui(() => window.Get<ToolStripButton>("tsbOperations").Checked));
                Assert.True(MainWindow.WaitFor(() => OperationsTests.Rows(window).Length == 0));
            }
        }

        /// <summary>
        /// Double-clicks the connection view, sets the address and port in the settings dialog it
        /// opens and closes the dialog, as a user does.
        /// </summary>
        private static void EditConnection(MainWindow window, ConnectionView view, string host, int port)
        {
            window.Ui(() =>
            {
                // OnDoubleClick is not public, so it is invoked by reflection to raise the view's
                // double-click.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { EventArgs.Empty });
                object connection = window.Settings.MainControl.SelectedObject;
                // The values are set through TypeDescriptor, the way the settings grid sets them.
                TypeDescriptor.GetProperties(connection)["Host"].SetValue(connection, host);
                TypeDescriptor.GetProperties(connection)["Port"].SetValue(connection, port);
                window.Settings.Close();
            });
        }

        /// <summary>The text of a message box (Mono shows it as a form).</summary>
        private static string Message(Form box)
        {
            // msgbox_text is the non-public field that holds the box's text.
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
        }

        /// <summary>The r, g and b of the BackColor saved in the window's configuration.</summary>
        private static string SavedBackColor(MainWindow window)
        {
            var saved = new XmlDocument();
            saved.Load(window.ConfigPath);
            // This is the first BackColor element anywhere in the document; its r, g and b
            // attributes hold the color channels.
            var back = (XmlElement)saved.SelectSingleNode("//BackColor");
            return back.GetAttribute("r") + " " + back.GetAttribute("g") + " " + back.GetAttribute("b");
        }

        /// <summary>The one connection the window's connection views show.</summary>
        private static ConnectionFilter Connection(MainWindow window)
        {
            return window.Ui(() => window.Get<FlowLayoutPanel>("pnlHardware").Controls.OfType<ConnectionView>().Single().Connection);
        }
    }
}
