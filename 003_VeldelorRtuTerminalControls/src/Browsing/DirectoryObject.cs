namespace Veldelor.RtuTerminal.Controls.Browsing
{
    using System;

    /// <summary>
    /// A directory entry; its contents are looked up in the <see cref="FileSystem"/> it was added
    /// to.
    /// </summary>
    public class DirectoryObject : PathObject
    {
        /// <summary>
        /// The full path of the directory.
        /// </summary>
        private string mFullName;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryObject"/> class.
        /// </summary>
        /// <param name="name">The directory name.</param>
        /// <param name="fullName">The full path.</param>
        /// <param name="modified">The time of the last change.</param>
        /// <param name="parent">The full path of the parent directory, null for a root.</param>
        public DirectoryObject(string name, string fullName, DateTime modified, string parent)
        {
            this.Name = name;
            this.mFullName = fullName;
            this.Modified = modified;
            this.Parent = parent;
        }

        /// <summary>
        /// Gets the full path of the directory.
        /// </summary>
        public override string FullName
        {
            get { return this.mFullName; }
        }

        /// <summary>
        /// Gets or sets the time of the last change.
        /// </summary>
        public DateTime Modified { get; set; }
    }
}
