using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Veldelor.RtuTerminal.Comm.Dos
{
    /// <summary>
    /// Moves one file to or from the RTU by TFTP, running the TFTP client program at TFTP_Path
    /// against the host and port; completes when the program succeeds and is cancelled with its
    /// message when it fails.
    /// </summary>
    public class TftpFileHandler : OperationFilter
    {
        /// <summary>
        /// Arguments of the client program: mode, host, port, then put or get, source, destination.
        /// </summary>
        public const string ARGUMENTS_PATTERN = "-m binary {0} {1} -c {2} \"{3}\" \"{4}\"";

        private Process mProcess;

        static TftpFileHandler()
        {
            TFTP_Path = "tftp";
        }

        public TftpFileHandler(string host, int port, bool sendToRtu, string sourceFile, string destinationFile)
            : base("")
        {
            Host = host;
            Port = port;
            SendToRTU = sendToRtu;
            SourceFile = sourceFile;
            DestinationFile = destinationFile;
        }

        /// <summary>
        /// Path of the TFTP client program.
        /// </summary>
        public static string TFTP_Path { get; set; }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool SendToRTU { get; private set; }
        public string SourceFile { get; private set; }
        public string DestinationFile { get; private set; }

        protected override void DoOperation()
        {
            // The client reads a "C:" before a name as a host, so the RTU's name goes without its
            // drive.
            string source = SendToRTU ? SourceFile : Regex.Replace(SourceFile, "^[a-zA-Z]:", "");
            string destination = SendToRTU ? Regex.Replace(DestinationFile, "^[a-zA-Z]:", "") : DestinationFile;
            ProcessStartInfo info = new ProcessStartInfo(TFTP_Path,
                String.Format(ARGUMENTS_PATTERN, Host, Port, SendToRTU ? "put" : "get", source, destination));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            mProcess = new Process();
            mProcess.StartInfo = info;
            mProcess.EnableRaisingEvents = true;
            mProcess.Exited += new EventHandler(Process_Exited);
            try
            {
                // The client can end before Start returns, and Process_Exited reads the output
                // streams that Start makes; it waits for this lock.
                lock (mProcess)
                {
                    mProcess.Start();
                }
            }
            catch (Exception ex)
            {
                Cancel(new OperationCancelledReason(CancelReason.InvalidPrerequisites, TFTP_Path + ": " + ex.Message));
            }
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            lock (mProcess)
            {
            }

            string output = mProcess.StandardOutput.ReadToEnd() + mProcess.StandardError.ReadToEnd();
            // The client prints nothing when the transfer succeeds; an error the server answers
            // with ("Error code 1: File not found") is only printed, with exit code 0.
            if (mProcess.ExitCode == 0 && output.Trim().Length == 0)
            {
                ResetReceiveState(null);
            }
            else
            {
                Cancel(new OperationCancelledReason(CancelReason.InvalidResponse, output.Trim()));
            }
        }

        public override void Tick()
        {
            // The client program times out on its own, so the operation waits while it runs.
            if (mProcess != null && !mProcess.HasExited)
            {
                ResetTimeout();
            }
            base.Tick();
        }

        public override void Cancel(OperationCancelledReason reason)
        {
            try
            {
                if (mProcess != null && !mProcess.HasExited)
                {
                    mProcess.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            base.Cancel(reason);
        }

        public override string ToString()
        {
            return "TFTP " + (SendToRTU ? "put " : "get ") + SourceFile + " to " + DestinationFile;
        }
    }
}
