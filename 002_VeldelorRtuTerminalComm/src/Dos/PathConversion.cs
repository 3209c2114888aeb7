namespace Veldelor.RtuTerminal.Comm.Dos {
    using System.Runtime.InteropServices;
    using System.Text;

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
    }
}
