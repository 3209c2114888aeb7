namespace Veldelor.Tests.Support
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;

    /// <summary>
    /// Runs the console terminal (001) the way a user starts it, in a working folder of its own,
    /// and gives back what it printed (standard output and error).
    /// </summary>
    public sealed class ConsoleProgram : IDisposable
    {
        public ConsoleProgram()
        {
            Folder = Path.Combine(Path.GetTempPath(), "con-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; private set; }

        /// <summary>Writes a .rtc with a TCP link to 127.0.0.1:port through the program's own writer.</summary>
        public string Rtc(int port)
        {
            var comm = new CommunicationsHandler();
            comm.TopFilter.DownwardsFilter = new TcpComm("127.0.0.1", port);
            var file = new ConfigFileHandler(Path.Combine(Folder, "rtu.rtc"))
            {
                Comm = comm,
                Terminal = new TerminalConfig(),
                Files = new FilesConfig(),
                ExtraInfo = new ExtraInfoFilter(Encoding.UTF8),
            };
            file.Save();
            return file.FilePath;
        }

        /// <summary>Writes a script file (relative to the working folder) with CR LF line ends.</summary>
        public void Script(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// Runs the program until it exits, or until it has printed <paramref name="until"/> and
        /// then stayed quiet for a moment (it then waits for keys and is stopped).
        /// </summary>
        public string Run(string until, params string[] arguments)
        {
            var info = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + new Uri(typeof(Veldelor.RtuTerminal.StdIOMain).Assembly.CodeBase).LocalPath + "\" " + string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")),
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var output = new StringBuilder();
            using (var process = new Process { StartInfo = info })
            {
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += add;
                process.ErrorDataReceived += add;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                for (int waited = 0; !process.WaitForExit(200) && waited < 30000; waited += 200)
                {
                    lock (output)
                        if (until != null && output.ToString().Contains(until))
                        {
                            Thread.Sleep(500);
                            break;
                        }
                }
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
            }
            lock (output)
                return output.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
