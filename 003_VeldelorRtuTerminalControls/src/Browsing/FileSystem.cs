namespace Veldelor.RtuTerminal.Controls.Browsing
{
    using System.Collections.Generic;
    using System.Linq;

    using Veldelor.Technology;

    /// <summary>
    /// The file system.
    /// </summary>
    public class FileSystem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystem"/> class. 
        /// </summary>
        public FileSystem()
        {
            // One comparer is shared by all four maps so that a path matches the same way whether
            // it is used as a file key, a directory key or a parent key.
            var comparer = new PathComparer();
            this.Directories = new Dictionary<string, DirectoryObject>(comparer);
            this.Files = new Dictionary<string, FileObject>(comparer);
            this.DirectoryFiles = new CollectionDictionary<string, List<FileObject>, FileObject>(comparer);
            this.DirectoryDirectories = new CollectionDictionary<string, List<DirectoryObject>, DirectoryObject>(comparer);
        }

        /// <summary>
        /// Gets or sets the directories. 
        /// </summary>
        public Dictionary<string, DirectoryObject> Directories { get; set; }

        /// <summary>
        /// Gets or sets the files. 
        /// </summary>
        public Dictionary<string, FileObject> Files { get; set; }

        /// <summary>
        /// Gets or sets the directory files. 
        /// </summary>
        private CollectionDictionary<string, List<FileObject>, FileObject> DirectoryFiles { get; set; }

        /// <summary>
        /// Gets or sets the directory directories. 
        /// </summary>
        private CollectionDictionary<string, List<DirectoryObject>, DirectoryObject> DirectoryDirectories { get; set; }

        /// <summary>
        /// The add directory.
        /// </summary>
        /// <param name="dir">
        /// The dir 
        /// </param>
        public void AddDirectory(DirectoryObject dir)
        {
            // A second directory with a path the comparer treats as equal makes Add throw, and the
            // directory is then not linked as a child.
            string path = dir.FullName;
            this.Directories.Add(path, dir);

            // A directory with no parent is stored but listed under no other directory, so it is
            // reached only through Directories.
            if (dir.Parent != null)
            {
                this.DirectoryDirectories.Add(dir.Parent, dir);
            }

            dir.System = this;
        }

        /// <summary>
        /// The get child directories.
        /// </summary>
        /// <param name="path">
        /// The path. 
        /// </param>
        /// <returns>
        /// The get child directories. 
        /// </returns>
        public IEnumerable<DirectoryObject> GetChildDirectories(string path)
        {
            // This returns the stored list itself, not a copy, so later adds under the same parent
            // show up in it. A path with no children gives an empty sequence rather than null.
            List<DirectoryObject> directories;
            if (this.DirectoryDirectories.TryGetValue(path, out directories))
            {
                return directories.AsEnumerable();
            }

            return Enumerable.Empty<DirectoryObject>();
        }

        /// <summary>
        /// The get child files.
        /// </summary>
        /// <param name="path">
        /// The path. 
        /// </param>
        /// <returns>
        /// The get child files. 
        /// </returns>
        public IEnumerable<FileObject> GetChildFiles(string path)
        {
            List<FileObject> files;
            if (this.DirectoryFiles.TryGetValue(path, out files))
            {
                return files.AsEnumerable();
            }

            return Enumerable.Empty<FileObject>();
        }

        /// <summary>
        /// The add file.
        /// </summary>
        /// <param name="file">
        /// The file. 
        /// </param>
        public void AddFile(FileObject file)
        {
            // Any child-file list stored under this file's own path is dropped before the file is
            // indexed. A duplicate path makes Files.Add throw after that removal.
            string path = file.FullName;
            this.DirectoryFiles.Remove(path);
            this.Files.Add(path, file);
            // The file is listed under its parent path even when that directory has not been
            // added.
            this.DirectoryFiles.Add(file.Parent, file);

            file.System = this;
        }
    }
}
