namespace Veldelor.Tests.Console
{
    using System.IO;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TalkTests
    {
        [Fact]
        public void TypedTextReachesTheRtuAndItsReplyIsPrinted()
        {
            using (var rtu = new StandIn())
            using (var program = new ConsoleProgram())
            {
                program.Script("talk.rtmf", "\\CONNECT", "\\DELAY 300", "md TYPED", "dir", "\\DELAY 300", "\\DISCONNECT", "\\QUIT");

                string output = program.Run(null, "/s", program.Rtc(rtu.Port), "/read", "talk");

                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "TYPED")), output);
                Assert.Matches(@"TYPED +<DIR>", output);
                Assert.Contains("README   TXT", output);
                Assert.Contains("Disconnected", output);
                // Neither typed line may be rejected by the RTU.
                Assert.DoesNotContain("Bad command", output);
            }
        }

        [Fact]
        public void TelnetCommandsSetUpTheLinkWithoutAConfiguration()
        {
            using (var rtu = new StandIn())
            using (var program = new ConsoleProgram())
            {
                program.Script("telnet.rtmf", "\\TELNET USE", "\\TELNET IP 127.0.0.1", "\\TELNET PORT " + rtu.Port,
                    "\\CONNECT", "\\DELAY 300", "md VIATELNET", "\\DELAY 300", "\\QUIT");

                // No /s is given, so loading the configuration fails and the TELNET commands alone
                // set up the link.
                string output = program.Run(null, "/read", "telnet");

                Assert.Contains("Error loading the configuration document.", output);
                Assert.Contains("Is using telnet.", output);
                Assert.Contains("IP-address is set to: 127.0.0.1", output);
                Assert.Contains("Port is set to: " + rtu.Port, output);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "VIATELNET")), output);
            }
        }
    }
}
