using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using Veldelor.RtuTerminal.Comm.RtuFolders;

namespace Veldelor.RtuTerminal.Comm.Dos
{
  /// <summary>
  /// Sends a complete directory to the DOS system.
  /// </summary>
  /// Sequence is as follows: <br />
  /// <ol>
  /// <li> Get the sizes of all files to copy</li>
  /// <li> Loop until all files are copied or cancelled 
  ///   <ol>
  ///   <li>Create directories </li>
  ///   <li>Loop through files
  ///     <ol>
  ///     <li>Fire xmodem command with filename </li>
  ///     <li>Copy data</li>
  ///     </ol>
  ///   </li>
  ///   </ol>
  /// </li>
  /// </ol>

  public class DosDirectorySender : OperationFilter
  {
    public const string IO_ERROR = "I/O error on the PC.";
    private List<KeyValuePair<string, string>> mDirectories;
    private List<string> mDirectoriesToCreate;
    private int mDirectoryToCreateIdx;
    private List<KeyValuePair<string, string>> mFiles;
    private int mFileIdx;
    private long mBytesCopiedFromFinishedFiles;
    private long mBytesCopiedFromCurrentFile;

    /// <summary>
    /// Creates a new Dos Directory Sender operation.
    /// </summary>
    /// <param name="identifier">The identifier of the operation.</param>
    /// <param name="sourcePath">The source path. This path will copied to the
    ///   target path.</param>
    /// <param name="targetPath">The target path. The source path will be written
    ///   to the target path. Note that the name of the source will remain.</param>
    public DosDirectorySender(
      string identifier, 
      string sourcePath, 
      string targetPath,
      string tftpHost,
      int tftpPort) : base(identifier)
    {
      mDirectories = new List<KeyValuePair<string, string>>();
      mDirectoriesToCreate = new List<string>();
      mFiles = new List<KeyValuePair<string, string>>();
      SourcePath = sourcePath;
      TargetPath = targetPath;
      TftpHost = tftpHost;
      TftpPort = tftpPort;
    }

    /// <summary>
    /// Gets or sets the source path.
    /// </summary>
    public string SourcePath { get; set; }
    
    /// <summary>
    /// Gets or sets the target path.
    /// </summary>
    public string TargetPath { get; set; }

    public string TftpHost { get; private set; }
    public int TftpPort { get; private set; }
    
    /// <summary>
    /// Gets the total bytes to copy.
    /// </summary>
    public long TotalBytesToCopy { get; private set; }

    /// <summary>
    /// Gets the bytes copied.
    /// </summary>
    /// <remarks>
    /// Child operations will notify the parent operation about bytes copied 
    /// from a file (the current file). When files are finished, the bytes copied 
    /// from the current file won't be useful anymore, because the file size will 
    /// be added to the <see cref="mBytesCopiedFromFinishedFiles"/>. Then the call 
    /// to the child operation will cause the <see cref="mBytesCopiedFromCurrentFile"/> 
    /// to be updated with the number or bytes copied from the current file.
    /// </remarks>
    public long BytesCopied
    {
      get
      {
        return mBytesCopiedFromCurrentFile + mBytesCopiedFromFinishedFiles;
      }
    }

