// Stand-in for the RTU device, for running and testing the terminal here; not the project's own
// code. Rtu is what Program.Main and tests start: it serves RTU sessions (see Session) on a loopback
// TCP port, one client at a time, or on a device path such as one end of a socat pty pair.
namespace RtuStub
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// A running stand-in RTU. Dispose stops it and closes the session in progress.
    /// </summary>
    public sealed class Rtu : IDisposable
    {
        private readonly TcpListener mListener;
        private readonly Thread mThread;
        private readonly bool mForth;
        private readonly int mStation;
        private volatile bool mStopped;
        private Session mSession;

        private Rtu(string folder, bool forth, int station, TcpListener listener, string device)
        {
            Folder = Path.GetFullPath(folder);
            if (!Directory.Exists(Folder))
                throw new DirectoryNotFoundException("No folder " + Folder + " to serve as drive C:");
            mForth = forth;
            mStation = station;
            mListener = listener;
            Device = device;
            if (listener != null)
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            mThread = new Thread(listener != null ? (ThreadStart)ServeTcp : ServeDevice)
            {
                IsBackground = true,
                Name = "RTU stand-in"
            };
            mThread.Start();
        }

        /// <summary>Listens on 127.0.0.1:<paramref name="port"/>; port 0 picks a free port.</summary>
        public static Rtu Start(int port, string folder, bool forth, int station = 1)
        {
            return new Rtu(folder, forth, station, new TcpListener(IPAddress.Loopback, port), null);
        }

        /// <summary>Serves the RTU on a device path, e.g. one end of a socat pty pair.</summary>
        public static Rtu StartOnDevice(string devicePath, string folder, bool forth, int station = 1)
        {
            return new Rtu(folder, forth, station, null, devicePath);
        }

        /// <summary>The bound TCP port; 0 when serving a device.</summary>
        public int Port { get; private set; }

        /// <summary>The device path served; null when listening on TCP.</summary>
        public string Device { get; private set; }

        /// <summary>The full path of the folder that is drive C:.</summary>
        public string Folder { get; private set; }

        public void Dispose()
        {
            mStopped = true;
            if (mListener != null)
                mListener.Stop();
            lock (this)
            {
                if (mSession != null)
                    mSession.Close();
            }
            mThread.Join(2000);
        }

        private void ServeTcp()
        {
            while (!mStopped)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                using (client)
                {
                    Serve(client.GetStream(), client.GetStream());
                }
            }
        }

        private void ServeDevice()
        {
            // A session on a device ends only when the device goes away; it is opened again while
            // the path exists, e.g. after socat was restarted.
            while (!mStopped)
            {
                FileStream input, output;
                try
                {
                    input = new FileStream(Device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    output = new FileStream(Device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                    continue;
                }
                using (input)
                using (output)
                {
                    Serve(input, output);
                }
                if (!mStopped)
                    Thread.Sleep(500);
            }
        }

        private void Serve(Stream input, Stream output)
        {
            Session session = new Session(input, output, Folder, mForth, mStation);
            lock (this)
            {
                if (mStopped)
                    return;
                mSession = session;
            }
            session.Run();
            lock (this)
            {
                mSession = null;
            }
        }
    }
}
