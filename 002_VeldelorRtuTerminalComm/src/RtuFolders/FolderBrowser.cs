/*
 * Builds a tree of the unit's directories and files by running "dir" on one directory at a time
 * and parsing each listing. The first listing gives the root. Each subdirectory a listing reveals
 * is recorded by its full path and queued, and when a listing completes, the next queued path
 * becomes the parent that the following listing fills. The queue is first-in first-out, so the
 * walk is breadth-first, and it ends when the queue is empty.
 */
namespace Veldelor.RtuTerminal.Comm.RtuFolders {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.StateMachine;

    public class FolderBrowser : OperationFilter {
        public FolderBrowser(string identifier)
                : this(identifier, @"\") {

        }

        public FolderBrowser(string identifier, string initialPath) :base(identifier) {
            mBrowsed = new Dictionary<string, RtuDirectory>();
            this.SearchDirectories = new Queue<string>();
            this.InitialPath = initialPath;
        }

        public const string DIR_COMMAND = "dir {0}";
        /// <summary>
        /// One file line: a name, an extension that may be empty, and a size that may contain
        /// thousands commas, followed by the date and time pattern.
        /// </summary>
        public const string FILE_ITEM_STR = @"^\s*(?<Name>([\w\-_~]+))\s+(?<Ext>([\w\-_]*))\s+(?<Size>((\d*)((\,\d{3})*)?))\s+";
        /// <summary>
        /// The name class has no dot, so the "." and ".." entries never match and are not walked.
        /// </summary>
        public const string DIR_ITEM_STR = @"^\s*(?<Name>([\w+\-_~]+))\s+(<DIR>)\s+";
        public const string DATE_TIME_ITEM_STR = @"(?<Date>((?<MM>\d{2})\-(?<DD>\d{2})\-(?<YY>\d{1,4})))\s+(?<Time>((?<HH>\d{1,2}):(?<mm>\d{2})(?<AP>[ap])))\s*$";
        /// <summary>
        /// The drive and path of a listing, such as "C:\DATA". The atomic group cannot give back
        /// characters, so the lookahead rejects a prompt like "C:\DATA&gt;".
        /// </summary>
        public const string DRIVE_SPEC_STR = @"(?<Spec>(?>(\w:((\\[\w\-_~]+)+|(\\)))))(?!>)";
        
