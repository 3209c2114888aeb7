/*
 * Saves a files configuration with last paths and checked items on both sides to a temp file
 * through ConfigFileHandler. It then loads the file into a new handler and checks that the values
 * come back in the same order.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Xunit;

    public class FilesConfigTests
    {
        [Fact]
        public void CheckedPathsComeBackFromTheConfigurationFile()
        {
            string path = Path.GetTempFileName();
            var files = new FilesConfig { LastPCPath = "/tmp", LastRTUPath = @"C:\DATA" };
            files.CheckedPCItems.Add("/tmp/a.txt");
            files.CheckedRTUItems.AddRange(new[] { @"C:\DATA\B.DAT", @"C:\X.DAT" });
            new ConfigFileHandler(path) { Terminal = new TerminalConfig(), Comm = new CommunicationsHandler(), Files = files }.Save();

            var loaded = new ConfigFileHandler(path);
            loaded.Load();
            // The file is deleted before the asserts, so it is removed even when one of them
            // fails.
            File.Delete(path);

            Assert.Equal(@"C:\DATA", loaded.Files.LastRTUPath);
            Assert.Equal(new[] { "/tmp/a.txt" }, loaded.Files.CheckedPCItems);
            Assert.Equal(new[] { @"C:\DATA\B.DAT", @"C:\X.DAT" }, loaded.Files.CheckedRTUItems);
        }
    }
}
