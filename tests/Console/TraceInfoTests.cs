/*
 * Checks the console's TRACE and INFO commands and the line ending sent to the RTU. The first test
 * scripts the trace and time-stamp settings, then reads the files they leave in the program's
 * folder. The second test runs an echoing peer on a free loopback port, points the program at it
 * and compares the bytes the peer received.
 */
namespace Veldelor.Tests.Console
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TraceInfoTests
    {
        [Fact]
        public void TraceWritesWhatIsShownToItsTargetAndInfoStampsLines()
        {
            using (var program = new ConsoleProgram())
            {
                // TRACE MINUTES 1 sets the rotation time to 60000 ms. The text traced after it
                // goes to a second file, whose name matches trace.txt*_*.txt.
                program.Script("t.rtmf", "\\TRACE TARGET logs/trace.txt", "\\TRACE ON", "\\; traced", "\\TRACE OFF",
                    "\\; untraced", "\\TRACE MINUTES 1", "\\TRACE ON", "\\; rotated", "\\TRACE OFF",
                    "\\INFO FORMAT yyyy", "\\INFO ON", "\\; stamped", "\\INFO OFF", "\\; plain", "\\QUIT");

                string output = program.Run(null, "/read", "t");

                string logs = Path.Combine(program.Folder, "logs");
                string traced = File.ReadAllText(Path.Combine(logs, "trace.txt"));
                Assert.Contains(" traced", traced);
                Assert.DoesNotContain("untraced", traced);
                Assert.Contains("Time changed to: 60000ms", output);
                // Single also proves that exactly one such rotated file was made.
                string rotated = Directory.GetFiles(logs, "trace.txt*_*.txt").Single();
                Assert.Contains(" rotated", File.ReadAllText(rotated));
                // With format yyyy, the shown line starts with the current year and two spaces
                // before " stamped".
                Assert.Contains(DateTime.Now.Year + "  stamped", output);
                Assert.Contains("\n plain", output);
            }
        }

        [Fact]
        public void LfOnSendsCrLfAndLfOffSendsCr()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new MemoryStream();
            // A peer that echoes each byte, as the RTU does, and keeps what it got.
            var peer = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        received.WriteByte((byte)b);
                        stream.WriteByte((byte)b);
                    }
                }
            }) { IsBackground = true };
            peer.Start();
            using (var program = new ConsoleProgram())
            {
                program.Script("lf.rtmf", "\\CONNECT", "\\DELAY 300", "a", "\\LF OFF", "b", "\\LF ON", "c", "\\DELAY 300", "\\QUIT");

                program.Run(null, "/s", program.Rtc(((IPEndPoint)listener.LocalEndpoint).Port), "/read", "lf");

                // The peer reads until the program closes the link at QUIT; Join waits at most 5 s
                // for that.
                peer.Join(5000);
                listener.Stop();
                // "a" is sent with CR LF by default, "b" with CR alone after LF OFF, and "c" with
                // CR LF again after LF ON.
                Assert.Equal("a\r\nb\rc\r\n", Encoding.ASCII.GetString(received.ToArray()));
            }
        }
    }
}
