// Stand-in for the RTU device, for running and testing the terminal here; not the project's own
// code. The DOS commands of the RTU's C:\> prompt, run on the served folder as drive C:. Names
// are the plain names on disk, matched without regard to case.
namespace RtuStub
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    internal sealed partial class Session
    {
        private readonly string mRoot;
        /// <summary>The current directory: its names below the root, as on disk.</summary>
        private List<string> mCwd = new List<string>();

        /// <summary>Runs a DOS command line; false when no prompt is to follow.</summary>
        private bool Dos(string line)
        {
            if (line.Length == 0)
                return true;
            if (Regex.IsMatch(line, "^[A-Za-z]:$"))
            {
                if (char.ToUpperInvariant(line[0]) != 'C')
                    Print("Invalid drive specification");
                return true;
            }
            Match m = Regex.Match(line, @"^(\w+)(.*)$");
            string args = m.Groups[2].Value.Trim();
            switch (m.Success ? m.Groups[1].Value.ToUpperInvariant() : "")
            {
                case "CD":
                case "CHDIR":
                    Cd(args);
                    break;
                case "DIR":
                    Dir(args);
                    break;
                case "MD":
                case "MKDIR":
                    Md(args);
                    break;
                case "RD":
                case "RMDIR":
                    Rd(args);
                    break;
                case "DEL":
                case "ERASE":
                    Del(args);
                    break;
                case "REN":
                case "RENAME":
                    Ren(args);
                    break;
                case "CLRWD":
                    break;
                case "TRANSFER":
                    return Transfer(args);
                default:
                    Print("Bad command or file name");
                    break;
            }
            return true;
        }

        private static string DosPath(IEnumerable<string> names)
        {
            return @"C:\" + string.Join(@"\", names);
        }

        private string HostPath(IEnumerable<string> names)
        {
            return names.Aggregate(mRoot, Path.Combine);
        }

        /// <summary>
        /// The names below the root of a DOS path (C:\A\B, \A, or relative to the current
        /// directory), each matched to the name on disk; null for a drive other than C:.
        /// </summary>
        private List<string> Resolve(string path)
        {
            List<string> names = new List<string>();
            path = path.Trim();
            if (path.Length >= 2 && path[1] == ':')
            {
                if (char.ToUpperInvariant(path[0]) != 'C')
                {
                    Print("Invalid drive specification");
                    return null;
                }
                path = path.Substring(2);
            }
            if (!path.StartsWith(@"\") && !path.StartsWith("/"))
                names.AddRange(mCwd);
            foreach (string part in path.Split('\\', '/'))
            {
                // "README." names README: a trailing dot only says there is no extension.
                string name = part == ".." ? part : part.Trim().TrimEnd('.');
                if (name == "..")
                {
                    if (names.Count > 0)
                        names.RemoveAt(names.Count - 1);
                }
                else if (name.Length > 0)
                {
                    string folder = HostPath(names);
                    string onDisk = Directory.Exists(folder) && name.IndexOfAny(new[] { '*', '?' }) < 0
                        ? Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName)
                            .FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))
                        : null;
                    names.Add(onDisk ?? name);
                }
            }
            return names;
        }

        private void Cd(string args)
        {
            if (args.Length == 0)
            {
                Print(DosPath(mCwd));
                return;
            }
            List<string> names = Resolve(args);
            if (names == null)
                return;
            if (Directory.Exists(HostPath(names)))
                mCwd = names;
            else
                Print("Invalid directory");
        }

        private void Md(string args)
        {
            List<string> names = args.Length == 0 ? null : Resolve(args);
            if (args.Length == 0)
                Print("Required parameter missing");
            else if (names == null)
                return;
            else if (names.Count == 0 || Exists(HostPath(names)) || !Directory.Exists(HostPath(names.Take(names.Count - 1))))
                Print("Unable to create directory");
            else
                Directory.CreateDirectory(HostPath(names));
        }

        private void Rd(string args)
        {
            List<string> names = args.Length == 0 ? null : Resolve(args);
            if (args.Length == 0)
            {
                Print("Required parameter missing");
            }
            else if (names == null)
            {
            }
            else if (names.Count > 0 && mCwd.Count >= names.Count
                     && names.Select((n, i) => n.Equals(mCwd[i], StringComparison.OrdinalIgnoreCase)).All(b => b))
            {
                Print("Attempt to remove current directory");
            }
            else if (names.Count == 0 || !Directory.Exists(HostPath(names))
                     || Directory.EnumerateFileSystemEntries(HostPath(names)).Any())
            {
                Print("Invalid path, not directory,");
                Print("or directory not empty");
            }
            else
            {
                Directory.Delete(HostPath(names));
            }
        }

        private void Del(string args)
        {
            args = WithoutSwitches(args);
            List<string> names = args.Length == 0 ? null : Resolve(args);
            if (args.Length == 0)
            {
                Print("Required parameter missing");
                return;
            }
            if (names == null)
                return;
            // A directory stands for all its files, as DOS's "del DIR" is "del DIR\*.*" (without
            // asking "Are you sure (Y/N)?").
            string pattern = "*";
            if (names.Count > 0 && !Directory.Exists(HostPath(names)))
            {
                pattern = names[names.Count - 1];
                names.RemoveAt(names.Count - 1);
            }
            string[] files = Matching(names, pattern).Where(File.Exists).ToArray();
            if (files.Length == 0)
                Print("File not found");
            foreach (string file in files)
                File.Delete(file);
        }

        /// <summary>
        /// The old name is taken literally, with no wildcard expansion, unlike MS-DOS, where REN
        /// *.TXT *.BAK renames every match.
        /// </summary>
        private void Ren(string args)
        {
            string[] parts = args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                Print(parts.Length < 2 ? "Required parameter missing" : "Too many parameters");
                return;
            }
            List<string> names = Resolve(parts[0]);
            if (names == null)
                return;
            string oldPath = HostPath(names);
            string newName = parts[1].Split('\\', '/').Last().TrimEnd('.');
            string newPath = Path.Combine(Path.GetDirectoryName(oldPath), newName);
            if (names.Count == 0 || newName.Length == 0 || !Exists(oldPath)
                || Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(oldPath)).Select(Path.GetFileName)
                    .Any(n => n.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                Print("Duplicate file name or file not found");
            else if (Directory.Exists(oldPath))
                Directory.Move(oldPath, newPath);
            else
                File.Move(oldPath, newPath);
        }

        /// <summary>
        /// The listing FolderBrowser parses: "Directory of" line, entries with a MM-DD-YYYY date
        /// and an h:mma/p time at the end, &lt;DIR&gt; rows, sizes with thousands commas, totals.
        /// </summary>
        private void Dir(string args)
        {
            args = WithoutSwitches(args);
            List<string> names = args.Length == 0 ? mCwd : Resolve(args);
            if (names == null)
                return;
            string pattern = "*";
            if (!Directory.Exists(HostPath(names)))
            {
                pattern = names[names.Count - 1];
                names = names.Take(names.Count - 1).ToList();
                if (!Directory.Exists(HostPath(names)))
                {
                    Print("Path not found");
                    return;
                }
            }
            string folder = HostPath(names);
            List<string> entries = Matching(names, pattern).ToList();
            Print("");
            Print(" Volume in drive C is RTU");
            Print(" Directory of " + DosPath(names));
            Print("");
            bool dots = names.Count > 0 && pattern == "*";
            if (entries.Count == 0 && !dots)
            {
                Print("File not found");
                return;
            }
            int dirs = 0, files = 0;
            long bytes = 0;
            if (dots)
            {
                Print(Entry(".", "", null, Directory.GetLastWriteTime(folder)));
                Print(Entry("..", "", null, Directory.GetLastWriteTime(Path.GetDirectoryName(folder))));
                dirs += 2;
            }
            foreach (string path in entries.OrderBy(p => File.Exists(p)).ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(path);
                int dot = name.LastIndexOf('.');
                string baseName = dot > 0 ? name.Substring(0, dot) : name;
                string ext = dot > 0 ? name.Substring(dot + 1) : "";
                long? size = null;
                if (File.Exists(path))
                {
                    size = new FileInfo(path).Length;
                    bytes += size.Value;
                    files++;
                }
                else
                {
                    dirs++;
                }
                Print(Entry(baseName, ext, size, File.GetLastWriteTime(path)));
            }
            Print(string.Format(CultureInfo.InvariantCulture, "{0,9} file(s) {1,14:N0} bytes", files, bytes));
            Print(string.Format(CultureInfo.InvariantCulture, "{0,9} dir(s)  {1,14:N0} bytes free", dirs, FreeSpace()));
            Print("");
        }

        private static string Entry(string name, string ext, long? size, DateTime time)
        {
            int hour = time.Hour % 12 == 0 ? 12 : time.Hour % 12;
            string clock = string.Format("{0}:{1:00}{2}", hour, time.Minute, time.Hour < 12 ? 'a' : 'p');
            return string.Format(CultureInfo.InvariantCulture, "{0,-8} {1,-3} {2} {3:MM-dd-yyyy}  {4,6}", name, ext,
                size.HasValue ? size.Value.ToString("N0", CultureInfo.InvariantCulture).PadLeft(13) : "<DIR>        ",
                time, clock);
        }

        /// <summary>
        /// The free space reported is that of the host drive holding the served folder, picked as
        /// the longest drive name the root path starts with, and 0 when no drive matches or the
        /// lookup throws.
        /// </summary>
        private long FreeSpace()
        {
            try
            {
                return DriveInfo.GetDrives().Where(d => mRoot.StartsWith(d.Name, StringComparison.Ordinal))
                    .OrderByDescending(d => d.Name.Length).First().AvailableFreeSpace;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>The full paths of the entries in a folder that match a DOS pattern with * and ?.</summary>
        private IEnumerable<string> Matching(List<string> folderNames, string pattern)
        {
            string folder = HostPath(folderNames);
            if (!Directory.Exists(folder))
                return new string[0];
            if (pattern == "*.*")
                pattern = "*";
            Regex matcher = new Regex(
                "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            return Directory.EnumerateFileSystemEntries(folder).Where(p => matcher.IsMatch(Path.GetFileName(p)));
        }

        private static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Switches are dropped, not acted on, so DIR /W still gives the long listing and DEL /P
        /// does not ask before each file, unlike MS-DOS.
        /// </summary>
        private static string WithoutSwitches(string args)
        {
            return string.Join(" ", args.Split(' ').Where(a => !a.StartsWith("/"))).Trim();
        }
    }
}
