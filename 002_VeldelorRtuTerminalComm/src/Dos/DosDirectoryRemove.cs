/*
 * Removes a directory on the unit by chaining child operations. With EmptyDirectory set, a
 * DosClearDirectory on the path runs first; then comes a change to the root directory, then "rd"
 * with the path. Each child is spliced in as this operation's downward filter, and its Completed
 * event starts the next step. A cancel from any child cancels this operation with the child's
 * reason wrapped inside.
 */
namespace Veldelor.RtuTerminal.Comm.Dos {
    public class DosDirectoryRemove : OperationFilter {
        public DosDirectoryRemove(string identifier, string path, bool emptyDirectory) : base(identifier) {
            this.EmptyDirectory = emptyDirectory;
            this.Path = path;
        }

        public bool EmptyDirectory { get; set; }

        public string Path { get; set; }

        protected override void DoOperation() {
            if (this.EmptyDirectory) {
                DosClearDirectory operation = new DosClearDirectory(this.Identifier, this.Path, true);
                // The child takes over the current lower filter, and this operation sends through
                // the child.
                operation.DownwardsFilter = this.DownwardsFilter;
                this.DownwardsFilter = operation;
                operation.Completed += new System.EventHandler(this.clear_Completed);
                operation.Cancelled += new System.EventHandler<Veldelor.Technology.ValueEventArgs<OperationCancelledReason>>(this.op_Cancelled);
                operation.Run();
            }
            else {
                this.GotoRootDirectory();
            }
        }

        private void GotoRootDirectory() {
            // Moving to the root first means the unit's current directory is not the one being
            // removed.
            OperationFilter setPath = new DosDirectoryChange(Identifier, @"\");
            this.OriginalFilter.UpwardsFilter = setPath;
            this.DownwardsFilter = setPath;
            setPath.Completed += new System.EventHandler(this.cd_Completed);
            setPath.Cancelled += new System.EventHandler<Veldelor.Technology.ValueEventArgs<OperationCancelledReason>>(this.op_Cancelled);
            setPath.Run();
        }

        private void cd_Completed(object sender, System.EventArgs e) {
            this.RemoveDirectory();
        }

        private void RemoveDirectory() {
            PromptArgumentCommand removeDir = new PromptArgumentCommand(this.Identifier, true, "rd", new string[] {
                        this.Path});
            this.OriginalFilter.UpwardsFilter = removeDir;
            this.DownwardsFilter = removeDir;
            removeDir.Completed += new System.EventHandler(this.rd_Completed);
            removeDir.Cancelled += new System.EventHandler<Veldelor.Technology.ValueEventArgs<OperationCancelledReason>>(this.op_Cancelled);
            removeDir.Run();
        }

        private void rd_Completed(object sender, System.EventArgs e) {
            // Clearing the receive state after rd completes is the last step of the chain.
            this.ResetReceiveState(null);
        }

        private void op_Cancelled(object sender, Veldelor.Technology.ValueEventArgs<OperationCancelledReason> e) {
            // The child's reason becomes the InnerReason of a DependantOperationCancelled reason.
            this.Cancel(new OperationCancelledReason(e.Value));
        }

        private void clear_Completed(object sender, System.EventArgs e) {
            this.GotoRootDirectory();
        }
        public override string ToString() {
            return "Removing " + this.Path;
        }
    }
}
