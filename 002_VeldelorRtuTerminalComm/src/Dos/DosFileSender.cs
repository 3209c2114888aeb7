/*
 * Sends a local file to the RTU with its TRANSFER command over XModem, driven by the receive state
 * machine. DoOperation first runs CLRWD, and on its completion the receive state waits for a DOS
 * or Forth prompt, types the TRANSFER command and opens the source file. Once the command text
 * appears at the end of the receive buffer, an XModemSender is inserted above OriginalFilter and
 * the destination name is typed. After that, a received chunk ending in byte 1 sends the next
 * block, and one ending in byte 3 closes the stream and waits for the prompt again. Cancel
 * restores the filter chain, closes the stream and sends CAN bytes to stop the transfer.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using Veldelor.StateMachine;

namespace Veldelor.RtuTerminal.Comm.Dos
{
    public class DosFileSender : OperationFilter
    {
        /// <summary>
        /// Block size read from the source stream per request; a 2500-byte file goes out as 1024,
        /// 1024 and 452 bytes, then a zero-length read calls FlushSender.
        /// </summary>
        public const int BYTES_TO_SEND = 1024;
        /// <summary>
        /// The trailing space is part of the text WaitForTransferSendStreamName matches at the end
        /// of the receive buffer, and the destination name is typed straight after it.
        /// </summary>
        public const string SEND_FILE_COMMAND = "TRANSFER /R /Q ";

        private string mDestinationName;
        private string mSourceFileName;
        private Stream mStreamToSend;

        /// <summary>
        /// Just for the sake of serialization
        /// </summary>
        private DosFileSender() : this(null, null, null)
        {
            PassThroughReceive = false;
            PassThroughSend = false;
        }

        public DosFileSender(string identifier, string sourceName, string targetName) : base(identifier)
        {
            SourceFileName = sourceName;
            DestinationName = targetName;
        }

        public string DestinationName
        {
            get 
            {
                return mDestinationName;
            }
            set
            {
                TestChangeProperty();
                mDestinationName = value;
            }
        }

        public long FileSize
        {
            get;
            private set;
        }

        public long BytesCopied
        {
            get;
            private set;
        }

        public string SourceFileName
        {
            get
            {
                return mSourceFileName; 
            }
            set
            {
                TestChangeProperty();
                mSourceFileName = value;
            }
        }

        public Stream StreamToSend
        {
            get
            {
                return mStreamToSend;
            }
            private set
            {
                mStreamToSend = value;

                // FileSize is taken from the stream's length when a stream is assigned; assigning
                // null leaves the previous size in place.
                if (value != null)
                {
                    FileSize = value.Length;
                }
            }
        }

        protected override void DoOperation()
        {
            BytesCopied = 0;
            // CLRWD runs first, with this filter as its upward target, and its completion starts
            // the prompt wait.
            PromptArgumentCommand cmd = new PromptArgumentCommand("CLRWD", true, "CLRWD")
            {
                DownwardsFilter = DownwardsFilter,
                UpwardsFilter = this
            };
            cmd.Completed += clrwd_Completed;
            cmd.Run();
        }

        void clrwd_Completed(object sender, EventArgs e)
        {
            DownwardsFilter = OriginalFilter;
            BufferFilter bufferFilter = new BufferFilter();
            bufferFilter.DownwardsFilter = DownwardsFilter;
            bufferFilter.UpwardsFilter = this;
            // The receive machine starts in WaitForDirectory, and the buffer is cleared before the
            // carriage return, so only the reply to that return is examined for a prompt.
            ResetReceiveState(WaitForDirectory);
            ClearReceiveBuffer();
            SendCR();
        }

        public override void Cancel(OperationCancelledReason reason)
        {
            DownwardsFilter = OriginalFilter;
            if (StreamToSend != null)
                StreamToSend.Close();

            // Send enough cancels to make sure the TRANSFER operation is cancelled
            List<byte> cancels = new List<byte>();
            for (int i = 0; i < XModemFilter.CANCEL_BYTES; i++)
            {
                cancels.Add(XModemFilter.CAN);
            }
            SendDataDown(cancels);
            SendCR();

            base.Cancel(reason);
        }

        private FSM<IEnumerable<byte>>.StateFn WaitForDirectory(IEnumerable<byte> data)
        {
            string buffer = GetReceiveBufferString();
            APPModeEnum mode = DosSystemModeFilter.DeterminePrompt(buffer);
            if (mode == APPModeEnum.Dos || mode == APPModeEnum.Forth)
            {
                SendTransferCommand();
                return WaitForTransferSendStreamName;
            }
            else
            {
                return WaitForDirectory;
            }
        }

        private void SendTransferCommand()
        {
            // Clearing before sending leaves only what follows the command in the buffer, which
            // the next state checks for the command text at its end.
            ClearReceiveBuffer();
            SendDataDown(GetEncodedBytes(SEND_FILE_COMMAND));
            // The source file is opened only once a prompt has been seen, so a Cancel before that
            // point finds StreamToSend null and closes nothing.
            FileInfo fi = new FileInfo(SourceFileName);
            StreamToSend = fi.OpenRead();
        }

        /// <summary>
        /// Waits for the TRANSFER to answer with the source file name
        /// </summary>
        /// <param name="data">the data received</param>
        /// <returns>the next state</returns>
        private FSM<IEnumerable<byte>>.StateFn WaitForTransferSendStreamName(IEnumerable<byte> data)
        {
            string buffer = GetReceiveBufferString();
            if (buffer.EndsWith(SEND_FILE_COMMAND))
            {
                ResetTimeout();
                // The XModemSender sits between this filter and OriginalFilter for the data phase.
                // The file name and carriage return are written to its DownwardsFilter, which is
                // OriginalFilter, so they go out as plain text rather than through XModem.
                XModemSender xmodem = new XModemSender();
                xmodem.DownwardsFilter = OriginalFilter;
                xmodem.UpwardsFilter = this;
                DownwardsFilter = xmodem;
                ClearReceiveBuffer();
                xmodem.DownwardsFilter.SendData(GetEncodedBytes(DestinationName));
                xmodem.DownwardsFilter.SendData(GetEncodedBytes("\r"));
                return SendingData;
            }
            else
            {
                return WaitForTransferSendStreamName;
            }
        }

        private FSM<IEnumerable<byte>>.StateFn SendingData(IEnumerable<byte> data)
        {
            // Only the last byte of each received chunk is inspected; any other value leaves the
            // state unchanged.
            if (data.Last() == 1)
            {
                SendNextData();
            }
            else if (data.Last() == 3)
            {
                // The stream is closed on the end byte, or by Cancel.
                StreamToSend.Close();
                DownwardsFilter = OriginalFilter;
                return WaitingForPrompt;
            }

            return SendingData;
        }

        private FSM<IEnumerable<byte>>.StateFn WaitingForPrompt(IEnumerable<byte> data)
        {
            string buffer = GetReceiveBufferString();

            if (DosSystemModeFilter.DeterminePrompt(buffer) != APPModeEnum.Other)
            {
                ResetReceiveState(null);
                return null;
            }
            else
            {
                return WaitingForPrompt;
            }
        }

        private void SendNextData()
        {
            ResetTimeout();

            byte[] buffer = new byte[BYTES_TO_SEND];
            int read = StreamToSend.Read(buffer, 0, BYTES_TO_SEND);
            BytesCopied += read;
            if (read == 0)
            {
                // An empty read means the stream is exhausted; the rest is left to FlushSender,
                // and no progress is reported for this step.
                FlushSender();
                return;
            }
            // Progress is reported as the stream's position after the read against its length.
            OnProgressChanged(StreamToSend.Length, StreamToSend.Position);
            IEnumerable<byte> send = buffer.Take(read).ToArray();
            SendDataDown(send);
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            base.WriteXmlAttributes(writer);
            // The destination is stored under the TargetFileName attribute, the same name
            // ReadXmlAttributes reads it from.
            writer.WriteAttributeString("SourceFileName", SourceFileName);
            writer.WriteAttributeString("TargetFileName", DestinationName);
        }

        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);
            SourceFileName = reader.GetAttribute("SourceFileName");
            DestinationName = reader.GetAttribute("TargetFileName");
        }

        public override string ToString()
        {
            return "Sending " + SourceFileName;
        }
    }
}
