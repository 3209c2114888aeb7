/*
 * Checks how the console program reads scripts: nested READ calls, the two ways a script ends
 * early, the /read and /noecho options, and the fallback when a configuration given with /s is
 * missing or unreadable. Each test writes its scripts into the program's folder and checks the
 * printed output.
 */
namespace Veldelor.Tests.Console
{
    using System.IO;
    using Veldelor.Tests.Support;
    using Xunit;

    public class ScriptTests
    {
        [Fact]
        public void ScriptsNestAndEndWithDotDotOrBackslash()
        {
            using (var program = new ConsoleProgram())
            {
                // SETDIR sub comes before READ inner, so inner is found in sub. SETDIR . comes
                // before READ last, so last is found in the top folder again.
                program.Script("main.rtmf", "\\; main", "\\SETDIR sub", "\\READ inner", "\\; main after inner",
                    "\\DELAY 200", "\\SETDIR .", "\\READ last.rtmf", "\\; main after last");
                // READ .. ends only inner, so main carries on after it.
                program.Script("sub/inner.rtmf", "\\; inner", "\\READ ..", "\\; inner after dotdot");
                // READ \ ends last and also main, so neither prints the line that follows.
                program.Script("last.rtmf", "\\; last", "\\READ \\", "\\; last after backslash");

                // /cmd queues "\quit" behind the script; "\READ \" ends every script, that one too.
                string output = program.Run("Read following file: \"\\\"", "/cmd", "\\READ main");

                Assert.Contains(" main\n", output);
                Assert.Contains(" inner\n", output);
                Assert.Contains(" main after inner", output);
                Assert.Contains("*** Operation Delay 200 complete", output);
                Assert.Contains(" last\n", output);
                Assert.DoesNotContain("after dotdot", output);
                Assert.DoesNotContain("after backslash", output);
                Assert.DoesNotContain("main after last", output);
                // No Closing is printed, so the quit queued by /cmd never ran.
                Assert.DoesNotContain("Closing", output);
            }
        }

        [Fact]
        public void ReadOptionRunsAScriptWithoutEchoUntilQuit()
        {
            using (var program = new ConsoleProgram())
            {
                program.Script("s.rtmf", "\\; shown", "\\QUIT", "\\; not run");

                // With /noecho the script's command lines are not shown, so only the comment text
                // " shown" appears and the \; command does not.
                string output = program.Run(null, "/read", "s", "/noecho");

                Assert.Contains(" shown", output);
                Assert.DoesNotContain("\\;", output);
                Assert.Contains("Closing", output);
                // QUIT stops the script, so its later lines never run.
                Assert.DoesNotContain("not run", output);
            }
        }

        /// <summary>
        /// One case gives a file that does not exist; the other gives XML whose only filter is of
        /// type Nothing. Both must lead to the same error and still run to Closing.
        /// </summary>
        [Theory]
        [InlineData("missing.rtc", null)]
        [InlineData("nolink.rtc", "<Configuration><CommunicationsHandler><Filters count=\"1\"><Filter type=\"Nothing\"><Nothing /></Filter></Filters></CommunicationsHandler></Configuration>")]
        public void AMissingOrBrokenConfigurationFallsBackToDefaults(string name, string content)
        {
            using (var program = new ConsoleProgram())
            {
                if (content != null)
                    File.WriteAllText(Path.Combine(program.Folder, name), content);

                // Here /cmd gives a single command instead of a script, and the run then quits.
                string output = program.Run(null, "/s", name, "/cmd", "\\LF ON");

                Assert.Contains("Error loading the configuration document. Run the Terminal to save configuration.", output);
                Assert.Contains("Closing", output);
            }
        }
    }
}
