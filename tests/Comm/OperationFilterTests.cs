/*
 * Tests for how CommunicationsHandler queues and runs operations, and how the OperationFilter
 * kinds finish, cancel and time out. A shown operation must complete only once, and the data that
 * completes it must still be shown. Clearing cancels only the running operation. A timeout is
 * reported once, and a later cancel or prompt changes nothing. The Dir helper and the Parent class
 * supply canned unit output and a parent that holds a child operation below it. Tick is called by
 * hand, after sleeps longer than the 100 ms limits, to make timeouts happen.
 */
namespace Veldelor.Tests.Comm
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.RtuTerminal.Comm.RtuFolders;
    using Xunit;

    public class OperationFilterTests
    {
        [Fact]
        public void AnOperationCompletesOnceAndTheDataThatCompletesItIsShown()
        {
            var comm = new CommunicationsHandler();
            var shown = new StringBuilder();
            // Collects what reaches the top of the chain, to check that the echo is shown as well
            // as consumed.
            comm.DefaultUpwardsFilter = new DelegateFilter(b => { shown.Append(Encoding.ASCII.GetString(b.ToArray())); return b; }, null, null, null, null);
            var sender = new CharacterSender("typing");
            int completed = 0;
            sender.Completed += (s, e) => completed++;
            comm.EnqueueOperation(sender);
            // Starts the queued sender, making it the current operation.
            comm.DoOperations();

            sender.SendData(Encoding.ASCII.GetBytes("a"));
            sender.Finish();
            // Finish alone does not complete the sender while the letter sent is still waiting for
            // its echo.
            Assert.Equal(0, completed);
            // The echo both ends the letter in transit and finishes the sender, which reaches the
            // null state twice.
            comm.TopFilter.ReceiveData(Encoding.ASCII.GetBytes("a"));

            Assert.Equal(1, completed);
            Assert.Equal("a", shown.ToString());
            Assert.Null(comm.CurrentOperation);
        }

        [Fact]
        public void ClearingAllOperationsCancelsTheRunningOneAndStartsNoneOfTheQueued()
        {
            var comm = new CommunicationsHandler();
            comm.TopFilter.DownwardsFilter = new Filter();
            // The first of these starts on DoOperations. The rest, and "d" added afterwards, stay
            // in the queue.
            var ops = new[] { new CharacterSender("a"), new CharacterSender("b"), new CharacterSender("c") };
            var cancelled = new List<OperationFilter>();
            comm.OperationCancelled += (s, e) => cancelled.Add(e.Value);
            comm.EnqueueOperations(ops);
            comm.DoOperations();
            comm.EnqueueOperation(new CharacterSender("d"));

            comm.ClearAllOperations();

            // Only the running operation raises OperationCancelled. Queued ones are dropped
            // without being reported.
            Assert.Same(ops[0], Assert.Single(cancelled));
            Assert.Null(comm.CurrentOperation);
            Assert.Empty(comm.Operations);

            // With nothing running, what is queued is dropped too.
            comm.EnqueueOperations(new[] { new CharacterSender("e"), new CharacterSender("f") });
            comm.ClearAllOperations();
            Assert.Empty(comm.Operations);
        }

        [Fact]
        public void ATimedOutOperationIsCancelledOnceAndNeverCompletes()
        {
            // The final 100 is the limit that the 200 ms sleep below outlasts.
            var command = new PromptArgumentCommand("probe", false, "ver", 100);
            var reasons = new List<CancelReason>();
            int completed = 0;
            command.Cancelled += (s, e) => reasons.Add(e.Value.Reason);
            command.Completed += (s, e) => completed++;
            command.DownwardsFilter = new Filter();
            command.Run();

            // This Tick comes before the limit, so nothing is cancelled yet.
            command.Tick();
            Assert.Empty(reasons);
            Thread.Sleep(200);
            command.Tick();
            // After the timeout, a second cancel and then a prompt must add no reason and must not
            // complete the command.
            command.Cancel(new OperationCancelledReason(CancelReason.UserRequest, "again"));
            command.ReceiveData(Encoding.ASCII.GetBytes("\r\nC:\\>"));

            Assert.Equal(CancelReason.TimeOut, Assert.Single(reasons));
            Assert.Equal(0, completed);
        }

        [Fact]
        public void TicksReachTheChildOperationSoItTimesOutUnderAParentThatNeverDoes()
        {
            var parent = new Parent();
            OperationCancelledReason reason = null;
            parent.Cancelled += (s, e) => reason = e.Value;
            parent.DownwardsFilter = new Filter();
            parent.Run();

            Thread.Sleep(200);
            // The parent resets its own limit on each tick. The cancel seen here can therefore
            // only come from the child, wrapped with its TimeOut as the inner reason.
            parent.Tick();

            Assert.Equal(CancelReason.DependantOperationCancelled, reason.Reason);
            Assert.Equal(CancelReason.TimeOut, reason.InnerReason.Reason);
        }

        [Fact]
        public void ADosOnlyCommandAtTheForthPromptPutsTheChainBackAsItEnds()
        {
            var below = new Filter();
            // The true flag marks the command as DOS-only, so at a Forth prompt it has to be typed
            // through the extra Forth lines counted below.
            var command = new PromptArgumentCommand("md", true, "md", "C:\\NEW");
            int completed = 0;
            command.Completed += (s, e) => completed++;
            command.DownwardsFilter = below;
            command.Run();

            // The prompt that picks the Forth path, then one after each line it types: CREATE, the
            // "/c " and command chunks, the $dos line and FORGET.
            for (int i = 0; i < 6; i++)
                below.ReceiveData(Encoding.ASCII.GetBytes("\r\nforth>"));

            Assert.Equal(1, completed);
            // Once finished, the command has the original filter directly below it again, with
            // nothing left spliced in between.
            Assert.Same(below, command.DownwardsFilter);
        }

        /// <summary>
        /// Answers a FolderBrowser's "dir" as the unit does at its DOS prompt: the prompt the
        /// command waits for, then the echo, the listing of the folder with its subfolders, and the
        /// prompt.
        /// </summary>
        private static void Dir(Filter below, string folder, params string[] subfolders)
        {
            // The prompt the dir command waits for before it types.
            below.ReceiveData(Encoding.ASCII.GetBytes("\r\nC:\\>"));
            below.ReceiveData(Encoding.ASCII.GetBytes("dir " + folder + "\r\n\r\n Directory of " + folder + "\r\n\r\n"
                + string.Concat(subfolders.Select(d => d + "         <DIR>         01-02-2020   3:04p\r\n")) + "\r\nC:\\>"));
        }

        [Fact]
        public void AFolderBrowserRunAgainAfterACancelBrowsesAfresh()
        {
            var below = new Filter();
            var browser = new FolderBrowser("browse", "C:\\");
            int completed = 0;
            browser.Completed += (s, e) => completed++;
            browser.DownwardsFilter = below;
            // The first run lists C:\ and C:\A, then is cancelled partway through.
            browser.Run();
            Dir(below, "C:\\", "A", "B");
            Dir(below, "C:\\A", "X");
            // Cancelled while C:\B is listed, with C:\A\X still to go.
            browser.Cancel(new OperationCancelledReason(CancelReason.UserRequest, "stop"));

            // Spliced in again as the handler does for each run.
            browser.DownwardsFilter = below;
            // The second run has to list all four folders again. It must complete once, and the
            // root must show A and B only once each, not added on top of the first run's results.
            browser.Run();
            Dir(below, "C:\\", "A", "B");
            Dir(below, "C:\\A", "X");
            Dir(below, "C:\\B");
            Dir(below, "C:\\A\\X");

            Assert.Equal(1, completed);
            Assert.Equal(new[] { "A", "B" }, browser.RootDirectory.Directories.Select(d => d.Name));
        }

        [Fact]
        public void AFolderBrowserTakesTheListingsPathNotAPromptBeforeIt()
        {
            var below = new Filter();
            var browser = new FolderBrowser("browse", "C:\\DATA");
            browser.DownwardsFilter = below;
            browser.Run();
            // This first prompt lets the browser type its dir command.
            below.ReceiveData(Encoding.ASCII.GetBytes("\r\nC:\\>"));
            // A second prompt (as for the LF of a CR LF) reaches the listing ahead of its header.
            below.ReceiveData(Encoding.ASCII.GetBytes("C:\\>dir C:\\DATA\r\n\r\n Directory of C:\\DATA\r\n\r\n"
                + "LOG      TXT          1,234  01-02-2020   3:04p\r\n\r\nC:\\>"));

            // The root path comes from the "Directory of" header, with a trailing backslash added,
            // not from the stray prompt before it.
            Assert.Equal("C:\\DATA\\", browser.RootDirectory.FullPath);
            Assert.Equal("LOG", Assert.Single(browser.RootDirectory.Files).Name);
        }

        /// <summary>Hangs a child below itself and, like FileHandler, leaves timing out to it.</summary>
        private class Parent : OperationFilter
        {
            public Parent() : base("parent", 100) { }

            protected override void DoOperation()
            {
                // Called before the child takes over the link below the parent.
                ResetReceiveState(GNDN);
                var child = new PromptArgumentCommand("child", false, "ver", 100);
                // The child's cancel cancels the parent, with the child's reason wrapped inside
                // the parent's.
                child.Cancelled += (s, e) => Cancel(new OperationCancelledReason(e.Value));
                // The child sits between the parent and the filter the parent originally had below
                // it.
                child.DownwardsFilter = OriginalFilter;
                DownwardsFilter = child;
                child.Run();
            }

            public override void Tick()
            {
                // Resetting first keeps the parent's own 100 ms limit from ever running out.
                ResetTimeout();
                base.Tick();
            }
        }
    }
}
