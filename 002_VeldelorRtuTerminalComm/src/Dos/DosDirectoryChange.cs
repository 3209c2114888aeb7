using System;

namespace Veldelor.RtuTerminal.Comm.Dos
{
    /// <summary>
    /// Class to change to a certain drive and directory on a RTU file system
    /// </summary>
    public class DosDirectoryChange : Comm.OperationFilter
    {
        /// <summary>
        /// Class to change to a certain drive and directory on a RTU file system
        /// </summary>
        /// <param name="identifier">Identifier for operation</param>
        /// <param name="newPath">New path</param>
        public DosDirectoryChange(string identifier, string newPath)
            : base(identifier)
        {
            NewPath = newPath;
        }

        /// <summary>
        /// New path (Directory)
        /// </summary>
        public string NewPath { get; set; }

        /// <summary>
        /// Implements the abstract DoOperation method of the OperationFilter
        /// </summary>
        protected override void DoOperation()
        {
            PromptArgumentCommand changeDrive;

            // Receive state is set for the length of the two commands and reset in
            // changeDir_Completed.
            this.ResetReceiveState(GNDN);

            // First command switches drive; GetPathRoot gives the root, for example "C:\" becomes
            // "C:" after trimming.
            changeDrive = new PromptArgumentCommand("changeDrive", false, System.IO.Path.GetPathRoot(NewPath).TrimEnd('\\'));

            changeDrive.Completed += new EventHandler(changeDrive_Completed);

            // Each command sits between this operation and the filter below it, so its traffic
            // goes down the chain.
            changeDrive.DownwardsFilter = this.OriginalFilter;
            this.DownwardsFilter = changeDrive;

            changeDrive.Cancelled += new EventHandler<Technology.ValueEventArgs<OperationCancelledReason>>(op_Cancelled);

            changeDrive.Run();
        }

        void op_Cancelled(object sender, Technology.ValueEventArgs<OperationCancelledReason> e)
        {
            // A cancelled drive or directory change cancels the whole operation with the same
            // reason.
            this.Cancel(new OperationCancelledReason(e.Value));
        }

        void changeDrive_Completed(object sender, EventArgs e)
        {
            PromptArgumentCommand changePath;

            // Second step runs only after the drive change completed; a cancel of it cancels the
            // whole operation too.
            changePath = new PromptArgumentCommand("cd", false, "cd", NewPath);

            changePath.Completed += new EventHandler(changeDir_Completed);
            changePath.Cancelled += new EventHandler<Technology.ValueEventArgs<OperationCancelledReason>>(op_Cancelled);

            changePath.DownwardsFilter = this.OriginalFilter;
            this.DownwardsFilter = changePath;

            changePath.Run();
        }

        void changeDir_Completed(object sender, EventArgs e)
        {
            // Takes the commands out of the chain and resets receive state; nothing here raises
            // completion of this operation.
            this.DownwardsFilter = OriginalFilter;

            ResetReceiveState(null);
        }

        public override string ToString()
        {
            return "Changing to " + NewPath;
        }
    }
}
