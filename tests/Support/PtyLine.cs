namespace Veldelor.Tests.Support
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// A virtual serial line: a socat pty pair whose terminal end is linked as /dev/ttyUSB&lt;pid&gt;
    /// (a name SerialPort.GetPortNames lists; linking in /dev needs root, as CI runs), with the
    /// stand-in RTU at the Forth prompt on the other end, station <see cref="STATION"/>, serving
    /// a folder with three dated files. While it exists, programs started by the test get the pty
    /// line stand-in (stubs/serial) preloaded. Disposing stops socat and the stand-in.
    /// </summary>
    public sealed class PtyLine : IDisposable
    {
        public const int STATION = 4711;

        private readonly Process mSocat;
        private readonly string mPreload;

        public PtyLine()
        {
            Folder = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string name in new[] { "A.TXT", "B.TXT", "C.TXT" })
                File.WriteAllText(Path.Combine(Folder, name), name);
            PortName = "/dev/ttyUSB" + Process.GetCurrentProcess().Id;
            string rtuEnd = Path.Combine(Folder, "rtu-line");
            mSocat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + rtuEnd + " pty,raw,echo=0,link=" + PortName) { UseShellExecute = false });
            for (int waited = 0; !(File.Exists(rtuEnd) && File.Exists(PortName)); waited += 50)
            {
                if (waited > 5000 || mSocat.HasExited)
                    throw new InvalidOperationException("socat made no pty pair linked as " + PortName);
                Thread.Sleep(50);
            }
            Rtu = RtuStub.Rtu.StartOnDevice(rtuEnd, Folder, true, STATION);
            mPreload = Environment.GetEnvironmentVariable("LD_PRELOAD");
            Environment.SetEnvironmentVariable("LD_PRELOAD",
                Path.Combine(Path.GetDirectoryName(new Uri(typeof(RtuStub.Rtu).Assembly.CodeBase).LocalPath), "libptylines.so"));
        }

        /// <summary>The terminal's end of the line.</summary>
        public string PortName { get; private set; }

        public string Folder { get; private set; }

        public RtuStub.Rtu Rtu { get; private set; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LD_PRELOAD", mPreload);
            Rtu.Dispose();
            mSocat.Kill();
            mSocat.WaitForExit();
            File.Delete(PortName);
            Directory.Delete(Folder, true);
        }
    }
}
