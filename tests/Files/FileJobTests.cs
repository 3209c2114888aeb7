namespace Veldelor.Tests.Files
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.Tests.Support;
    using Xunit;

    /// <summary>
    /// The file commands typed at the console against the stand-in RTU: XModem at the DOS prompt,
    /// TFTP (tftp-hpa against tftpd-hpa serving the stand-in's folder) at the Forth prompt.
    /// </summary>
    public class FileJobTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so that runs do not share a folder.
        /// </summary>
        private readonly string mPc = Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"));

        public FileJobTests()
        {
            Directory.CreateDirectory(mPc);
        }

        public void Dispose()
        {
            Directory.Delete(mPc, true);
        }

        private string Pc(string name)
        {
            return Path.Combine(mPc, name);
        }

        /// <summary>Every byte value, control bytes included, in a file of the given length.</summary>
        private static byte[] Bytes(int length)
        {
            // Each value is i*7+1 truncated to a byte. Because 7 is odd, any 256 consecutive
            // indices give every byte value once. For example, i=36 gives 253 and i=37 gives 260,
            // which truncates to 4.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 1)).ToArray();
        }

        /// <summary>What XModem stores: the data, its last 128-byte block filled up with the pad byte.</summary>
        private static byte[] Padded(byte[] data, byte pad)
        {
            // The pad count is (128 - length % 128) % 128. For 300 bytes, 300 % 128 = 44, so 84
            // pad bytes make 384. For 128 bytes, the outer % 128 turns 128 into 0, so no block is
            // added.
            return data.Concat(Enumerable.Repeat(pad, (128 - data.Length % 128) % 128)).ToArray();
        }

        [Fact]
        public void PutSendsAFileByXModem()
        {
            using (var rtu = new StandIn())
            {
                // 300 bytes fill two 128-byte blocks and part of a third, so padding shows up.
                File.WriteAllBytes(Pc("data.bin"), Bytes(300));

                var terminal = new ConsoleChain(rtu.Port);
                terminal.Type("\\PUT " + Pc("data.bin") + " C:\\");

                // A target ending in a backslash takes the file's (short) name; the PC pads the last
                // block with LF.
                Assert.Equal(Padded(Bytes(300), (byte)'\n'), File.ReadAllBytes(Path.Combine(rtu.Folder, "data.bin")));
                // The completion message shows the target already expanded to C:\data.bin.
                Assert.Contains("*** Operation Sending " + Pc("data.bin") + " to C:\\data.bin complete", terminal.Output);
            }
        }

        [Fact]
        public void PutSendsAFolderUnderItsShortNames()
        {
            using (var rtu = new StandIn())
            {
                Directory.CreateDirectory(Pc("Project Files/configuration"));
                File.WriteAllBytes(Pc("Project Files/measurement log.data"), Bytes(200));
                File.WriteAllBytes(Pc("Project Files/configuration/a.cfg"), Bytes(128));

                // The quotes keep the path, which contains a space, as one argument.
                new ConsoleChain(rtu.Port).Type("\\PUT \"" + Pc("Project Files") + "\" C:\\DST");

                // Long names arrive as 8.3 short names: "Project Files" becomes PROJEC~1,
                // "measurement log.data" becomes MEASUR~1.DAT and "configuration" becomes
                // CONFIG~1. The name a.cfg already fits and keeps its case.
                string target = Path.Combine(rtu.Folder, "DST", "PROJEC~1");
                Assert.Equal(Padded(Bytes(200), (byte)'\n'), File.ReadAllBytes(Path.Combine(target, "MEASUR~1.DAT")));
                // 128 bytes fill one block exactly, so this file is not padded.
                Assert.Equal(Bytes(128), File.ReadAllBytes(Path.Combine(target, "CONFIG~1", "a.cfg")));
            }
        }

        [Fact]
        public void GetReceivesAFileByXModemAcknowledgingEachBlock()
        {
            using (var rtu = new StandIn())
            {
                File.WriteAllBytes(Path.Combine(rtu.Folder, "DATA.BIN"), Bytes(300));

                var terminal = new ConsoleChain(rtu.Port);
                // A PC target ending in '/' keeps the RTU's file name, DATA.BIN.
                terminal.Type("\\GET C:\\DATA.BIN " + mPc + "/");

                // The stand-in pads with SUB; an unacknowledged block would come again and be written twice.
                Assert.Equal(Padded(Bytes(300), 0x1A), File.ReadAllBytes(Pc("DATA.BIN")));
                // The receive finished without any cancel being recorded.
                Assert.Null(terminal.Reason);
            }
        }

        [Theory]
        [InlineData("\\DEL C:\\TMP\\*.LOG", "TMP/C.TXT", "TMP/A.LOG")]
        [InlineData("\\MD C:\\NEW\\SUB", "NEW/SUB", null)]
        [InlineData("\\REN README.TXT RENAMED.TXT", "RENAMED.TXT", "README.TXT")]
        public void DelMdAndRenChangeTheRtuFolder(string command, string made, string gone)
        {
            using (var rtu = new StandIn())
            {
                Directory.CreateDirectory(Path.Combine(rtu.Folder, "TMP"));
                File.WriteAllText(Path.Combine(rtu.Folder, "TMP", "A.LOG"), "a");
                File.WriteAllText(Path.Combine(rtu.Folder, "TMP", "C.TXT"), "c");

                var terminal = new ConsoleChain(rtu.Port);
                terminal.Type(command);

                // The made path may be a file or a folder, so either check is enough. gone is null
                // where nothing should disappear.
                Assert.True(File.Exists(Path.Combine(rtu.Folder, made)) || Directory.Exists(Path.Combine(rtu.Folder, made)), terminal.Output);
                Assert.False(gone != null && File.Exists(Path.Combine(rtu.Folder, gone)), terminal.Output);
            }
        }

        [Fact]
        public void PutAndGetGoByTftpAtAForthPromptWhereTftpCommandsPointThem()
        {
            using (var rtu = new StandIn(true))
            using (var tftp = new TftpServer(rtu.Folder))
            {
                File.WriteAllBytes(Pc("data.bin"), Bytes(1000));

                var terminal = new ConsoleChain(rtu.Port);
                // These three settings point the following PUT and GET at the local server.
                terminal.Type("\\TFTP PATH tftp");
                terminal.Type("\\TFTP IP 127.0.0.1");
                terminal.Type("\\TFTP PORT " + tftp.Port);
                terminal.Type("\\PUT " + Pc("data.bin") + " C:\\DATA.BIN");
                terminal.Type("\\GET C:\\README.TXT " + Pc("readme.txt"));

                // TFTP moves the bytes as they are, without padding.
                Assert.Equal(Bytes(1000), File.ReadAllBytes(Path.Combine(rtu.Folder, "DATA.BIN")));
                Assert.Equal("hello", File.ReadAllText(Pc("readme.txt")));
                Assert.Contains("The path for tftp has been changed.", terminal.Output);
                Assert.Null(terminal.Reason);
            }
        }

        /// <summary>
        /// In the DOS-prompt case the local file is missing, so the transfer fails before it
        /// starts. In the Forth-prompt case the TFTP server answers error code 1, because the
        /// target folder NODIR does not exist.
        /// </summary>
        [Theory]
        [InlineData(false, "\\PUT {0} C:\\X.BIN", "missing.bin", CancelReason.InvalidPrerequisites, "Source file does not exist")]
        [InlineData(true, "\\PUT {0} NODIR/X.BIN", "data.bin", CancelReason.InvalidResponse, "Error code 1: File not found")]
        public void AFailedTransferIsCancelledWithItsMessage(bool forth, string command, string local, CancelReason reason, string message)
        {
            using (var rtu = new StandIn(forth))
            using (var tftp = new TftpServer(rtu.Folder))
            {
                File.WriteAllBytes(Pc("data.bin"), Bytes(10));

                var terminal = new ConsoleChain(rtu.Port);
                terminal.Type("\\TFTP PORT " + tftp.Port);
                terminal.Type(string.Format(command, Pc(local)));
                // The handler moves on before the cancel is reported and its reason recorded.
                for (int waited = 0; terminal.Reason == null && waited < 5000; waited += 10)
                    Thread.Sleep(10);

                Assert.Equal(reason, terminal.Reason.Reason);
                Assert.Equal(message, terminal.Reason.Information);
                Assert.Contains("!!! Operation cancelled", terminal.Output);
            }
        }

        /// <summary>
        /// Queues the operations on the chain's link as the files tab does, and waits until each
        /// has ended.
        /// </summary>
        private static void RunOperations(ConsoleChain terminal, params OperationFilter[] operations)
        {
            // ended counts both outcomes, so the wait ends whether each operation completes or is
            // cancelled.
            int ended = 0;
            foreach (OperationFilter op in operations)
            {
                // The events may be raised on another thread than this one, hence Interlocked here
                // and Volatile.Read in the wait.
                op.Completed += (s, e) => Interlocked.Increment(ref ended);
                op.Cancelled += (s, e) => Interlocked.Increment(ref ended);
            }
            // The whole batch is queued before DoOperations starts running it.
            terminal.Comm.EnqueueOperations(operations);
            terminal.Comm.DoOperations();
            // The method returns after at most 60 s, even if some operation never ends; the
            // caller's assertions then show the state.
            for (int waited = 0; Volatile.Read(ref ended) < operations.Length && waited < 60000; waited += 10)
                Thread.Sleep(10);
        }

        [Fact]
        public void AFolderRemovedByItsRootedPathGoesWithItsSubfoldersWhereverTheUnitStands()
        {
            using (var rtu = new StandIn())
            {
                Directory.CreateDirectory(Path.Combine(rtu.Folder, "DATA", "SUB"));
                Directory.CreateDirectory(Path.Combine(rtu.Folder, "OTHER"));
                File.WriteAllText(Path.Combine(rtu.Folder, "DATA", "SUB", "A.TXT"), "a");
                File.WriteAllText(Path.Combine(rtu.Folder, "DATA", "B.TXT"), "b");

                var terminal = new ConsoleChain(rtu.Port);
                // cd first moves the RTU into OTHER, so the rooted \DATA is removed from outside
                // the current folder.
                RunOperations(terminal, new DosDirectoryChange("cd", "C:\\OTHER"), new DosDirectoryRemove("rd", "\\DATA", true));

                Assert.False(Directory.Exists(Path.Combine(rtu.Folder, "DATA")), terminal.Output);
                // OTHER, the current folder, stays in place.
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "OTHER")), terminal.Output);
                Assert.Null(terminal.Reason);
            }
        }

        [Fact]
        public void AFolderReceivedIntoAPcFolderNamedWithoutATrailingSeparatorLandsInside()
        {
            using (var rtu = new StandIn())
            {
                Directory.CreateDirectory(Path.Combine(rtu.Folder, "DATA", "SUB"));
                File.WriteAllBytes(Path.Combine(rtu.Folder, "DATA", "A.BIN"), Bytes(128));
                File.WriteAllBytes(Path.Combine(rtu.Folder, "DATA", "SUB", "B.BIN"), Bytes(128));

                var terminal = new ConsoleChain(rtu.Port);
                // The PC target mPc is passed without a trailing separator.
                RunOperations(terminal, new DosDirectoryReceive("get", "C:\\DATA", mPc, null, 69));

                // The subfolder comes across too, and the 128-byte files arrive unpadded.
                Assert.Equal(Bytes(128), File.ReadAllBytes(Pc("DATA/A.BIN")));
                Assert.Equal(Bytes(128), File.ReadAllBytes(Pc("DATA/SUB/B.BIN")));
                Assert.Null(terminal.Reason);
            }
        }

        [Fact]
        public void ACancelledPutLeavesTheRtuAtItsPrompt()
        {
            using (var rtu = new StandIn())
            {
                // 64 KiB is 512 XModem blocks, which is long enough to cancel in the middle of the
                // transfer.
                File.WriteAllBytes(Pc("big.bin"), Bytes(64 * 1024));

                var terminal = new ConsoleChain(rtu.Port);
                // With false the PUT is not waited for. The loop below waits up to 10 s for an
                // operation to report some progress.
                terminal.Type("\\PUT " + Pc("big.bin") + " C:\\BIG.BIN", false);
                for (int waited = 0; (terminal.Comm.CurrentOperation == null || terminal.Comm.CurrentOperation.Progress == 0) && waited < 10000; waited += 10)
                    Thread.Sleep(10);
                // As the window's cancel button does.
                terminal.Comm.ClearAllOperations();
                // A command sent after the cancel only succeeds if the RTU is back at its prompt.
                terminal.Type("\\MD C:\\AFTER");

                Assert.Equal(CancelReason.UserRequest, terminal.Reason.Reason);
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "AFTER")), terminal.Output);
            }
        }
    }
}
