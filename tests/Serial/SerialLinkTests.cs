/*
 * Runs the console program against a PtyLine and checks the serial commands end to end. The first
 * test sets up the line entirely from a script of \SERIAL commands, connects, and reads register
 * 100 twice, the second time after a baud rate change on the open link. The second test saves a
 * .rtc file with a serial link through ConfigFileHandler and starts the program on it with /s.
 * Both match the printed settings line and the station number in the register answer.
 */
namespace Veldelor.Tests.Serial
{
    using System.IO;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Tests.Support;
    using Xunit;

    public class SerialLinkTests
    {
        [Fact]
        public void SerialCommandsSetUpTheLineAndTheRtuAnswersOverIt()
        {
            using (var line = new PtyLine())
            using (var program = new ConsoleProgram())
            {
                // DATABITS 7 is in force when SETTINGS prints and is changed to 8 before CONNECT,
                // so the printed line shows 7. Each DELAY 300 gives an answer time to arrive
                // before the next line runs.
                program.Script("serial.rtmf", "\\SERIAL USE", "\\SERIAL PORTS", "\\SERIAL CHANGE PORTNAME " + line.PortName,
                    "\\SERIAL CHANGE BAUDRATE 9600", "\\SERIAL CHANGE DATABITS 7", "\\SERIAL CHANGE PARITY EVEN",
                    "\\SERIAL CHANGE STOPBITS TWO", "\\SERIAL CHANGE HANDSHAKE XONXOFF", "\\SERIAL CHANGE DTR ENABLE",
                    "\\SERIAL SETTINGS", "\\SERIAL CHANGE DATABITS 8", "\\CONNECT", "\\DELAY 300", "100 .reg", "\\DELAY 300",
                    "\\SERIAL CHANGE BAUDRATE 19200", "100 .reg", "\\DELAY 300", "\\QUIT");

                string output = program.Run(null, "/read", "serial");

                // From an empty stack; PORTS lists the line; a change on the connected link reconnects it.
                Assert.Contains("Is now using serial.", output);
                // Other /dev entries may come before the line's own name, and that name must be
                // followed by whitespace, so a longer name with the same prefix does not match.
                Assert.Matches("Port names:(\\s+/dev/\\S+)*\\s+" + line.PortName + "\\s", output);
                Assert.Contains("Port: " + line.PortName + " Baud rate: 9600 Data bits: 7 Parity: Even Stop bits: Two Handshake: XOnXOff DTR: True", output);
                // Exactly two answers, one per .reg, the second read after the change to 19200.
                Assert.Equal(2, Regex.Matches(output, "reg 100 = " + PtyLine.STATION).Count);
            }
        }

        [Fact]
        public void RtcWithASerialLinkLoadsItsSettings()
        {
            using (var line = new PtyLine())
            using (var program = new ConsoleProgram())
            {
                // These values differ from the first test's 9600 and even parity, so a match on
                // 19200 and Odd shows they were read from the file.
                var port = new SerialPort(line.PortName, 19200, Parity.Odd, 7, StopBits.Two) { Handshake = Handshake.XOnXOff, DtrEnable = true };
                var comm = new CommunicationsHandler();
                comm.TopFilter.DownwardsFilter = new SerialComm(port);
                var file = new ConfigFileHandler(Path.Combine(program.Folder, "serial.rtc"))
                {
                    Comm = comm, Terminal = new TerminalConfig(), Files = new FilesConfig(), ExtraInfo = new ExtraInfoFilter(Encoding.UTF8),
                };
                file.Save();
                // Data bits change to 8 only after SETTINGS has printed, so the asserted line
                // still shows the file's 7.
                program.Script("rtc.rtmf", "\\SERIAL SETTINGS", "\\SERIAL CHANGE DATABITS 8", "\\CONNECT", "\\DELAY 300",
                    "100 .reg", "\\DELAY 300", "\\QUIT");

                string output = program.Run(null, "/s", file.FilePath, "/read", "rtc");

                Assert.Contains("Port: " + line.PortName + " Baud rate: 19200 Data bits: 7 Parity: Odd Stop bits: Two Handshake: XOnXOff DTR: True", output);
                Assert.Contains("reg 100 = " + PtyLine.STATION, output);
            }
        }
    }
}
