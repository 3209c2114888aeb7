// Stand-in for the RTU device, for running and testing the terminal here; not the project's own
// code. The command line of the stand-in: serves a folder as the RTU's drive C: on a loopback TCP
// port or on a device path such as one end of a socat pty pair.
namespace RtuStub
{
    using System;
    using System.Threading;

    internal static class Program
    {
        private const string Usage =
            "Usage: mono RtuStub.exe <port|device-path> <folder> [/forth] [/station N]\n" +
            "  port         listen on 127.0.0.1:port (0 picks a free port)\n" +
            "  device-path  serve on a serial device instead, e.g. one end of a socat pty pair\n" +
            "  folder       the RTU's drive C:\n" +
            "  /forth       start at the Forth prompt forth> instead of C:\\>\n" +
            "  /station N   the station number register 100 holds (default 1)";

        private static int Main(string[] args)
        {
            bool forth = false;
            int station = 1;
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i].Equals("/forth", StringComparison.OrdinalIgnoreCase))
                    forth = true;
                else if (args[i].Equals("/station", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length
                         && int.TryParse(args[i + 1], out station))
                    i++;
                else
                    args = new string[0];
            }
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            int port;
            Rtu rtu;
            try
            {
                rtu = int.TryParse(args[0], out port)
                    ? Rtu.Start(port, args[1], forth, station)
                    : Rtu.StartOnDevice(args[0], args[1], forth, station);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("RtuStub: " + e.Message);
                return 1;
            }
            using (rtu)
            {
                Console.WriteLine("RTU stand-in on {0}, drive C: is {1}, {2} prompt, station {3}",
                    rtu.Device ?? "127.0.0.1:" + rtu.Port, rtu.Folder, forth ? "Forth" : "DOS", station);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
