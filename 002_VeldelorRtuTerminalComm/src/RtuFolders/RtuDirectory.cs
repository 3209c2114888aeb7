using System;
using System.Collections.Generic;

namespace Veldelor.RtuTerminal.Comm.RtuFolders
{
  /// <summary>
  /// A directory on the RTU with its subdirectories and files.
  /// </summary>
  public class RtuDirectory
  {
    /// <summary>
    /// Both lists are created in the constructor and only replaced through private setters, so
    /// callers can rely on them never being null.
    /// </summary>
    private List<RtuDirectory> mDirectories;
    private List<RtuFile> mFiles;

    /// <summary>
    /// Creates a new RTU directory.
    /// </summary>
    /// <param name="name">The name of the directory.</param>
    /// <param name="fullPath">The full path of the directory.</param>
    /// <param name="date">The date of the directory.</param>
    public RtuDirectory(string name, string fullPath, DateTime date)
    {
      Name = name;
      FullPath = fullPath;
      Date = date;
      // Start empty so a directory with no children still has usable lists; callers fill them by
      // adding to the returned lists.
      Directories = new List<RtuDirectory>();
      Files = new List<RtuFile>();
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the full path.
    /// </summary>
    public string FullPath { get; set; }

    /// <summary>
    /// Gets or sets the date.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Gets the subdirectories.
    /// </summary>
    public List<RtuDirectory> Directories
    {
      get
      {
        return mDirectories;
      }
      private set
      {
        mDirectories = value;
      }
    }

    /// <summary>
    /// Gets the files.
    /// </summary>
    public List<RtuFile> Files
    {
      get
      {
        return mFiles;
      }
      private set
      {
        mFiles = value;
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    public override string ToString()
    {
      // Only the full path is shown, in parentheses, so two directories with the same name in
      // different places stay distinguishable.
      return "(" + FullPath + ")";
    }
  }
}
