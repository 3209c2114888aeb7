/*
 * Creates every level of a rooted DOS directory path on the RTU, one md command per level, and
 * then changes into the full path. DoOperation builds the cumulative prefixes of DirectoryPath,
 * queues them shortest first and starts CreateDirectories. Each md completion re-enters
 * CreateDirectories to dequeue the next level, and once the queue is empty a DosDirectoryChange
 * runs instead. While it runs, each child command sits as DownwardsFilter above OriginalFilter,
 * and a cancel from it cancels this operation with the child's reason.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Veldelor.StateMachine;
using Veldelor.Technology;

namespace Veldelor.RtuTerminal.Comm.Dos
{    
    public class DosDirectoryCreateStructure : OperationFilter
    {
        /// <summary>
        /// Prefixes still to create, filled by DoOperation and drained one per md command by
        /// CreateDirectories.
        /// </summary>
        private Queue<string> mPaths;
        private string mDirectoryPath;

        public DosDirectoryCreateStructure(string identifier, string directoryPath) : base(identifier)
        {
            mPaths = new Queue<string>();
            DirectoryPath = directoryPath;
        }

        public string DirectoryPath
        {
            get
            {
                return mDirectoryPath;
            }
            private set
            {
                // The message names "directoryName" as the parameter, although the argument
                // checked is the value set on DirectoryPath, a DOS path whatever the PC's are.
                if (!PathConversion.IsDosPathRooted(value))
                {
                    throw new ArgumentException("The directory name must be rooted", "directoryName");
                }

                mDirectoryPath = value;
            }
        }

        protected override void DoOperation()
        {
            string path = "";
            string[] items = DirectoryPath.Split('\\');
            List<string> paths = new List<string>();

            // Each piece is appended and the result is trimmed of backslashes at both ends, so the
            // prefixes grow one level at a time; for C:\A\B the pieces C:, A and B give C:, C:\A
            // and C:\A\B.
            foreach (string item in items)
            {
                path += "\\" + item;
                path = path.Trim('\\');
                paths.Add(path);
            }
            
            // Ordering by length puts parent paths before their children, so each md runs after
            // the md for its parent.
            foreach (string item in paths.OrderBy(str => str.Length))
            {                
                mPaths.Enqueue(item);
            }
            
            CreateDirectories();
        }

        private void CreateDirectories()
        {
            ResetTimeout();

            // An empty queue means every level has had its md, so the last step is a cd into the
            // full path, and its completion ends the receive state.
            if (mPaths.Count > 0)
            {
                PromptArgumentCommand cmd = new PromptArgumentCommand(Identifier, true, "md", mPaths.Dequeue());
                cmd.DownwardsFilter = OriginalFilter;
                DownwardsFilter = cmd;
                cmd.Completed += new EventHandler(Md_Completed);
                cmd.Cancelled += new EventHandler<ValueEventArgs<OperationCancelledReason>>(Op_Cancelled);
                cmd.Run();
            }
            else
            {                
                DosDirectoryChange cmd = new DosDirectoryChange(Identifier, DirectoryPath);
                cmd.DownwardsFilter = OriginalFilter;
                DownwardsFilter = cmd;
                cmd.Completed += new EventHandler(Cd_Completed);
                cmd.Cancelled += new EventHandler<ValueEventArgs<OperationCancelledReason>>(Op_Cancelled);
                cmd.Run();
            }
        }

        void Cd_Completed(object sender, EventArgs e)
        {
            DownwardsFilter = OriginalFilter;
            ResetReceiveState(null);     
        }

        void Op_Cancelled(object sender, ValueEventArgs<OperationCancelledReason> e)
        {
            Cancel(new OperationCancelledReason(e.Value));
        }

        void Md_Completed(object sender, EventArgs e)
        {
            CreateDirectories();
        }

        public override string ToString()
        {
            return "Creating directory " + DirectoryPath;
        }
    }
}
