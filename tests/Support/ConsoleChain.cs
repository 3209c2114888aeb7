namespace Veldelor.Tests.Support
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;

    /// <summary>
    /// The console's filter chain and command handler joined in-process as Program.cs joins them
    /// (link, TopFilter, the running operation, BufferFilter, ExtraInfoFilter, TracerFilter, output),
    /// on a TCP link to 127.0.0.1:port, connected. Type feeds a line to the command handler the way
    /// the program's read loop does; Output holds what the program would print.
    /// </summary>
    public sealed class ConsoleChain
    {
        private readonly StringBuilder mOutput = new StringBuilder();

        public ConsoleChain(int port)
        {
            Comm = new CommunicationsHandler();
            Comm.TopFilter.DownwardsFilter = new TcpComm("127.0.0.1", port);
            var output = new DelegateFilter(null, null, null, null, null);
            output.ReceiveFunc = b => { lock (mOutput) mOutput.Append(Encoding.GetEncoding(28591).GetString(b.ToArray())); return b; };
            output.HandleErrorFunc = e => { lock (mOutput) mOutput.AppendLine("!!! " + e.Message); return true; };
            var tracer = new TracerFilter("");
            output.DownwardsFilter = tracer;
            var info = new ExtraInfoFilter(Encoding.UTF8);
            tracer.DownwardsFilter = info;
            var buffer = new BufferFilter();
            info.DownwardsFilter = buffer;
            buffer.DownwardsFilter = Comm.TopFilter;
            Comm.DefaultUpwardsFilter = buffer;
            Commands = new CommandHandler(Comm, Encoding.ASCII);
            // The innermost reason of a cancelled operation, the one that says what went wrong.
            Comm.OperationEnqueued += (s, e) => e.Value.Cancelled += (o, r) =>
            {
                OperationCancelledReason reason = r.Value;
                while (reason.InnerReason != null)
                    reason = reason.InnerReason;
                Reason = reason;
            };
            Type("\\CONNECT");
            Thread.Sleep(300);
        }

        public CommunicationsHandler Comm { get; private set; }
        public CommandHandler Commands { get; private set; }
        public OperationCancelledReason Reason { get; private set; }

        public string Output
        {
            get { lock (mOutput) return mOutput.ToString(); }
        }

        /// <summary>Types the line and Enter; unless told not to, waits until its operations end.</summary>
        public void Type(string line, bool wait = true)
        {
            foreach (char ch in line + "\r")
            {
                Commands.DoState(ch);
                for (int waited = 0; wait && !Commands.ReadyForMore() && waited < 60000; waited += 10)
                    Thread.Sleep(10);
            }
        }
    }
}
