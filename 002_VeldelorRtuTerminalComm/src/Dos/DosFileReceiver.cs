/*
 * Copies a file from the unit to a PC file over XModem, driven by a chain of receive states. It
 * runs CLRWD, sends a carriage return and waits for a DOS prompt, sends the TRANSFER command,
 * answers its echo with the file name, and waits for the "Sending" line before attaching an
 * XModemReceiver. Each data block is written to the destination, acknowledged and reported as
 * progress. The end marker closes the file, and the operation then waits for the next prompt.
 * Failures go through Cancel, which aborts the transfer on the line.
 */
namespace Veldelor.RtuTerminal.Comm.Dos {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Remoting.Contexts;
    using System.Text.RegularExpressions;
    using Veldelor.StateMachine;

    [Synchronization]
    public class DosFileReceiver : OperationFilter {

        public const string FILE_IO_ERROR = "I/O error on the PC when copying the file";
        public const string RECEIVE_FILE_COMMAND = @"TRANSFER /S /Q ";

        private FileStream mDestinationFile;

        public DosFileReceiver(string identifier, string fileName, string destination, long expectedSourceSize)
            : base(identifier) {
            this.FileName = fileName;
            this.Destination = destination;
            this.ExpectedSourceSize = expectedSourceSize;
            this.PassThroughReceive = false;
        }

        public string FileName { get; private set; }

        public string Destination { get; private set; }

        public long ExpectedSourceSize { get; private set; }

        public long BytesCopied { get; private set; }

        protected override void DoOperation() {
            // Reset so that a rerun reports progress from zero.
            this.BytesCopied = 0;

            PromptArgumentCommand clrwdCommand = new PromptArgumentCommand("CLRWD", true, "CLRWD");
            clrwdCommand.DownwardsFilter = this.DownwardsFilter;
            clrwdCommand.UpwardsFilter = this;
            clrwdCommand.Completed += new EventHandler(clrwd_Completed);
            clrwdCommand.Run();
        }

        private void clrwd_Completed(object sender, EventArgs e) {
            // From here on, sends go to the original lower filter.
            this.DownwardsFilter = this.OriginalFilter;
            BufferFilter bufferFilter = new BufferFilter();
            bufferFilter.DownwardsFilter = this.DownwardsFilter;
            bufferFilter.UpwardsFilter = this;
            this.ResetReceiveState(this.WaitForDirectory);
            this.SendCR();
        }

        private FSM<IEnumerable<byte>>.StateFn WaitForDirectory(IEnumerable<byte> data) {
            string lines = GetReceiveBufferString();

            APPModeEnum mode = DosSystemModeFilter.DeterminePrompt(lines);
            // A DOS prompt lets the transfer start; a Forth prompt cancels; any other text keeps
            // this state waiting for more data.
            if (mode == APPModeEnum.Dos) {
                this.SendTransferCommand();
                try {
                    // FileMode.Create overwrites an existing destination. The file is opened after
                    // the command is sent, so a failure here cancels with InvalidPrerequisites,
                    // and that cancel also aborts the transfer already asked for.
                    this.mDestinationFile = new FileStream(this.Destination, FileMode.Create);
                }
                catch (Exception) {
                    this.Cancel(new OperationCancelledReason(CancelReason.InvalidPrerequisites, FILE_IO_ERROR));
                    return null;
                }
                return this.WaitForTransferSendStreamName;
            }
            else if (mode == APPModeEnum.Forth) {
                this.Cancel(new OperationCancelledReason(CancelReason.InvalidResponse, PromptArgumentCommand.PROMPT_ERROR));
            }
            return this.WaitForDirectory;
        }

        private void SendTransferCommand() {
            // The pending text is dropped from the receive buffer so the next state matches the
            // command's echo on its own.
            this.GetReceiveBufferString();
            this.ClearReceiveBuffer();
            this.ResetTimeout();

            //Send File Name
            this.SendDataDown(this.GetEncodedBytes(RECEIVE_FILE_COMMAND));
        }