        private Dictionary<string, RtuDirectory> mBrowsed;
        private RtuDirectory mCurrentParent;
        private static Regex mFileItemMatcher = new Regex(FILE_ITEM_STR + DATE_TIME_ITEM_STR,
            RegexOptions.Compiled | RegexOptions.Multiline);
        private static Regex mDirItemMatcher = new Regex(DIR_ITEM_STR + DATE_TIME_ITEM_STR,
            RegexOptions.Compiled | RegexOptions.Multiline);
        private static Regex mPathSpecMatcher = new Regex(DRIVE_SPEC_STR,
            RegexOptions.Compiled | RegexOptions.Multiline);
        public string InitialPath { get; set; }
        public Queue<string> SearchDirectories { get; set; }
        public RtuDirectory RootDirectory { get; set; }

        
        protected override void DoOperation() {
            this.ResetReceiveState(this.GNDN);
            // The browsed map, the queue and RootDirectory are cleared, so a rerun builds a new
            // tree.
            mBrowsed.Clear();
            this.SearchDirectories.Clear();
            this.RootDirectory = null;

            if (this.InitialPath == null || this.InitialPath.Length == 0) {
                SendDir(@"\");
            } else {
                SendDir(this.InitialPath);
            }
            ResetTimeout();
        }

        private void SendDir(string path) {
            // The template is the command's identifier; the formatted text, e.g. "dir \DATA", is
            // the command itself. The command is spliced between this operation and the original
            // lower filter for one listing.
            PromptArgumentCommand dirCommand = new PromptArgumentCommand(DIR_COMMAND, true, string.Format(DIR_COMMAND, path));
            this.DownwardsFilter = dirCommand;
            dirCommand.DownwardsFilter = this.OriginalFilter;
            dirCommand.Completed += new EventHandler(dirCommand_Completed);
            dirCommand.Run();
        }

        private void dirCommand_Completed(object sender, EventArgs e) {
            PromptArgumentCommand dirCommand = (PromptArgumentCommand)sender;
            this.ReadDirectoryStructure(dirCommand.ResponseBytes);
            this.GetNextDirectory();
        }

        private void ReadDirectoryStructure(IEnumerable<byte> data) {
            string info = BufferEncoding.GetString(data.ToArray());
            List<RtuFile> files = new List<RtuFile>();
            List<RtuDirectory> directories = new List<RtuDirectory>();

            // A null path means no drive spec was found in the response; nothing is added then,
            // but GetNextDirectory still moves on.
            string path = ListChildren(info, files, directories);
            if (path != null) {
                if (RootDirectory == null) {
                    // The first listing fixes the root; later listings add to mCurrentParent set
                    // by GetNextDirectory. Its name follows the last DOS backslash, whatever the PC's
                    // separator.
                    this.RootDirectory = new RtuDirectory(PathConversion.GetDosFileName(path.TrimEnd('\\')), path, DateTime.UtcNow);
                    mCurrentParent = this.RootDirectory;
                }
                foreach (RtuFile f in files) {
                    mCurrentParent.Files.Add(f);
                }
                foreach (RtuDirectory d in directories) {
                    mCurrentParent.Directories.Add(d);
                    // A path seen twice is queued twice but maps to the first directory object, so
                    // later listings of it add to that object.
                    if (!mBrowsed.ContainsKey(d.FullPath)) {
                        this.mBrowsed.Add(d.FullPath, d);
                    }

                    this.SearchDirectories.Enqueue(d.FullPath);
                }
            }
        }

        public static string ListChildren(string info, List<RtuFile> files, List<RtuDirectory> directories) {
            string path = "";
            Match matchPath = mPathSpecMatcher.Match(info);
            if (matchPath.Success) {
                path = matchPath.Groups["Spec"].Value;
                // Ensures exactly one trailing backslash: "C:\DATA" becomes "C:\DATA\", and "C:\"
                // stays "C:\".
                path = path.TrimEnd('\\') + '\\';
                var fileMatches = mFileItemMatcher.Matches(info);
                foreach (Match m in fileMatches) {
                    int size;
                    // Commas are stripped before parsing, so "1,234,567" gives 1234567; a size
                    // that fails to parse, such as one beyond int range, leaves 0.
                    int.TryParse(new string((from ch in m.Groups["Size"].Value where (ch != ',') select ch).ToArray()), out size);
                    var date = GetDateTime(m);
                    RtuFile file = new RtuFile(m.Groups["Name"].Value, path, m.Groups["Ext"].Value, size, date);
                    files.Add(file);
                }
                var dirMatches = mDirItemMatcher.Matches(info);
                foreach (Match m in dirMatches) {
                    var name = m.Groups["Name"].Value;
                    // A subdirectory's full path has no trailing backslash, e.g. "C:\DATA\LOGS";
                    // its own listing supplies one.
                    var fullPath = path + name;
                    var date = GetDateTime(m);
                    RtuDirectory directory = new RtuDirectory(name, fullPath, date);
                    directories.Add(directory);
                }
                return path;
            }
            return null;
        }

        private static DateTime GetDateTime(Match match) {
            var ap = GetPart(match, "AP");
            ap = (ap.Length > 0 ? ap + "M" : "").ToUpper();
            // The listing's MM-DD-YY date and a/p suffix become "YY-MM-DD H:mm AM" or "PM". For
            // example, 03-07-15 4:05p gives "15-03-07 4:05 PM", which is parsed with the current
            // culture; if parsing fails, TryParse leaves DateTime.MinValue.
            string fullDateTime = string.Format("{0}-{1}-{2} {3}:{4} {5}", GetPart(match, "YY"), GetPart(match, "MM"), GetPart(match, "DD"), GetPart(match, "HH"), GetPart(match, "mm"), ap);
            DateTime returnDateTime;
            DateTime.TryParse(fullDateTime, out returnDateTime);
            return returnDateTime;
        }

        private static string GetPart(Match match, string group) {
            return match.Groups[group].Value;
        }

        private void GetNextDirectory() {
            this.ClearReceiveBuffer();
            this.ResetTimeout();
            if (this.SearchDirectories.Count > 0) {
                string path = SearchDirectories.Dequeue();
                // Every queued path was added to mBrowsed when it was queued, so this lookup finds
                // the directory whose children the next listing fills.
                mCurrentParent = mBrowsed[path];
                SendDir(path);
            } else {
                // An empty queue means every directory found has been listed; clearing the receive
                // state ends the walk.
                this.ResetReceiveState(null);
            }
        }

        public override string ToString() {
            return string.Format("Browsing folders and files in {0}", this.InitialPath);
        }


    }
}
