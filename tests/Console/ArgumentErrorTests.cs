/*
 * Checks that a backslash command line with the wrong number or type of arguments prints its
 * error, then the command's help, and queues no operation. Each line is typed into CommandHandler
 * one character at a time, with a leading backslash and a closing CR. Output is collected from the
 * handler's default upward filter.
 */
namespace Veldelor.Tests.Console
{
    using System;
    using System.Linq;
    using System.Text;
    using Veldelor.RtuTerminal.Comm;
    using Xunit;

    public class ArgumentErrorTests
    {
        [Theory]
        [InlineData("TRACE", "Too few arguments, TRACE takes at least one argument.")]
        [InlineData("READ a b", "Too many arguments, READ takes one argument.")]
        [InlineData("DELAY x", "DELAY must have an integer as first argument.")]
        public void AWrongArgumentCountOrTypeGivesItsErrorThenTheCommandsHelp(string line, string error)
        {
            var comm = new CommunicationsHandler();
            var shown = new StringBuilder();
            comm.DefaultUpwardsFilter = new DelegateFilter(b => { shown.Append(Encoding.ASCII.GetString(b.ToArray())); return b; }, null, null, null, null);
            var handler = new CommandHandler(comm, Encoding.ASCII);

            // The backslash starts a terminal command, and the CR ends the line that DoState has
            // collected.
            foreach (char c in "\\" + line + "\r")
                handler.DoState(c);

            string command = line.Split(' ')[0];
            Assert.Contains(error, shown.ToString());
            // The help starts with the command name on its own line, underlined with dashes.
            Assert.Contains(command + Environment.NewLine + "------", shown.ToString());
            // A rejected command must leave nothing queued to run.
            Assert.Empty(comm.Operations);
        }
    }
}
