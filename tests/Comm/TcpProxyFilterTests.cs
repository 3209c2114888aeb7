/*
 * Checks that TcpProxyFilter relays the RTU link to a local TCP client in both directions. A free
 * port is found, the proxy listens on it, and connecting it a second time must not fail. The
 * client types an md command and reads until the prompt. The test then checks both the echoed line
 * and the folder the StandIn created.
 */
namespace Veldelor.Tests.Comm
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TcpProxyFilterTests
    {
        [Fact]
        public void ProxyRelaysTheRtuToOneLocalClientAndBack()
        {
            using (var rtu = new StandIn())
            {
                // A port free at this moment, released so the proxy can listen on it.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var comm = new CommunicationsHandler();
                var proxy = new TcpProxyFilter(IPAddress.Loopback, port);
                var tcp = new TcpComm("127.0.0.1", rtu.Port);
                comm.TopFilter.DownwardsFilter = proxy;
                proxy.DownwardsFilter = tcp;
                // The proxy listens only after Connect. Calling it again must reuse the same port
                // without an error.
                proxy.Connect();
                // Connecting again replaces the listener on the same port.
                proxy.Connect();
                tcp.Connect();

                using (var client = new TcpClient("127.0.0.1", port))
                {
                    // Gives the proxy time to accept the client before it writes.
                    Thread.Sleep(300);
                    var stream = client.GetStream();
                    byte[] line = Encoding.ASCII.GetBytes("md PROXIED\r");
                    stream.Write(line, 0, line.Length);
                    var reply = new StringBuilder();
                    stream.ReadTimeout = 5000;
                    int b;
                    // Reads one byte at a time until the prompt, the end of the stream, or the 5 s
                    // read timeout.
                    while (!reply.ToString().EndsWith("C:\\>") && (b = stream.ReadByte()) >= 0)
                        reply.Append((char)b);

                    Assert.StartsWith("md PROXIED\r\n", reply.ToString());
                    Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "PROXIED")));
                }
                tcp.Disconnect();
                proxy.Disconnect();
            }
        }
    }
}
