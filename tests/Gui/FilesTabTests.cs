/*
 * Drives the files tab of a MainWindow connected to a StandIn whose drive is a folder on disk, and
 * checks each pane against the real folders behind it. Each test builds its PC folder with Pc and,
 * where the RTU side needs DATA/LOG.BIN, its RTU with Rtu(). The Rtu overload then lists the RTU
 * root and waits, because that listing comes back over the link. Commands act on the pane last
 * passed to Focus, so Focus must come before Key. Any name prompt is answered by Fill, which must
 * be armed before the key that opens it.
 */
namespace Veldelor.Tests.Gui
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.RtuTerminal.Controls.Browsing;
    using Veldelor.Tests.Support;
    using Xunit;

    /// <summary>
    /// The files tab: the PC pane on a fresh folder (pc/ with a.txt and sub/b.txt) and the RTU
    /// pane on the stand-in's drive (README.TXT and DATA/LOG.BIN), keys as the window takes them.
    /// </summary>
    public class FilesTabTests
    {
        [Fact]
        public void PcPaneListsARootATypedPathAndItsFolders()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                // Folders are shown in brackets ahead of files, under a '..' row that leads back
                // up.
                Assert.Equal(new[] { "..", "[sub]", "a.txt" }, Rows(window, "fbPC"));

                Open(window, "fbPC", "[sub]");
                Assert.Equal(new[] { "..", "b.txt" }, Rows(window, "fbPC"));
                Open(window, "fbPC", "..");
                // Going back up leaves CurrentPath as the pc folder with a trailing '/', not the
                // bare path Pc returned.
                Assert.Equal(pc + "/", window.Ui(() => Fb(window, "fbPC").CurrentPath));

                // At the file system root there is no '..' row, and the test expects a tmp folder
                // there.
                window.Ui(() => Fb(window, "fbPC").GotoPath("/"));
                Assert.Contains("[tmp]", Rows(window, "fbPC"));
                Assert.DoesNotContain("..", Rows(window, "fbPC"));
            }
        }

        [Fact]
        public void RtuPaneReadsTheTreeOverTheLinkAndTheRefreshButtonReadsItAgain()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                Pc(window);
                // The RTU root C:\ has no '..' row, unlike the PC folder.
                Rtu(window, @"C:\", "[DATA]");
                Assert.Equal(new[] { "[DATA]", "README.TXT" }, Rows(window, "fbRTU"));

                Open(window, "fbRTU", "[DATA]");
                Assert.Equal(new[] { "..", "LOG.BIN" }, Rows(window, "fbRTU"));

                // The file is added on disk without the window knowing, so it only shows once the
                // refresh button reads the tree again; on failure the message lists the rows.
                File.WriteAllText(Path.Combine(rtu.Folder, "DATA", "NEW.TXT"), "new");
                window.Click("btnRefreshFB");
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Contains("NEW.TXT")), string.Join(",", Rows(window, "fbRTU")));
            }
        }

        [Fact]
        public void CopyToTheRtuSendsCheckedFilesWithF5FoldersWithTheButtonAndDroppedFolders()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                // The data is the 300 bytes 0..255 then 0..43, so XModem needs three 128-byte
                // blocks, 128 + 128 + 44, and the last one takes 84 pad bytes, 384 in all.
                byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(pc, "f.bin"), data);
                Directory.CreateDirectory(Path.Combine(pc, "drop"));
                File.WriteAllText(Path.Combine(pc, "drop", "d.txt"), "d");
                window.Ui(() => Fb(window, "fbPC").GotoPath(pc));
                Rtu(window, @"C:\", "[DATA]");
                Focus(window, "fbPC");

                Check(window, "fbPC", Path.Combine(pc, "f.bin"));
                // F5 copies the checked items of the focused pane into the other pane's current
                // folder.
                Key(window, Keys.F5);
                // A finished send turns the source row Green and adds the file to the RTU listing.
                Assert.True(MainWindow.WaitFor(() => Shade(window, "fbPC", "f.bin") == Color.Green && Rows(window, "fbRTU").Contains("f.bin")));
                // Column 3 holds the progress, which reads 100 when done, and the row is unchecked
                // again afterwards.
                Assert.Equal("100", window.Ui(() => Row(window, "fbPC", "f.bin").SubItems[3].Text));
                Assert.False(window.Ui(() => Row(window, "fbPC", "f.bin").Checked));
                // XModem pads the last 128-byte block with LF.
                Assert.Equal(data.Concat(Enumerable.Repeat((byte)'\n', 84)), File.ReadAllBytes(Path.Combine(rtu.Folder, "f.bin")));

                Check(window, "fbPC", Path.Combine(pc, "sub"));
                // btnCopy sends a checked folder with its contents, so sub/b.txt is recreated on
                // the RTU.
                window.Click("btnCopy");
                Assert.True(MainWindow.WaitFor(() => File.Exists(Path.Combine(rtu.Folder, "sub", "b.txt"))));

                // A folder dropped on the RTU pane goes into its folder once, under its own name.
                window.Ui(() => typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(List(window, "fbRTU"), new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Path.Combine(pc, "drop") }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) }));
                // The drop is raised by calling the protected OnDragDrop through reflection on the
                // RTU ListView, with a FileDrop naming pc/drop; the [drop] row and d.txt inside it
                // show the folder arrived with its content.
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Contains("[drop]")), string.Join(",", Rows(window, "fbRTU")));
                Assert.True(File.Exists(Path.Combine(rtu.Folder, "drop", "d.txt")));
            }
        }

        [Fact]
        public void CopyFromTheRtuReceivesCheckedFilesAndFoldersIntoThePcFolder()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                Rtu(window, @"C:\", "[DATA]");
                Focus(window, "fbRTU");
                // RTU items are checked by their full C:\ path, so a file and a folder both go in
                // one F5.
                Check(window, "fbRTU", @"C:\README.TXT");
                Check(window, "fbRTU", @"C:\DATA");

                Key(window, Keys.F5);

                // Received items land in the PC pane's current folder, which is pc.
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbPC").Contains("[DATA]") && Rows(window, "fbPC").Contains("README.TXT")), string.Join(",", Rows(window, "fbPC")));
                Assert.True(MainWindow.WaitFor(() => File.Exists(Path.Combine(pc, "DATA", "LOG.BIN"))));
                // README.TXT's 5 bytes fill one 128-byte block with 123 pad bytes, and its RTU row
                // turns Green once it has been received.
                Assert.True(MainWindow.WaitFor(() => Shade(window, "fbRTU", "README.TXT") == Color.Green));
                // The stand-in pads the last block with SUB.
                Assert.Equal("hello" + new string('\x1A', 123), File.ReadAllText(Path.Combine(pc, "README.TXT")));
                // LOG.BIN's 200 bytes arrive as two 128-byte blocks, 256 bytes, and the length is
                // polled because the file exists before it is complete.
                Assert.True(MainWindow.WaitFor(() => new FileInfo(Path.Combine(pc, "DATA", "LOG.BIN")).Length == 256));
                // Only the first 200 bytes are compared, since the last 56 are padding.
                Assert.Equal(Enumerable.Repeat((byte)'L', 200), File.ReadAllBytes(Path.Combine(pc, "DATA", "LOG.BIN")).Take(200));
            }
        }

        [Fact]
        public void StartingTransfersColourTheRowsOfTheirOwnFiles()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                Rtu(window, @"C:\", "[DATA]");

                // The handlers are called directly with one FileHandler each, as a started send of
                // a.txt and a started receive of README.TXT, and no transfer actually runs.
                window.Call("FileSender_Initialized", new FileHandler(Path.Combine(pc, "a.txt"), 1, @"C:\a.txt", true, "127.0.0.1", 69), EventArgs.Empty);
                window.Call("FileReceiver_Initialized", new FileHandler(Path.Combine(pc, "README.TXT"), 5, @"C:\README.TXT", false, "127.0.0.1", 69), EventArgs.Empty);

                // LimeGreen marks a transfer that has started, as against the Green of a finished
                // one; the sender colours its PC row and the receiver colours its RTU row.
                Assert.True(MainWindow.WaitFor(() => Shade(window, "fbPC", "a.txt") == Color.LimeGreen));
                Assert.True(MainWindow.WaitFor(() => Shade(window, "fbRTU", "README.TXT") == Color.LimeGreen));
            }
        }

        [Fact]
        public void F7MakesANewFolderOnEitherSide()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                Rtu(window, @"C:\", "[DATA]");

                Focus(window, "fbPC");
                // Fill is armed before F7, so F7's name prompt gets NEWPC.
                Fill(window, "NEWPC");
                Key(window, Keys.F7);
                // The PC folder exists as soon as the key returns, while the RTU folder below has
                // to be waited for.
                Assert.True(Directory.Exists(Path.Combine(pc, "NEWPC")));
                Assert.Contains("[NEWPC]", Rows(window, "fbPC"));

                Focus(window, "fbRTU");
                Fill(window, "NEWRTU");
                Key(window, Keys.F7);
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Contains("[NEWRTU]")), string.Join(",", Rows(window, "fbRTU")));
                Assert.True(Directory.Exists(Path.Combine(rtu.Folder, "NEWRTU")));
            }
        }

        [Fact]
        public void F8DeletesTheCheckedFilesAndFoldersOnEitherSide()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                Rtu(window, @"C:\", "[DATA]");

                Focus(window, "fbPC");
                Check(window, "fbPC", Path.Combine(pc, "a.txt"));
                Check(window, "fbPC", Path.Combine(pc, "sub"));
                Key(window, Keys.F8);
                // With both entries gone, only the '..' row is left.
                Assert.Equal(new[] { ".." }, Rows(window, "fbPC"));
                Assert.Empty(Directory.GetFileSystemEntries(pc));

                Focus(window, "fbRTU");
                Check(window, "fbRTU", @"C:\README.TXT");
                Check(window, "fbRTU", @"C:\DATA");
                Key(window, Keys.F8);
                // At the RTU root there is no '..' row, so the pane ends empty, and so does the
                // RTU folder on disk.
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Length == 0 && Directory.GetFileSystemEntries(rtu.Folder).Length == 0), string.Join(",", Rows(window, "fbRTU")));
            }
        }

        [Fact]
        public void ShiftF6RenamesOnEitherSideAndCheckedFilesInARenamedFolderStayChecked()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                Rtu(window, @"C:\", "[DATA]");
                Open(window, "fbPC", "[sub]");
                // b.txt is checked inside sub before sub itself is renamed.
                Check(window, "fbPC", Path.Combine(pc, "sub", "b.txt"));
                Open(window, "fbPC", "..");

                Focus(window, "fbPC");
                Check(window, "fbPC", Path.Combine(pc, "sub"));
                Fill(window, "sub2");
                // Shift+F6 renames the checked item of the focused pane to the name filled in.
                Key(window, Keys.Shift | Keys.F6);
                Assert.True(File.Exists(Path.Combine(pc, "sub2", "b.txt")));
                Open(window, "fbPC", "[sub2]");
                // The check on b.txt follows the folder to its new path.
                Assert.True(window.Ui(() => Row(window, "fbPC", "b.txt").Checked));

                Focus(window, "fbRTU");
                Check(window, "fbRTU", @"C:\README.TXT");
                Fill(window, "READ2.TXT");
                Key(window, Keys.Shift | Keys.F6);
                Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Contains("READ2.TXT")), string.Join(",", Rows(window, "fbRTU")));
                Assert.True(File.Exists(Path.Combine(rtu.Folder, "READ2.TXT")));
            }
        }

        [Fact]
        public void ShiftF6ToANameTakenOnThePcIsReportedAndRenamesNothing()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                File.WriteAllText(Path.Combine(pc, "c.txt"), "c");
                window.Ui(() => Fb(window, "fbPC").GotoPath(pc));
                Focus(window, "fbPC");

                Check(window, "fbPC", Path.Combine(pc, "a.txt"));
                Fill(window, "c.txt");
                // The report of the name clash is answered with OK, set up before the key that
                // raises it.
                window.Answer(DialogResult.OK);
                Key(window, Keys.Shift | Keys.F6);
                // Neither file changed: a.txt still holds 'a' and c.txt still holds 'c'.
                Assert.Equal("a", File.ReadAllText(Path.Combine(pc, "a.txt")));
                Assert.Equal("c", File.ReadAllText(Path.Combine(pc, "c.txt")));

                // a.txt is unchecked first so that only the folder is renamed; a folder may not
                // take a file's name either.
                window.Ui(() => Fb(window, "fbPC").CheckPath(Path.Combine(pc, "a.txt"), false));
                Check(window, "fbPC", Path.Combine(pc, "sub"));
                Fill(window, "c.txt");
                window.Answer(DialogResult.OK);
                Key(window, Keys.Shift | Keys.F6);
                Assert.True(File.Exists(Path.Combine(pc, "sub", "b.txt")));
                Assert.Equal("c", File.ReadAllText(Path.Combine(pc, "c.txt")));
            }
        }

        [Fact]
        public void PlusChecksAllFilesAndMinusUnchecksThem()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string pc = Pc(window);
                File.WriteAllText(Path.Combine(pc, "c.txt"), "c");
                window.Ui(() => Fb(window, "fbPC").GotoPath(pc));
                Focus(window, "fbPC");

                // Keys.Add checks every file (a.txt and c.txt here) but no folder, so sub stays
                // unchecked.
                Key(window, Keys.Add);
                Assert.Equal(new[] { "a.txt", "c.txt" }, window.Ui(() => Fb(window, "fbPC").SelectedFiles.Select(f => f.Name).ToArray()));
                Assert.Empty(window.Ui(() => Fb(window, "fbPC").SelectedDirectories));

                Key(window, Keys.Subtract);
                Assert.Empty(window.Ui(() => Fb(window, "fbPC").SelectedFiles));
            }
        }

        [Fact]
        public void AListingThatNamesNoDirectoryEmptiesTheRtuPane()
        {
            using (var rtu = Rtu())
            using (var window = new MainWindow(rtu.Port))
            {
                Rtu(window, @"C:\", "[DATA]");

                // A refresh with null arguments names no directory, and the pane drops the listing
                // it had.
                window.Call("RefreshRTUFileSystem", null, null);

                Assert.Empty(Rows(window, "fbRTU"));
            }
        }

        /// <summary>The stand-in with DATA/LOG.BIN (200 L's) beside README.TXT.</summary>
        private static StandIn Rtu()
        {
            var rtu = new StandIn();
            // LOG.BIN is 200 bytes, not a multiple of 128, so a received copy ends in padding.
            Directory.CreateDirectory(Path.Combine(rtu.Folder, "DATA"));
            File.WriteAllText(Path.Combine(rtu.Folder, "DATA", "LOG.BIN"), new string('L', 200));
            return rtu;
        }

        /// <summary>Lists an RTU path, as a typed path and Enter do, until a row shows.</summary>
        private static void Rtu(MainWindow window, string path, string row)
        {
            // GotoPath only starts the listing, and the rows arrive over the link later, hence the
            // wait for a known row.
            window.Ui(() => Fb(window, "fbRTU").GotoPath(path));
            Assert.True(MainWindow.WaitFor(() => Rows(window, "fbRTU").Contains(row)), string.Join(",", Rows(window, "fbRTU")));
        }

        /// <summary>Shows the files tab with the PC pane on a fresh folder pc/ (a.txt, sub/b.txt).</summary>
        private static string Pc(MainWindow window)
        {
            string pc = Path.Combine(window.Folder, "pc");
            Directory.CreateDirectory(Path.Combine(pc, "sub"));
            File.WriteAllText(Path.Combine(pc, "a.txt"), "a");
            File.WriteAllText(Path.Combine(pc, "sub", "b.txt"), "b");
            window.Ui(() => window.Get<TabControl>("tcModes").SelectedTab = window.Get<TabPage>("tbFiles"));
            window.Ui(() => Fb(window, "fbPC").GotoPath(pc));
            return pc;
        }

        /// <summary>
        /// Looks a browser up by its control name, fbPC or fbRTU.
        /// </summary>
        private static FileBrowser Fb(MainWindow window, string name)
        {
            return window.Get<FileBrowser>(name);
        }

        private static ListView List(MainWindow window, string name)
        {
            // Each browser is expected to hold exactly one ListView; Single throws otherwise.
            return Fb(window, name).Controls.OfType<ListView>().Single();
        }

        /// <summary>
        /// Row texts in display order, read inside window.Ui; folders appear as [name].
        /// </summary>
        private static string[] Rows(MainWindow window, string name)
        {
            return window.Ui(() => List(window, name).Items.Cast<ListViewItem>().Select(item => item.Text).ToArray());
        }

        /// <summary>
        /// Not wrapped in window.Ui, so callers use it inside their own Ui lambda; Single fails
        /// when no row, or more than one row, has the text.
        /// </summary>
        private static ListViewItem Row(MainWindow window, string name, string text)
        {
            return List(window, name).Items.Cast<ListViewItem>().Single(item => item.Text == text);
        }

        /// <summary>
        /// A row's background colour, which tells a started transfer (LimeGreen) from a finished
        /// one (Green).
        /// </summary>
        private static Color Shade(MainWindow window, string name, string text)
        {
            return window.Ui(() => Row(window, name, text).BackColor);
        }

        private static void Check(MainWindow window, string name, string path)
        {
            // Checks by full path through CheckPath rather than by clicking a row.
            window.Ui(() => Fb(window, name).CheckPath(path, true));
        }

        /// <summary>Opens a row as a double click does.</summary>
        private static void Open(MainWindow window, string name, string text)
        {
            window.Ui(() =>
            {
                ListView list = List(window, name);
                // The row is selected first because activation acts on the selected items;
                // OnItemActivate is protected, so reflection raises it.
                Row(window, name, text).Selected = true;
                typeof(ListView).GetMethod("OnItemActivate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
            });
        }

        /// <summary>Makes a pane the one the commands act on, as its getting the focus does.</summary>
        private static void Focus(MainWindow window, string name)
        {
            // Calls the window's fb_Enter handler with the browser as sender, so no control needs
            // real focus.
            window.Call("fb_Enter", Fb(window, name), EventArgs.Empty);
        }

        /// <summary>A key as the window (KeyPreview) takes it.</summary>
        private static void Key(MainWindow window, Keys keys)
        {
            // Calls the window's own OnKeyDown, so the key reaches the window's handling whichever
            // control has focus.
            window.Call("OnKeyDown", new KeyEventArgs(keys));
        }

        /// <summary>Types a value into the next TextBoxDialog the window shows and presses OK.</summary>
        private static void Fill(MainWindow window, string value)
        {
            window.Ui(() =>
            {
                // A WinForms Timer ticks on the UI thread even while a modal dialog's loop runs,
                // so it can reach the dialog; it polls every 100 ms because the dialog does not
                // exist yet.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    TextBoxDialog dialog = Application.OpenForms.OfType<TextBoxDialog>().FirstOrDefault();
                    if (dialog != null)
                    {
                        // The timer is disposed at the first dialog it finds, so it fills only the
                        // next dialog.
                        timer.Dispose();
                        dialog.Value = value;
                        // Setting DialogResult on a modal form closes it and returns OK to the
                        // code that showed it.
                        dialog.DialogResult = DialogResult.OK;
                    }
                };
                timer.Start();
            });
        }
    }
}
