namespace Veldelor.RtuTerminal.Controls.Browsing
{
    /// <summary>
    /// A file or directory entry shown by a <see cref="FileBrowser"/>.
    /// </summary>
    public abstract class PathObject
    {
        /// <summary>
        /// Gets or sets the name of the entry, without its directory.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets the full path of the entry.
        /// </summary>
        public abstract string FullName { get; }

        /// <summary>
        /// Gets or sets the full path of the directory holding the entry; null for a root.
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Gets or sets the file system the entry was added to.
        /// </summary>
        public FileSystem System { get; set; }
    }
}
