/*
 * Runs the console program on short scripts and checks its printed output for the help text,
 * argument errors and a command that times out. Script writes each script into the program's
 * folder, and Run starts the program with the given options and returns what it printed. Each
 * script ends with QUIT so that the run finishes.
 */
namespace Veldelor.Tests.Console
{
    using Veldelor.Tests.Support;
    using Xunit;

    public class HelpTests
    {
        [Fact]
        public void HelpListsCommandsAndExplainsOneAndWrongArgumentsGetTheirErrorAndHelp()
        {
            using (var program = new ConsoleProgram())
            {
                program.Script("help.rtmf", "\\HELP", "\\HELP TRACE ON", "\\EXET", "\\TELNET NOSUCH", "\\QUIT");

                // The script is named here without the .rtmf extension it was written with.
                string output = program.Run(null, "/read", "help");

                Assert.Contains("List of commands:\n------\nGET\nPUT\nQUIT", output);
                Assert.Contains("TRACE\n------\nON Start to save", output);
                // EXET given no arguments is reported as having too few, and its own help entry
                // follows.
                Assert.Contains("Too few arguments, EXET takes two arguments.", output);
                Assert.Contains("EXET\n------\nExecute a dos command", output);
                Assert.Contains("Match no first TELNET argument.", output);
                // The text of an index-out-of-range exception must not appear, so missing
                // arguments are caught before they are read.
                Assert.DoesNotContain("Index was outside", output);
            }
        }

        [Fact]
        public void AnOperationThatTimesOutIsReportedAsCancelledWithItsName()
        {
            using (var program = new ConsoleProgram())
            {
                // No link is connected, so no prompt ever answers the command.
                program.Script("cancel.rtmf", "\\EXET 300 dir", "\\DELAY 300", "\\QUIT");

                string output = program.Run(null, "/read", "cancel");

                // The 300 ms limit given to EXET runs out, and the cancel names the operation as
                // Executing plus the command.
                Assert.Contains("!!! Operation cancelled", output);
                Assert.Contains("!!! \nAn operation has cancelled: Executing dir", output);
                Assert.Contains("Closing", output);
            }
        }
    }
}
