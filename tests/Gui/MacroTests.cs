/*
 * Checks the macros menu of a MainWindow connected to a StandIn. An edited macro is saved to
 * Macros.xml in the startup folder, runs its command on the RTU from the menu, and survives a
 * second pass through the editor. Exported macro files come back through the recent files entries
 * of the same menu.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Tests.Support;
    using Xunit;

    public class MacroTests
    {
        [Fact]
        public void EditedMacroIsSavedAndRunsFromTheMenuAndReopeningTheEditorKeepsIt()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                var editor = window.Get<MacrosEditor>("mMacrosEditor");
                window.Click("mnuMacrosEdit");
                // The macro is added straight to the open editor's list, and closing the editor
                // stores it.
                window.Ui(() => editor.Macros.Add(new Macro { Name = "Make", Command = "md MACRO", Shortcut = Keys.F2 }));
                window.Ui(() => editor.Close());

                Assert.Contains("md MACRO", File.ReadAllText(Path.Combine(Application.StartupPath, "Macros.xml")));
                window.Ui(() => MenuItem(window, "Make").PerformClick());
                // Clicking the menu item sends md MACRO, which shows up as a new MACRO folder in
                // the StandIn's folder.
                Assert.True(MainWindow.WaitFor(() => Directory.Exists(Path.Combine(rtu.Folder, "MACRO"))), window.Shown);

                window.Click("mnuMacrosEdit");
                window.Ui(() => editor.Close());
                // Opening and closing the editor again must not add a copy, so exactly one macro,
                // Make, remains.
                Assert.Equal("Make", window.Form.Macros.Single().Name);
            }
        }

        [Fact]
        public void ExportedMacrosComeBackFromTheRecentFilesMenu()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                string exported = Path.Combine(window.Folder, "one.rtm"), other = Path.Combine(window.Folder, "two.rtm");
                // two.rtm holds a single macro named Two.
                File.WriteAllText(other, "<ArrayOfMacro><Macro name=\"Two\" shortcut=\"None\">dir</Macro></ArrayOfMacro>");
                window.Ui(() => window.Form.Macros.Add(new Macro { Name = "One", Command = "ver" }));

                window.Call("SaveMacros", window.Form.Macros, exported);
                window.Ui(() => window.Form.Terminal.AddMacroFile(exported));
                // Importing two.rtm leaves only Two in the list.
                window.Call("ImportMacros", other, true);
                Assert.Equal("Two", window.Form.Macros.Single().Name);

                // The menu lists one.rtm by its file name; clicking it brings back One together
                // with its own menu item.
                window.Ui(() => MenuItem(window, "one.rtm").PerformClick());
                Assert.Equal("One", window.Form.Macros.Single().Name);
                Assert.NotNull(window.Ui(() => MenuItem(window, "One")));
            }
        }

        private static ToolStripItem MenuItem(MainWindow window, string text)
        {
            // Single fails when no item, or more than one item, has the text.
            return window.Get<ToolStripMenuItem>("mnuMacros").DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == text);
        }
    }
}
