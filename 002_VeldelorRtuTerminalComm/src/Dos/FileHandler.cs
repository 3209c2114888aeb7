/*
 * Moves one file between the PC and the RTU, choosing the protocol from the prompt the RTU shows.
 * The constructor fills in a missing file name on the receiving side. DoOperation checks that the
 * local source exists when sending, then runs a prompt probe whose completion hands the detected
 * mode to HandleOperation. A DOS prompt selects DosFileSender or DosFileReceiver, a Forth prompt
 * selects TftpFileHandler, and any other mode cancels. The chosen operation becomes
 * DownwardsFilter above OriginalFilter, and its progress, completion and cancellation are reported
 * as this handler's own.
 */
using System.IO;

namespace Veldelor.RtuTerminal.Comm.Dos
{
    public class FileHandler : OperationFilter
    {
        private OperationFilter mTransferOperation;
        /// <summary>
        /// Set while Cancel runs, so the re-entrant call that comes back through the child's
        /// Cancelled event does nothing.
        /// </summary>
        private bool mCancelling;
        
        public FileHandler(string localFile, long sourceSize, string remoteFile, bool sendToRTU, string tftpHost, int tftpPort) : base("")
        {
            // Correct for missing paths and filenames
            if(sendToRTU)
            {
                // Make sure the remote file is a filename
                string pathShortName = PathConversion.GetPathShortName(localFile);

                // A null remoteFile throws here before the empty check below can run, so only an
                // empty string falls through to it. The remote path is the RTU's, with DOS
                // separators whatever the PC's are.
                if(remoteFile.EndsWith("\\"))
                {
                    // A remote path ending in a backslash names a directory, so the file name of
                    // the local file's short path is appended to it.
                    remoteFile += Path.GetFileName(pathShortName);
                }
                else if(string.IsNullOrEmpty(remoteFile))
                {
                    remoteFile = Path.GetFileName(pathShortName);
                }
            }
            else
            {
                // Make sure the local file is a filename
                if(localFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    // In the same way, a local path ending in the platform separator gets the DOS
                    // file name of the remote file appended.
                    localFile += PathConversion.GetDosFileName(remoteFile);
                }
                else if(string.IsNullOrEmpty(localFile))
                {
                    localFile = PathConversion.GetDosFileName(remoteFile);
                }
            }
            
            LocalFile = localFile;
            RemoteFile = remoteFile;
            SendToRTU = sendToRTU;
            SourceSize = sourceSize;
            TftpHost = tftpHost;
            TftpPort = tftpPort;
        }
        
        public string LocalFile
        {
            get; 
            private set;
        }
        public long SourceSize
        {
            get;
            private set;
        }
        public string RemoteFile
        {
            get; 
            private set;
        }
        public bool SendToRTU
        {
            get;
            private set;
        }
        public string TftpHost
        {
            get;
            private set;
        }
        public int TftpPort
        {
            get;
            private set;
        }
        
        protected override void DoOperation()
        {
            if (SendToRTU)
            {
                // Only sending checks the local file up front, and a missing file cancels before
                // any command reaches the RTU.
                if(!File.Exists(LocalFile))
                {
                    Cancel(new OperationCancelledReason(CancelReason.InvalidPrerequisites, "Source file does not exist"));
                    return;
                }
            }

            // A PromptArgumentCommand with no argument serves only to detect the prompt mode, and
            // a cancel from it is reported like a transfer cancel.
            PromptArgumentCommand prompt = new PromptArgumentCommand("prompt", false, null);
            prompt.Completed += prompt_Completed;
            prompt.Cancelled += operation_Cancelled;
            prompt.DownwardsFilter = DownwardsFilter;
            DownwardsFilter = prompt;
            prompt.Run();
        }
        
        private void prompt_Completed (object sender, System.EventArgs e)
        {
            PromptArgumentCommand prompt = (PromptArgumentCommand)sender;
            HandleOperation(prompt.PromptMode);
        }
        
        public override void Cancel(OperationCancelledReason reason)
        {
            // Cancelling mTransferOperation raises its Cancelled event, which calls
            // operation_Cancelled and so Cancel again. The flag turns that nested call into a
            // no-op, and it is cleared afterwards so a later cancel still works.
            if (!mCancelling)
            {
                mCancelling = true;
                DownwardsFilter = OriginalFilter;

                if (mTransferOperation != null)
                {
                    mTransferOperation.Cancel(reason);
                }
                base.Cancel(reason);
                mCancelling = false;
            }
        }
        
        private void HandleOperation(APPModeEnum mode)
        {
            // Cleared first, so a cancel for an unsupported mode finds no child from an earlier
            // run.
            mTransferOperation = null;

            switch (mode)
            {
                case APPModeEnum.Dos:
                    if (SendToRTU)
                    {
                        mTransferOperation = new DosFileSender("File sender", LocalFile, RemoteFile);
                    }
                    else
                    {
                        mTransferOperation = new DosFileReceiver("File receiver", RemoteFile, LocalFile, SourceSize);
                    }
                    break;
                case APPModeEnum.Forth:
                    // For TFTP the source argument comes before the target, so the local and
                    // remote names swap places along with the direction flag.
                    if (SendToRTU)
                    {
                        mTransferOperation = new TftpFileHandler(TftpHost, TftpPort, true, LocalFile, RemoteFile);
                    }
                    else
                    {
                        mTransferOperation = new TftpFileHandler(TftpHost, TftpPort, false, RemoteFile, LocalFile);
                    }
                    break;
                default:
                    Cancel(new OperationCancelledReason(CancelReason.InvalidPrerequisites, "Incorrect prompt"));
                    return;
            }
            
            mTransferOperation.Completed += operation_Completed;
            mTransferOperation.ProgressChanged += operation_ProgressChanged;
            mTransferOperation.Cancelled += operation_Cancelled;
            mTransferOperation.DownwardsFilter = OriginalFilter;
            DownwardsFilter = mTransferOperation;
            mTransferOperation.Run();
        }

        public override void Tick()
        {
            // The timeout is restarted on every tick before base.Tick runs, so this handler's own
            // timeout is renewed while the prompt or transfer operation works.
            ResetTimeout();
            base.Tick();
        }

        void operation_Cancelled(object sender, Technology.ValueEventArgs<OperationCancelledReason> e)
        {
            // The child's reason is kept as the inner reason of a DependantOperationCancelled
            // cancel.
            Cancel(new OperationCancelledReason(CancelReason.DependantOperationCancelled, "", e.Value));
        }

        void operation_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The child's percentage is reported again as a value out of 100.
            OnProgressChanged(100, e.ProgressPercentage);
        }

        void operation_Completed(object sender, System.EventArgs e)
        {
            // Completion of the transfer ends this handler by resetting its receive state to null,
            // the same step the DOS operations take when they finish.
            ResetReceiveState(null);
        }
        
        public override string ToString()
        {
            if (SendToRTU)
            {
                return "Sending " + LocalFile + " to " + RemoteFile;
            }
            else
            {
                return "Receiving " + LocalFile + " from " + RemoteFile;
            }            
        }
    }
}
