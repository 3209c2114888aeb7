/*
 * Copies a remote directory tree into a local folder. DoOperation runs a FolderBrowser on
 * SourcePath. When it completes, FillCopyLists walks the browsed tree, collecting local folders,
 * file and target-path pairs, and the summed size. All folders are created first. Files are then
 * fetched one at a time, each by a FileHandler given TftpHost and TftpPort. Each child operation
 * is placed as DownwardsFilter, chained above OriginalFilter, while it runs. Each finished file
 * starts the next, and progress is reported in bytes against TotalBytesToCopy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Veldelor.RtuTerminal.Comm.RtuFolders;
using Veldelor.Technology;

namespace Veldelor.RtuTerminal.Comm.Dos
{
	public class DosDirectoryReceive :OperationFilter
	{
		private FileHandler mCurrentFileHandler;
		
		private long mBytesCopied;
		private List<KeyValuePair<RtuFile, string>> mFilesToCopy;
		private string mTargetPath;
		
		public DosDirectoryReceive(string identifier, string sourcePath, string targetPath, string tftpHost, int tftpPort)
			:base(identifier)
		{
			SourcePath = sourcePath;
			TargetPath = targetPath;
			
			TftpHost = tftpHost;
			TftpPort = tftpPort;
		}
		
		private DosDirectoryReceive()
			: this(null, null, null, null, 69)
		{
			
		}

		public string TargetPath
		{
			get
			{
				return mTargetPath;
			}

			// Trailing separators are trimmed so that exactly one can be appended later;
			// "C:\out\\" becomes "C:\out".
			private set
			{
				mTargetPath = value;
				if (mTargetPath != null && mTargetPath != string.Empty)
					mTargetPath = mTargetPath.TrimEnd(Path.DirectorySeparatorChar);
			}
		}

		public string SourcePath { get; set; }
		
		public string TftpHost { get; private set; }
		public int TftpPort { get; private set; }

		public long TotalBytesToCopy { get; set; }

		protected override void DoOperation()
		{
			ResetTimeout();

			var browser = new FolderBrowser(Identifier, SourcePath);
			
			browser.Completed += Browser_Completed;
			browser.Cancelled += Op_Cancelled;
			
			browser.DownwardsFilter = OriginalFilter;
			// The browser is placed as this operation's DownwardsFilter while it runs.
			DownwardsFilter = browser;
			
			browser.Run();
		}

		public override void Cancel(OperationCancelledReason reason)
		{
			// Only a file transfer in progress is cancelled here, after the filter chain is put
			// back to OriginalFilter.
			if (mCurrentFileHandler != null)
			{
				DownwardsFilter = OriginalFilter;
				mCurrentFileHandler.Cancel(reason);
			}

			
			base.Cancel(reason);
		}

		private void Op_Cancelled(object sender, ValueEventArgs<OperationCancelledReason> e)
		{
			// A child's cancellation is wrapped in a new reason and cancels this whole operation.
			Cancel(new OperationCancelledReason(e.Value));
		}

		private void Browser_Completed(object sender, EventArgs e)
		{
			ResetTimeout();
			
			FolderBrowser browser = (FolderBrowser)sender;
			
			var directoriesToCreate = new List<string>();
			
			mFilesToCopy = new List<KeyValuePair<RtuFile, string>>();
			
			// The remote root becomes a subfolder of the target, so target C:\out with root "data"
			// gives C:\out\data.
			FillCopyLists(TargetPath + Path.DirectorySeparatorChar, browser.RootDirectory, directoriesToCreate, mFilesToCopy);
			
			CreateDirectories(TargetPath, directoriesToCreate);
			CopyFiles();
		}

		/// <summary>
		/// Works depth-first, so a parent folder is listed before its children. Any entry whose
		/// target path would fall outside its folder is skipped.
		/// </summary>
		private void FillCopyLists(string baseTargetPath, RtuDirectory directory, List<string> directories, List<KeyValuePair<RtuFile, string>> files)
		{
			// Target paths are built by plain concatenation, so baseTargetPath must already end
			// with a separator; Browser_Completed and the recursive call pass one that does.
			string targetPath = baseTargetPath + directory.Name;
			
			directories.Add(baseTargetPath + directory.Name);
			
			targetPath += Path.DirectorySeparatorChar;
			foreach (var file in directory.Files)
			{
				string fileTargetPath = targetPath + file.GetName();
				// With targetPath C:\out\data\, a file name "..\x" resolves to C:\out\x, which
				// lies outside, so that file is skipped.
				if (!IsInsideDirectory(targetPath, fileTargetPath))
					continue;
				
				TotalBytesToCopy += file.Size;
				files.Add(new KeyValuePair<RtuFile, string>(file, fileTargetPath));
			}

			foreach (var dir in directory.Directories)
			{
				if (!IsInsideDirectory(targetPath, targetPath + dir.Name))
					continue;
				
				FillCopyLists(targetPath, dir, directories, files);
			}
		}

		private static bool IsInsideDirectory(string directoryPath, string path)
		{
			string fullDirectory = Path.GetFullPath(directoryPath);
			// The appended separator stops C:\out\data from matching C:\out\database.
			if (!fullDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
				fullDirectory += Path.DirectorySeparatorChar;
			
			string fullPath = Path.GetFullPath(path);
			// The length test keeps the folder itself from counting as inside.
			return fullPath.Length > fullDirectory.Length
				&& fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
		}

		private void CreateDirectories(string basePath, IEnumerable<string> directoriesToCreate)
		{
			foreach (var dir in directoriesToCreate)
			{
				// Directory.CreateDirectory makes missing parents and accepts existing folders.
				Directory.CreateDirectory(dir);
			}
		}

		private void CopyFiles()
		{
			if (mFilesToCopy.Count > 0)
			{
				KeyValuePair<RtuFile, string> fileCopyDefinition = mFilesToCopy[0];
				// Removing the file before its transfer starts keeps each file to a single copy.
				mFilesToCopy.RemoveAt(0);
				
				mCurrentFileHandler = new FileHandler(fileCopyDefinition.Value, fileCopyDefinition.Key.Size, fileCopyDefinition.Key.GetFullPath(), false, TftpHost, TftpPort);
				mCurrentFileHandler.DownwardsFilter = OriginalFilter;
				DownwardsFilter = mCurrentFileHandler;
		
				mCurrentFileHandler.Completed += Receiver_Completed;
				mCurrentFileHandler.Cancelled += Op_Cancelled;
				mCurrentFileHandler.ProgressChanged += Receiver_ProgressChanged;
				
				mCurrentFileHandler.Run();
			}
			else
				ResetReceiveState(null);
		}

		private void Receiver_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ResetTimeout();
			// With 1000 bytes already done and a 400-byte file at 50%, this reports 1000 +
			// 400*50/100 = 1200.
			OnProgressChanged(TotalBytesToCopy, mBytesCopied + (((FileHandler)sender).SourceSize * e.ProgressPercentage / 100L));
		}

		private void Receiver_Completed(object sender, EventArgs e)
		{
			ResetTimeout();
			
			// A finished file adds its full size, replacing the partial share estimated during
			// progress.
			mBytesCopied += ((FileHandler)sender).SourceSize;
			
			OnProgressChanged(TotalBytesToCopy, mBytesCopied);
			
			CopyFiles();
		}
		
	}
}
