namespace Veldelor.Tests.Support
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// The RTU's TFTP server: Debian's tftpd-hpa on a free port of 127.0.0.1, serving a folder
    /// (the stand-in's drive C:) as the current user, with stubs/tftpd-hpa.map turning the
    /// backslashes of DOS names into slashes. It must start as root to do so, so a test run by
    /// another user starts (and stops) it through sudo -n.
    /// </summary>
    public sealed class TftpServer : IDisposable
    {
        private readonly Process mProcess;
        private readonly bool mSudo = Environment.UserName != "root";

        public TftpServer(string folder)
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            string arguments = "--foreground --listen -u " + Environment.UserName + " --address 127.0.0.1:" + Port +
                " --secure --create --map-file \"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tftpd-hpa.map") + "\" \"" + folder + "\"";
            mProcess = Process.Start(mSudo ? new ProcessStartInfo("sudo", "-n /usr/sbin/in.tftpd " + arguments) { UseShellExecute = false }
                : new ProcessStartInfo("/usr/sbin/in.tftpd", arguments) { UseShellExecute = false });
            Thread.Sleep(300);
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // sudo passes the signal on to the server it started.
            if (mSudo)
                Process.Start(new ProcessStartInfo("sudo", "-n kill " + mProcess.Id) { UseShellExecute = false }).WaitForExit();
            else
                mProcess.Kill();
            mProcess.WaitForExit();
        }
    }
}
