/*
 * Checks the terminal pane of a MainWindow. Typed text and pasted clipboard text reach the RTU and
 * its replies show, and a TCP link adds one LF after each CR when SendLFWithCR is on. The
 * backslash commands, switched on by Ctrl+Alt+A or by the button, run help, quit and \read
 * scripts. Most tests judge a command by its effect on the StandIn's folder and by the text in
 * window.Shown.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Windows.Forms;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TerminalTests
    {
        [Fact]
        public void TypedTextReachesTheRtuAndItsReplyShows()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Type("md TYPED\r");
                window.Type("dir\r");

                // The StandIn's listing shows names in 8.3 form with the name and extension apart,
                // so README.TXT appears as 'README   TXT'.
                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("README   TXT")), window.Shown);
                Assert.Matches(@"TYPED +<DIR>", window.Shown);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "TYPED")));
            }
        }

        [Fact]
        public void SendLfWithCrOnATcpLinkSendsOneLfAfterTheCr()
        {
            // A plain TcpListener on a free port takes the window's connection, so the bytes the
            // window sends can be read raw.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            using (var window = new MainWindow(((IPEndPoint)relay.LocalEndpoint).Port))
            using (TcpClient rtu = relay.AcceptTcpClient())
            {
                window.EditSetting("SendLFWithCR", true);
                // The trailing x marks the end of what was typed, so the read loop knows when to
                // stop.
                window.Type("md LF1\rx");

                var received = new StringBuilder();
                while (!received.ToString().EndsWith("x"))
                {
                    received.Append((char)rtu.GetStream().ReadByte());
                }

                // Exactly one LF follows the CR, so 'md LF1\r' plus 'x' arrives as 'md LF1\r\nx'.
                Assert.Equal("md LF1\r\nx", received.ToString());
            }

            // The listener is stopped only after the window and the accepted client have been
            // disposed.
            relay.Stop();
        }

        [Fact]
        public void CopyTakesTheSelectionAndPasteSendsTheClipboard()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Type("dir\r");
                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("README")), window.Shown);

                // Selects the six letters of README in the pane's text.
                window.Ui(() => window.Terminal.Pane.Select(window.Terminal.Pane.Text.IndexOf("README"), 6));
                window.Click("mnuCopy");
                Assert.Equal("README", window.Ui(() => Clipboard.GetText()));

                // The pasted text ends in CR, so the RTU runs it as a command.
                window.Ui(() => Clipboard.SetText("md PASTED\r"));
                window.Click("mnuPaste");
                Assert.True(MainWindow.WaitFor(() => Directory.Exists(Path.Combine(rtu.Folder, "PASTED"))), window.Shown);
            }
        }

        [Fact]
        public void CtrlAltATurnsOnTheBackslashCommandsAndQuitTurnsThemOff()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                var button = window.Get<ToolStripButton>("btnActivateSpecialCommands");
                Assert.False(window.Ui(() => button.Checked));

                // ProcessCmdKey is protected, so the shortcut is delivered through reflection with
                // an empty Message.
                window.Ui(() => typeof(Form).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(window.Form, new object[] { new Message(), Keys.Control | Keys.Alt | Keys.A }));
                // Both the button and the handler's flag turn on.
                Assert.True(window.Ui(() => button.Checked && window.Terminal.Handler.UseSpecialHandling));

                window.Type("\\help\r");
                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("List of commands")), window.Shown);

                window.Type("\\quit\r");
                // \quit turns the mode off, and the button is the first place to wait for it.
                Assert.True(MainWindow.WaitFor(() => !window.Ui(() => button.Checked)));
                Assert.False(window.Terminal.Handler.UseSpecialHandling);
            }
        }

        [Fact]
        public void ReadRunsAScriptThatReadsAnother()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string outer = Path.Combine(window.Folder, "outer.rtmf"), inner = Path.Combine(window.Folder, "inner");
                // The outer script names the inner one without the .rtmf ending that the inner
                // file carries, and dir comes last, so its listing means the whole script ran.
                File.WriteAllText(outer, "md OUTER\r\n\\READ " + inner + "\r\ndir\r\n");
                File.WriteAllText(inner + ".rtmf", "md INNER\r\n");
                window.Click("btnActivateSpecialCommands");

                window.Type("\\read " + outer + "\r");

                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("README   TXT")), window.Shown);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "OUTER")), window.Shown);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "INNER")), window.Shown);
                // The terminal is enabled again once the scripts have ended.
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => window.Terminal.Enabled)));
            }
        }

        [Fact]
        public void ReadOfAMissingFileAndAScriptThatClosesItselfLeaveTheTerminalEnabled()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string closing = Path.Combine(window.Folder, "closing.rtmf");
                File.WriteAllText(closing, "md CLOSING\r\n\\READ ..\r\n");
                window.Click("btnActivateSpecialCommands");

                window.Type("\\read " + Path.Combine(window.Folder, "missing") + "\r");
                // The error shows in a message box, which keeps the window disabled until it is
                // answered.
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => MainWindow.MessageBoxes().Length > 0)));
                window.Ui(() => MainWindow.MessageBoxes()[0].DialogResult = DialogResult.OK);
                // Once the box is answered, the terminal is enabled again and has no wait cursor.
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => window.Terminal.Enabled && !window.Terminal.UseWaitCursor)));

                window.Type("\\read " + closing + "\r");
                Assert.True(MainWindow.WaitFor(() => Directory.Exists(Path.Combine(rtu.Folder, "CLOSING"))), window.Shown);
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => window.Terminal.Enabled && !window.Terminal.UseWaitCursor)));
            }
        }
    }
}
