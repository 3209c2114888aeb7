/*
 * Describes one file entry by its name, size, modification time and parent directory, and builds
 * the entry's full path. The name is kept split into a partial name and an extension: the Name
 * setter splits a whole name and the getter joins the parts again. FullName joins Parent and Name.
 */
using System;
using System.IO;

namespace Veldelor.RtuTerminal.Controls.Browsing
{
    public class FileObject : PathObject
    {

        public FileObject(string partialName, string extension, long size, DateTime modified, string directory)
        {
            PartialName = partialName;
            Extension = extension;
            Size = size;
            Modified = modified;
            Parent = directory;
        }

        /// <summary>
        /// Starts with empty name parts and then assigns Name, so the Name setter does the split.
        /// </summary>
        public FileObject(string name, long size, DateTime modified, string directory)
            : this("", "", size, modified, directory)
        {
            Name = name;
        }

        public string PartialName { get; set; }
        public string Extension{get;set;}
        public long Size {get;set; }
        public DateTime Modified { get; set; }

        public override string Name
        {
            get
            {
                // The dot is added back only for a non-empty extension, so setting "x." and
                // reading it back gives "x".
                if (Extension.Length > 0)
                    return PartialName + "." + Extension;
                else
                    return PartialName;
            }
            set
            {
                // Splits at the last dot. "a.b.txt" gives PartialName "a.b" and Extension "txt",
                // ".cfg" gives an empty PartialName and Extension "cfg", and "README" gives an
                // empty Extension.
                int pos = value.LastIndexOf('.');
                if (pos != -1)
                {
                    PartialName = value.Substring(0, pos);
                    Extension = value.Substring(pos + 1);
                }
                else
                {
                    PartialName = value;
                    Extension = "";
                }
            }
        }

        public override string FullName
        {
            get 
            {
                string fullName = "";
                // Adds a backslash only when Parent ends in no separator, so "C:\" plus "x.log"
                // gives "C:\x.log" and not "C:\\x.log", and a PC folder's own separator (under
                // Mono "/tmp/") is kept; a null Parent yields just Name.
                if (Parent != null)
                {
                    fullName = Parent;
                    if (!fullName.EndsWith(@"\") && !fullName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        fullName += @"\";
                }
                fullName += Name;
                return fullName;
            }
        }
    }
}
