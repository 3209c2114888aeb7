namespace Veldelor.RtuTerminal.Gui
{
    using System;
    using System.Windows.Forms;

    using Veldelor.RtuTerminal.Controls;

    /// <summary>
    /// Starts the windowed terminal.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the main window; it loads the configuration named by latestConfigPath in the
        /// .exe.config, else config.rtc beside the program.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.Run(new TerminalMain());
        }
    }
}