    /// <summary>
    /// Does the actual operation.
    /// </summary>
    protected override void DoOperation()
    {
      mBytesCopiedFromFinishedFiles = 0;
      mBytesCopiedFromCurrentFile = 0;
      TotalBytesToCopy = 0;
      List<KeyValuePair<string, string>> directories = new List<KeyValuePair<string, string>>();
      List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();

      // Target names use DOS short names, and the source folder's own name is appended to the
      // target, for example "C:\\dst\\" plus source "Long Folder" gives "C:\\dst\\LONGFO~1".
      DirectoryInfo sourceDirectoryInfo =
        new DirectoryInfo(SourcePath);
      string dosShortPathName;
      if (sourceDirectoryInfo.Exists)
      {
        dosShortPathName = PathConversion.GetPathShortName(sourceDirectoryInfo.FullName);
        FillDirectoryLists(
          sourceDirectoryInfo,
          TargetPath.TrimEnd(new char[] { '\\' }) + @"\" + Path.GetFileName(dosShortPathName),
          directories,
          files
        );
      }
      else
      {
        // The operation is cancelled here, but the code below still runs with empty lists.
        Cancel(new OperationCancelledReason(CancelReason.InvalidPrerequisites, IO_ERROR));
      }

      // Pick all "leaf" directories, i.e. the directories that are not
      // the parent of any other directory in the list.
      var leafDirectories = from name in directories
                            where (from otherName in directories
                                   where otherName.Value.Contains(name.Value + @"\")
                                   && !otherName.Equals(name.Value)
                                   select otherName).Count() == 0
                            select name.Value;
      foreach (var directory in leafDirectories)
      {
        mDirectoriesToCreate.Add(directory);
      }

      mDirectories.AddRange(directories);

      foreach (var file in files)
      {
        mFiles.Add(file);
      }

      mDirectoryToCreateIdx = 0;
      mFileIdx = 0;
      
      // Directories are created before any file is copied, so each file's target directory already
      // exists.
      CreateDirectories();
    }

    private void CreateDirectories()
    {
      ResetTimeout();
      if (mDirectoryToCreateIdx < mDirectoriesToCreate.Count)
      {
        DosDirectoryCreateStructure mdFilter =
            new DosDirectoryCreateStructure(this.Identifier,
                                            mDirectoriesToCreate[mDirectoryToCreateIdx++]);
        mdFilter.DownwardsFilter = OriginalFilter;
        DownwardsFilter = mdFilter;
        mdFilter.Completed += new EventHandler(md_Completed);
        mdFilter.Cancelled += new EventHandler<Veldelor.Technology.ValueEventArgs<OperationCancelledReason>>(op_Cancelled);

        mdFilter.Run();
      }
      else
      {
        CopyFiles();
      }
    }

    private void CopyFiles()
    {
      ResetTimeout();
      if (mFileIdx < mFiles.Count)
      {
        KeyValuePair<string, string> pair = mFiles[mFileIdx++];
        // A file that no longer exists is skipped without starting a transfer; the next file
        // follows at once.
        if (File.Exists(pair.Key))
        {
            long fileSize = (new FileInfo(pair.Key)).Length;
            FileHandler fileHandler =
              new FileHandler(pair.Key, fileSize, pair.Value, true, TftpHost, TftpPort);
            fileHandler.DownwardsFilter = OriginalFilter;
            fileHandler.Completed += new EventHandler(cp_Completed);
            fileHandler.ProgressChanged += new ProgressChangedEventHandler(cp_Progress);
            fileHandler.Cancelled += new EventHandler<Veldelor.Technology.ValueEventArgs<OperationCancelledReason>>(op_Cancelled);
            fileHandler.Run();
        }
        else
        {
            CopyFiles();
        }
      }
      else
      {
        // Clearing the receive state after the last file ends this operation.
        ResetReceiveState(null);
      }
    }

    private void cp_Progress(object sender, ProgressChangedEventArgs e)
    {
      FileHandler copyFilter = (FileHandler)sender;
      // The estimate comes from the percentage, so a 1000-byte file at 37% counts as 370 bytes.
      mBytesCopiedFromCurrentFile = copyFilter.SourceSize * (e.ProgressPercentage) / 100;
      OnProgressChanged(TotalBytesToCopy, this.BytesCopied);
      ResetTimeout();
    }

    private void cp_Completed(object sender, EventArgs e)
    {
      FileHandler copyFilter = (FileHandler)sender;
      DownwardsFilter = OriginalFilter;
      // The current-file count goes back to zero when the file's full size moves into the finished
      // total, so no byte is counted twice.
      mBytesCopiedFromCurrentFile = 0;
      mBytesCopiedFromFinishedFiles += copyFilter.SourceSize;
      OnProgressChanged(TotalBytesToCopy, this.BytesCopied);
      CopyFiles();
    }

    private void op_Cancelled(
      object sender, Veldelor.Technology.ValueEventArgs<OperationCancelledReason> e)
    {
      Cancel(new OperationCancelledReason(e.Value));
    }


    private void md_Completed(object sender, EventArgs e)
    {
      CreateDirectories();
    }

    private void FillDirectoryLists(
      DirectoryInfo parentDir, 
      string parentName, 
      List<KeyValuePair<string, string>> directories, 
      List<KeyValuePair<string, string>> files)
    {
      directories.Add(new KeyValuePair<string,string>(parentDir.FullName, parentName));
      // A trailing backslash is added for the children's paths; a bare "\\" means the root and
      // becomes empty so names don't start with a separator.
      parentName += @"\";

      if ((parentName.Length == 1) && (parentName[0] == '\\'))
      {
        parentName = "";
      }
      
      foreach (FileInfo fileInFolder in parentDir.GetFiles())
      {
        // Totals come from the PC-side file lengths gathered during the walk and serve as the
        // progress denominator.
        TotalBytesToCopy += fileInFolder.Length;
        string fileName = PathConversion.GetPathShortName(fileInFolder.FullName);
        files.Add(
          new KeyValuePair<string, string>(
            fileInFolder.FullName, parentName + Path.GetFileName(fileName)));
      }

      foreach (DirectoryInfo subdirInFolder in parentDir.GetDirectories())
      {
        string subDirName = PathConversion.GetPathShortName(subdirInFolder.FullName);
        string nextName = parentName + Path.GetFileName(subDirName);

        FillDirectoryLists(subdirInFolder, nextName, directories, files);
      }
    }

    /// <summary>
    /// Gets the directories to copy.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> DirectoriesToCopy
    {
      get
      {
        return mDirectories.AsEnumerable();
      }
    }
     
    /// <summary>
    /// Gets the files to copy.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> FilesToCopy
    {
      get
      {
        return mFiles.AsEnumerable();
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return "Copying directory " + SourcePath + " to " + TargetPath;
    }
  }
}
