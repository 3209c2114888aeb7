namespace Veldelor.Tests.Console
{
    using System.IO;
    using System.Text.RegularExpressions;
    using Veldelor.Tests.Support;
    using Xunit;

    public class ExeTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExeFamilyRunsRtuCommandsAtTheirPromptAndWaitsForIt(bool forth)
        {
            using (var rtu = new StandIn(forth))
            using (var program = new ConsoleProgram())
            {
                program.Script("exe.rtmf", "\\CONNECT", "\\DELAY 300", "\\EXE dir", "\\EXET 5000 dir",
                    "\\EXED md EXED1", "\\EXEDT 5000 md EXEDT1", "\\QUIT");

                string output = program.Run(null, "/s", program.Rtc(rtu.Port), "/read", "exe");

                // EXE and EXET show the reply, EXED and EXEDT (DOS commands, wrapped in Forth words
                // at the Forth prompt) do not; each line waits for its operation to complete.
                Assert.Equal(2, Regex.Matches(output, @"README +TXT").Count);
                Assert.Contains("*** Operation Executing md EXED1  complete", output);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "EXED1")), output);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "EXEDT1")), output);
                Assert.Equal(4, Regex.Matches(output, @"\*\*\* Operation Executing .* complete").Count);
            }
        }
    }
}