        /// <summary>
        /// Restores the original lower filter, closes the destination file, and sends
        /// XModemFilter.CANCEL_BYTES CAN bytes and a carriage return before the base cancel.
        /// mDestinationFile is still null if the cancel comes before the file is opened; the empty
        /// catch covers that and a failed close.
        /// </summary>
        public override void Cancel(OperationCancelledReason reason) {
            this.DownwardsFilter = this.OriginalFilter;
            List<byte> abort = new List<byte>();
            for (int i = 0; i < XModemFilter.CANCEL_BYTES; i++) {
                abort.Add(XModemFilter.CAN);
            }
            try {
                this.mDestinationFile.Close();
            }
            catch (Exception) {
            }
            this.SendDataDown(abort.ToArray());
            this.SendCR();
            base.Cancel(reason);
        }

        private FSM<IEnumerable<byte>>.StateFn WaitForTransferSendStreamName(IEnumerable<byte> data) {
            string lines = GetReceiveBufferString();
            // Trimming both strings ignores the command's trailing space and any line ending, so
            // an echo such as "C:\>TRANSFER /S /Q" matches.
            if (lines.Trim().EndsWith(RECEIVE_FILE_COMMAND.Trim())) {
                this.ClearReceiveBuffer();
                this.SendDataDown(this.GetEncodedBytes(string.Concat(this.FileName, "\r")));
                return this.ReceivingSendingCRLF;
            }
            return this.WaitForTransferSendStreamName;
        }

        private FSM<IEnumerable<byte>>.StateFn ReceivingSendingCRLF(IEnumerable<byte> data) {
            string lines = GetReceiveBufferString();
            // Matches "Sending" followed by a CRLF anywhere in the buffer, with any text after it;
            // only then is the XModem receiver attached.
            Regex trimmer = new Regex(@"Sending(.)*\r\n.*$");
            if (trimmer.Match(lines).Success) {
                this.ResetTimeout();
                XModemReceiver receiver = new XModemReceiver();
                receiver.DownwardsFilter = this.DownwardsFilter;
                receiver.UpwardsFilter = this;
                receiver.Initialize();
                return this.ReceivingData;
            }
            return this.ReceivingSendingCRLF;
        }

        private FSM<IEnumerable<byte>>.StateFn ReceivingData(IEnumerable<byte> data) {
            // A single byte 3 from the XModem layer means the transfer finished; a single byte 4
            // means it failed. After the transfer the unit prints its prompt, which is waited
            // for (as the sender does), so the next operation does not take it for its own.
            if ((data.Count() == 1) && (data.First() == 3)) {
                this.mDestinationFile.Close();
                this.ClearReceiveBuffer();
                this.DownwardsFilter = this.OriginalFilter;
                return this.WaitingForPrompt;
            }
            else if ((data.Count() == 1) && (data.First() == 4)) {
                this.Cancel(new OperationCancelledReason(CancelReason.InvalidResponse, "The XModem transfer failed"));
            }
            else {
                this.ResetTimeout();
                // Each block other than the two markers is written and flushed at once, so a
                // cancel leaves the data received so far in the file.
                this.mDestinationFile.Write(data.ToArray(), 0, data.Count());
                this.mDestinationFile.Flush();
                //Send ack.
                this.SendDataDown(new byte[] { 1 });
                this.FlushSender();
                this.BytesCopied += data.Count();
                // Progress compares the running total with the ExpectedSourceSize given to the
                // constructor.
                this.OnProgressChanged(this.ExpectedSourceSize, this.BytesCopied);
            }
            return this.ReceivingData;
        }

        private FSM<IEnumerable<byte>>.StateFn WaitingForPrompt(IEnumerable<byte> data) {
            // Any recognised prompt, DOS or Forth, ends the operation by returning no next state.
            if (DosSystemModeFilter.DeterminePrompt(GetReceiveBufferString()) != APPModeEnum.Other) {
                return null;
            }
            return this.WaitingForPrompt;
        }

        public override string ToString() {
            return "Receiving " + FileName;
        }
    }
}
