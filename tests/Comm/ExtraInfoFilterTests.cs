/*
 * Tests for two things: how ExtraInfoFilter adds time stamps to received lines, and how
 * ConfigFileHandler saves and reloads a filter chain and the stamp settings. The first test feeds
 * text in pieces that split lines and CR LF pairs. It records what the filter passes up, and
 * checks which lines get a stamp before Connect, while active and after Active is cleared. The
 * second test saves a three-link chain to a temporary file, loads it back, and checks the link
 * types, the ports, the stamp settings and that data still passes up the reloaded chain.
 */
namespace Veldelor.Tests.Comm
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Xunit;

    public class ExtraInfoFilterTests
    {
        [Fact]
        public void ActiveInfoStampsEachNewLineAcrossChunks()
        {
            var shown = new StringBuilder();
            var info = new ExtraInfoFilter(Encoding.UTF8) { TimeStampFormat = "'<'HH'>' " };
            // Whatever the stamp filter passes upwards is decoded and added to shown, so the
            // assertion sees exactly what would reach the screen.
            info.UpwardsFilter = new DelegateFilter(b => { shown.Append(Encoding.UTF8.GetString(b.ToArray())); return b; }, null, null, null, null);

            // Received before Connect, so this line comes out with no stamp.
            info.ReceiveData(Encoding.UTF8.GetBytes("off\r\n"));
            info.Connect();
            info.ReceiveData(Encoding.UTF8.GetBytes("one\r"));
            info.ReceiveData(Encoding.UTF8.GetBytes("\ntwo\r\nthr"));
            info.ReceiveData(Encoding.UTF8.GetBytes("ee"));
            info.Active = false;
            info.ReceiveData(Encoding.UTF8.GetBytes("\r\nfour"));

            // The quoted literals in the format turn into "<" and "> ", so each stamp reads like
            // "<14> " for the current hour.
            string h = "<" + DateTime.Now.ToString("HH") + "> ";
            // The stamp for "two" comes after the CR LF that spans two chunks. "ee" gets no stamp
            // because it continues the line "thr". "four" gets none because Active was cleared
            // before it arrived.
            Assert.Equal("off\r\n" + h + "one\r\n" + h + "two\r\n" + h + "three\r\nfour", shown.ToString());
        }

        [Fact]
        public void ConfigurationKeepsALinkOfThreeFiltersAndTheInfoSettings()
        {
            string path = Path.GetTempFileName();
            try
            {
                var comm = new CommunicationsHandler();
                // Each assignment hangs the next link below the last one, building the chain
                // tracer, then proxy, then TCP link.
                comm.TopFilter.DownwardsFilter = new TracerFilter("trace.txt");
                comm.TopFilter.DownwardsFilter.DownwardsFilter = new TcpProxyFilter(IPAddress.Loopback, 5024);
                comm.TopFilter.DownwardsFilter.DownwardsFilter.DownwardsFilter = new TcpComm("127.0.0.1", 5023);
                var info = new ExtraInfoFilter(Encoding.UTF8) { TimeStampFormat = "HH:mm ", Active = true };
                new ConfigFileHandler(path) { Terminal = new TerminalConfig(), Comm = comm, Files = new FilesConfig(), ExtraInfo = info }.Save();

                var loaded = new ConfigFileHandler(path);
                loaded.Load();

                // The reloaded chain must keep the same link types in the same order, top to
                // bottom.
                Assert.Equal(new[] { typeof(TracerFilter), typeof(TcpProxyFilter), typeof(TcpComm) }, loaded.Comm.Filters.Select(f => f.GetType()));
                Assert.Equal(5024, loaded.Comm.Filters.OfType<TcpProxyFilter>().Single().Port);
                Assert.Equal(5023, ((TcpComm)loaded.Comm.Filters.Last()).Port);
                // As the window's reset does before the links were ever connected.
                loaded.Comm.DisconnectAllFilters();
                // The unit's data passes a proxy never connected (\CONNECT connects the last link only).
                var shown = new StringBuilder();
                // The reloaded handler's default upward filter gathers what climbs all the way to
                // the top.
                loaded.Comm.DefaultUpwardsFilter = new DelegateFilter(b => { shown.Append(Encoding.ASCII.GetString(b.ToArray())); return b; }, null, null, null, null);
                // Data enters at the bottom link and has to pass the proxy and tracer unchanged.
                loaded.Comm.Filters.Last().ReceiveData(Encoding.ASCII.GetBytes("C:\\>"));
                Assert.Equal("C:\\>", shown.ToString());
                Assert.Equal("HH:mm ", loaded.ExtraInfo.TimeStampFormat);
                Assert.True(loaded.ExtraInfo.Active);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
