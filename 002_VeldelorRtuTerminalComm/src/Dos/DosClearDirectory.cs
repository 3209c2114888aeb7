/*
 * Empties a directory on the RTU through DOS commands, and can also remove its subdirectories.
 * When ClearDirectories is set, a folder browser is first chained in to list the tree, and the
 * directories it finds are queued deepest first. Each queued directory has its files deleted with
 * a pattern delete and is then removed with rd, and each step is started from the previous step's
 * Completed handler. Last, the files directly under Path are deleted, and Path itself is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldelor.RtuTerminal.Comm.Dos
{
    public class DosClearDirectory :OperationFilter {
        public DosClearDirectory(string identifier, string path, bool clearDirectories)
            : base(identifier) {
                mDirectories = new Queue<string>();
                Path = path;
                ClearDirectories = clearDirectories;
            }

        public string Path { get; set; }
        public bool ClearDirectories { get; set; }
        /// <summary>
        /// Directories still to remove, taken from the front; Rd_Completed dequeues one only after
        /// its rd has completed.
        /// </summary>
        private Queue<String> mDirectories;

        protected override void DoOperation() {
            ResetReceiveState(GNDN);
            ClearReceiveBuffer();
            if (ClearDirectories) {
                // The browser is placed above the current downward filter, so it talks to the RTU
                // until it completes.
                RtuFolders.FolderBrowser fb = new Comm.RtuFolders.FolderBrowser("", Path);
                fb.DownwardsFilter = DownwardsFilter;
                DownwardsFilter = fb;
                fb.Completed += new EventHandler(browser_Completed);
                fb.Run();
            } else {
                SetupOperation();
            }
        }

        private void SetupOperation() {
            DelFiles();
        }

        private void DelFiles() {
            ResetTimeout();
            String pathExt = "";
            if (mDirectories.Count > 0) {
                // The front directory stays queued until its rd completes. With an empty queue the
                // target is Path itself, for example Path DATA\ gives DATA\*.*.
                pathExt = mDirectories.Peek();
            } else {
                pathExt = Path.TrimEnd(new char[] { '\\' });
            }
            pathExt += "\\*.*";
            DosPatternDelete del = new DosPatternDelete(Identifier, pathExt);
            // Each command is wired directly above OriginalFilter and replaces the previous
            // command as this filter's downward link.
            del.DownwardsFilter = OriginalFilter;
            DownwardsFilter = del;
            del.Completed += new EventHandler(Del_Completed);
            del.Run();
        }
        private void Del_Completed(object sender, EventArgs e) {
            DelDirectory();
        }

        private void DelDirectory() {
            ResetTimeout();
            // An empty queue means the delete that just finished was the one for Path itself, so
            // no rd follows and the sequence stops here.
            if (mDirectories.Count == 0) {
                ResetReceiveState(null);
                return;
            }
            String directory = mDirectories.Peek();
            PromptArgumentCommand cmd = new PromptArgumentCommand(Identifier, true, "rd", new string[] { directory });
            // Replies from the link are routed up to the rd command instead of to this filter.
            OriginalFilter.UpwardsFilter = cmd;
            DownwardsFilter = cmd;
            cmd.Completed += new EventHandler(Rd_Completed);
            cmd.Cancelled += new EventHandler<Technology.ValueEventArgs<OperationCancelledReason>>(Op_Cancelled);
            cmd.Run();
        }

        private void Op_Cancelled(object sender, Technology.ValueEventArgs<OperationCancelledReason> e) {
            Cancel(new OperationCancelledReason(e.Value));
        }

        private void Rd_Completed(object sender, EventArgs e) {
            mDirectories.Dequeue();
            DelFiles();
        }

        private void browser_Completed(object sender, EventArgs e) {
            ResetTimeout();
            RtuFolders.FolderBrowser browser = (RtuFolders.FolderBrowser)sender;
            List<String> directories = new List<string>();
            FillDirectoriesList(browser.RootDirectory, directories);

            // Trailing backslashes are trimmed from Path, then one is appended, e.g. "\\DATA" gives
            // "\\DATA\\"; a rooted Path keeps its root, as the root's own delete does.
            String rootPath = Path.TrimEnd(new char[] { '\\' }) + "\\";
            var paths = from str in directories
                        select rootPath + str;

            // A subdirectory path is its parent's path plus a separator and a name, so it is
            // always longer. Sorting by length and then reversing queues every child before its
            // parent, for example DATA\LOG\OLD before DATA\LOG, so each directory is emptied and
            // removed before its parent.
            var pathsSorted = from str in paths
                              orderby str.Length
                              select str;

            var pathsReversed = pathsSorted.Reverse();

            foreach (String path in pathsReversed) {
                mDirectories.Enqueue(path);
            }

            SetupOperation();
        }

        private void FillDirectoriesList(RtuFolders.RtuDirectory parent, List<String> directories) {

            foreach (RtuFolders.RtuDirectory dir in parent.Directories) {
                // Names are stored relative to the browsed root, with one backslash between
                // levels, and each parent is listed before its children.
                String dirPath = dir.Name.Trim(new char[] { '\\' });
                directories.Add(dirPath);
                List<String> sub = new List<string>();
                FillDirectoriesList(dir, sub);
                var subpaths = from str in sub
                               select dirPath + "\\" + str;
                directories.AddRange(subpaths);
            }
        }

        public override string ToString() {
            return "Clearing " + Path;
        }
    }
}
