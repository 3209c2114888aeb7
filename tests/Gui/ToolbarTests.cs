/*
 * Checks two toolbar toggles against a StandIn. The trace button writes the link's traffic to the
 * file named by the TraceTarget setting, and the extra info button puts a timestamp before each
 * received line.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using Veldelor.Tests.Support;
    using Xunit;

    public class ToolbarTests
    {
        [Fact]
        public void TraceButtonWritesTheTrafficToTheTraceTarget()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string trace = Path.Combine(window.Folder, "trace.txt");
                window.EditSetting("TraceTarget", trace);
                window.Click("btnTrace");

                window.Type("dir\r");
                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("README")), window.Shown);
                // The trace is switched off again before its file is read.
                window.Click("btnTrace");

                Assert.Contains("README   TXT", File.ReadAllText(trace));
            }
        }

        [Fact]
        public void ExtraInfoButtonStampsEachReceivedLine()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                window.Click("btnExtraInfo");

                window.Type("dir\r");

                Assert.True(MainWindow.WaitFor(() => window.Shown.Contains("README")), window.Shown);
                // The stamp is the date and time as yyyy-MM-dd HH:mm:ss, then a space, then the
                // line itself.
                Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d README   TXT", window.Shown);
            }
        }
    }
}
