namespace Veldelor.Tests.Serial
{
    using System.Linq;
    using Veldelor.Tests.Support;
    using Xunit;

    public class SearchTests
    {
        // Each finds the line's stand-in (station 4711) and connects to it; STATUS prints "RTU’s" in
        // ASCII, so "RTU?s". The searches find every listed line, so no other stand-in line may be up.
        [Theory]
        [InlineData("SEARCH|CHOOSE 1", "Station ID: 4711|RTU 1 is now connected.")]
        [InlineData("AUTO", "RTU found and connected.")]
        [InlineData("SEARCHALL|DELAY 2000|STATUS|CANCEL|DELAY 1000|RESULT|CHOOSE 1", "Found RTU?s: 1|Searching is cancelled.|Station ID: 4711|RTU 1 is now connected.")]
        public void SearchFindsTheRtuOnTheLineAndTakesItsSettings(string commands, string expected)
        {
            using (var line = new PtyLine())
            using (var program = new ConsoleProgram())
            {
                var lines = commands.Split('|').Select(c => (c.StartsWith("DELAY") ? "\\" : "\\SERIAL ") + c);
                program.Script("search.rtmf", new[] { "\\SERIAL USE" }.Concat(lines).Concat(new[] { "\\DELAY 300", "100 .reg", "\\DELAY 300", "\\QUIT" }).ToArray());

                string output = program.Run(null, "/read", "search");

                foreach (string text in expected.Split('|'))
                    Assert.Contains(text, output);
                Assert.Contains("reg 100 = " + PtyLine.STATION, output);
            }
        }
    }
}
