/*
 * Checks that a TcpComm whose connect failed can be pointed at a new port and connect again. The
 * first attempt goes to a port nobody listens on and must report the failure through the top
 * filter. The second goes to the StandIn, and carriage returns are sent until its prompt comes
 * back.
 */
namespace Veldelor.Tests.Comm
{
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TcpCommTests
    {
        [Fact]
        public void AfterAFailedConnectTheLinkConnectsAgain()
        {
            using (var rtu = new StandIn())
            {
                // Takes a free port from the system and releases it at once, so connecting to it
                // fails.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var failed = new ManualResetEvent(false);
                var shown = new StringBuilder();
                // Appending happens under a lock because received data may be added from the
                // link's own thread. The second delegate signals the failed connect.
                var top = new DelegateFilter(b => { lock (shown) shown.Append(Encoding.ASCII.GetString(b.ToArray())); return b; },
                    e => failed.Set(), null, null, null);
                var tcp = new TcpComm("127.0.0.1", closedPort);
                top.DownwardsFilter = tcp;

                tcp.Connect();
                Assert.True(failed.WaitOne(5000));
                tcp.Port = rtu.Port;
                tcp.Connect();
                // Enter gets a prompt once the link is up.
                for (int i = 0; i < 50 && !shown.ToString().Contains("C:\\>"); i++)
                {
                    // A bare CR, sent again every 100 ms for up to 5 s, until a prompt shows.
                    top.SendData(new byte[] { 13 });
                    Thread.Sleep(100);
                }

                Assert.Contains("C:\\>", shown.ToString());
                tcp.Disconnect();
            }
        }
    }
}
