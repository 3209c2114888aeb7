/*
 * Holds one file entry from a unit directory listing (parent path, name, extension, size and date)
 * with helpers that join these parts.
 */
namespace Veldelor.RtuTerminal.Comm.RtuFolders {
    using System;
    public class RtuFile {
        public RtuFile(string name, string path, string extension, int size, DateTime date) {
            this.Name = name;
            this.Extension = extension;
            this.Size = size;
            this.Date = date;
            this.ParentPath = path;
        }

        public string ParentPath { get; set; }

        public string Name { get; set; }

        public string Extension { get; set; }

        public long Size { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// Adds the dot only for a non-blank extension, so "LOG" with "TXT" gives "LOG.TXT" and
        /// with "" gives "LOG"; a null name gives "".
        /// </summary>
        public string GetName() {
            if (this.Name != null) {
                string val = this.Name;
                if (this.Extension != null && this.Extension.Trim().Length != 0) {
                    val += "." + this.Extension;
                }
                return val;
            }
            return "";
        }

        public string GetFullPath() {
            // A ParentPath taken from a listing already ends in a backslash, so "C:\DATA\", "LOG"
            // and "TXT" join to "C:\DATA\LOG.TXT".
            return ParentPath + Name + "." + Extension;
        }

        public override string ToString() {
            return GetFullPath();
        }
    }
}
