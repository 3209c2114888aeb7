namespace Veldelor.RtuTerminal.Comm.Dos {
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;

    public class PathConversion {
        public const int SHORT_NAME_LENGTH = 255;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetShortPathName(
             [MarshalAs(UnmanagedType.LPTStr)] string path,
             [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
             int shortPathLength
        );

        public static string GetPathShortName(string longName) {
            StringBuilder shortName = new StringBuilder(SHORT_NAME_LENGTH);
            // The return value is not checked; on failure the result is an empty string.
            GetShortPathName(longName, shortName, SHORT_NAME_LENGTH);
            return shortName.ToString();
        }

        /// <summary>
        /// The root of an RTU (DOS) path: its drive with the backslash after it, or a leading
        /// backslash; empty when the path is not rooted. Path.GetPathRoot and Path.IsPathRooted
        /// know only the PC's own paths, which under Mono are Unix paths.
        /// </summary>
        public static string GetDosPathRoot(string path) {
            return Regex.Match(path, @"^([a-zA-Z]:\\?|\\)").Value;
        }

        /// <summary>
        /// The name in an RTU (DOS) path after its last backslash; Path.GetFileName splits only at
        /// the PC's own separators.
        /// </summary>
        public static string GetDosFileName(string path) {
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Whether an RTU (DOS) path is rooted by a drive or a leading backslash.
        /// </summary>
        public static bool IsDosPathRooted(string path) {
            return GetDosPathRoot(path).Length > 0;
        }
    }
}
