namespace Veldelor.Tests.Support
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Technology.UI;

    /// <summary>
    /// Runs the GUI terminal as its start (007) does, Application.Run(new TerminalMain()) on an STA
    /// thread, with latestConfigPath in the exe configuration naming a .rtc (in a fresh folder)
    /// that links to the stand-in RTU on 127.0.0.1:port. Disposing clears the operations,
    /// answers the message boxes that brings, closes the window and puts back the exe
    /// configuration and the Macros.xml beside the exe.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        private const BindingFlags ANY = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly Thread mThread;
        private readonly string mExeConfig, mExeConfigText, mMacrosFile, mMacrosText;

        public MainWindow(int port)
        {
            Folder = Path.Combine(Path.GetTempPath(), "gui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ConfigPath = Path.Combine(Folder, "rtu.rtc");
            var comm = new CommunicationsHandler();
            comm.TopFilter.DownwardsFilter = new TcpComm("127.0.0.1", port);
            new ConfigFileHandler(ConfigPath) { Comm = comm, Terminal = new TerminalConfig(), Files = new FilesConfig(), ExtraInfo = new ExtraInfoFilter(Encoding.UTF8) }.Save();

            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            mExeConfig = config.FilePath;
            mExeConfigText = File.Exists(mExeConfig) ? File.ReadAllText(mExeConfig) : null;
            config.AppSettings.Settings.Remove("latestConfigPath");
            config.AppSettings.Settings.Add("latestConfigPath", ConfigPath);
            config.Save();
            mMacrosFile = Path.Combine(Application.StartupPath, "Macros.xml");
            mMacrosText = File.Exists(mMacrosFile) ? File.ReadAllText(mMacrosFile) : null;

            var shown = new ManualResetEvent(false);
            mThread = new Thread(() =>
            {
                Form = new TerminalMain();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            mThread.SetApartmentState(ApartmentState.STA);
            mThread.Start();
            if (!shown.WaitOne(30000))
                throw new TimeoutException("The window did not show");
        }

        public TerminalMain Form { get; private set; }
        public string Folder { get; private set; }
        public string ConfigPath { get; private set; }
        public bool Ended { get { return mThread.Join(10000); } }

        public Terminal Terminal { get { return Get<Terminal>("mTerminal"); } }

        /// <summary>What the terminal pane shows.</summary>
        public string Shown { get { return Ui(() => Terminal.Pane.Text); } }

        public T Ui<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>A field of the window (its controls are private designer fields).</summary>
        public T Get<T>(string field)
        {
            return (T)typeof(TerminalMain).GetField(field, ANY).GetValue(Form);
        }

        /// <summary>Calls a method of the window on its thread.</summary>
        public object Call(string method, params object[] arguments)
        {
            MethodInfo info = typeof(TerminalMain).GetMethods(ANY).Single(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            return Ui(() => info.Invoke(Form, arguments));
        }

        public void Click(string item)
        {
            Ui(() => Get<ToolStripItem>(item).PerformClick());
        }

        /// <summary>Presses keys in the terminal pane, one key press per character.</summary>
        public void Type(string text)
        {
            // A user types once the lamp no longer shows a link connecting (the window's connect
            // can end after it shows).
            WaitFor(() => Ui(() => !Form.CommHandler.Filters.OfType<ConnectionFilter>().Any(f => f.Connected == ConnectionState.Connecting)));
            MethodInfo keyPress = typeof(Control).GetMethod("OnKeyPress", ANY);
            Ui(() => { foreach (char ch in text) keyPress.Invoke(Terminal.Pane, new object[] { new KeyPressEventArgs(ch) }); });
        }

        /// <summary>
        /// Opens Preferences > Terminal and changes one value in its property grid, as a user
        /// edit does (the grid then raises PropertyValueChanged).
        /// </summary>
        public void EditSetting(string property, object value)
        {
            Click("mnuAppearance");
            Ui(() =>
            {
                PropertyGrid grid = Settings.MainControl;
                TypeDescriptor.GetProperties(grid.SelectedObject)[property].SetValue(grid.SelectedObject, value);
                typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", ANY).Invoke(grid, new object[] { new PropertyValueChangedEventArgs(null, null) });
            });
        }

        public MainControlForm<PropertyGrid> Settings { get { return Get<MainControlForm<PropertyGrid>>("mSettingsDialog"); } }

        /// <summary>Answers the next message box the window shows (Mono shows it as a form).</summary>
        public void Answer(DialogResult result)
        {
            Ui(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form box = MessageBoxes().FirstOrDefault();
                    if (box != null)
                    {
                        timer.Dispose();
                        box.DialogResult = result;
                    }
                };
                timer.Start();
            });
        }

        /// <summary>The open message boxes (Mono shows them as forms).</summary>
        public static Form[] MessageBoxes()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray();
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int waited = 0; waited < 10000; waited += 50)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            try
            {
                // Operations left running would report to the window after it has gone.
                Ui(() => Form.CommHandler.ClearAllOperations());
                for (int quiet = 0; quiet < 3; quiet++)
                {
                    Thread.Sleep(100);
                    if (Ui(() => MessageBoxes().Select(box => box.DialogResult = DialogResult.OK).Count()) > 0)
                        quiet = 0;
                }
                Ui(() => Form.Close());
            }
            catch (Exception)
            {
            }
            mThread.Join(10000);
            if (mExeConfigText == null)
                File.Delete(mExeConfig);
            else
                File.WriteAllText(mExeConfig, mExeConfigText);
            if (mMacrosText == null)
                File.Delete(mMacrosFile);
            else
                File.WriteAllText(mMacrosFile, mMacrosText);
            Directory.Delete(Folder, true);
        }
    }
}
