namespace Veldelor.RtuTerminal.Controls
{
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.RtuTerminal.Comm.RtuFolders;
    using Veldelor.RtuTerminal.Controls.Browsing;
    using System.Diagnostics;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;

    using Veldelor.Technology;
    using Veldelor.Technology.UI;

    /// <summary>
    /// The main user interface.
    /// </summary>
    public class TerminalMain : Form
    {
        #region Public Constants

        /// <summary>
        /// The operations form caption.
        /// </summary>
        public const string OPERATIONS_FORM_CAPTION = "Operations";

        /// <summary>
        /// Default filename for a saved configuration.
        /// </summary>
        public const string DEFAULT_CONFIGURATION_FILE = "config.rtc";

        /// <summary>
        /// Text shown when asking to replace a filter with a default one.
        /// </summary>
        public const string REPLACE_PROTOCOL_WITH_DEFAULT
            = "Replace the current protocol configuration with an unconfigured {0} connection?";

        /// <summary>
        /// File filter for configuration files.
        /// </summary>
        public const string CONFIGURATION_FILTER = "Configuration files (.rtc)|*.rtc";

        /// <summary>
        /// File filter for macro files.
        /// </summary>
        public const string MACRO_EXPIMP_FILTER = "Macros files (.rtm)|*.rtm";

        /// <summary>
        /// The text shown when directory info access is requested and the current directory is not set. 
        /// </summary>
        public const string NO_CURRENT_DIR_ERROR = "No current directory chosen.";

        /// <summary>
        /// The text shown when a hardware-filter related operatoin is requested and the hardware filters go offline.
        /// </summary>
        public const string ONLINE_HARDWARE_WARNING = "Hardware filters online. Close first?";

        /// <summary>
        /// Text shown when a <see cref="ConnectionException"/> is thrown.
        /// </summary>
        public const string CONNECTION_ERROR = "Hardware error: {0} on {1}.";

        /// <summary>
        /// Text shown when a general exception is thrown.
        /// </summary>
        public const string UNKNOWN_ERROR = "Unknown error: {0}.";

        #endregion

        #region Private Fields

        /// <summary>
        /// Action when copy ctrl is used.
        /// </summary>
        private Action mActionCopy;

        /// <summary>
        /// Action when new folder ctrl is used.
        /// </summary>
        private Action mActionNewFolder;

        /// <summary>
        /// Action when delete ctrl is used.
        /// </summary>
        private Action mActionDelete;

        /// <summary>
        /// Action when refresh ctrl is used.
        /// </summary>
        private Action mActionRefreshView;

        /// <summary>
        /// Action when rename ctrl is used.
        /// </summary>
        private Action mActionRename;

        /// <summary>
        /// Action when select all ctrl is used.
        /// </summary>
        private Action mActionSelectAllFiles;

        /// <summary>
        /// Action when deselect all ctrl is used.
        /// </summary>
        private Action mActionDeselectAllFiles;

        /// <summary>
        /// Form reference for the operations indicator dialog.
        /// </summary>
        private MainControlForm<FilterOperationsViewer> mOperationsDialog;

        /// <summary>
        /// Form reference for the file browsers dialog.
        /// </summary>
        private MainControlForm<PropertyGrid> mSettingsDialog;

        /// <summary>
        /// Macro editor dialog.
        /// </summary>
        private MacrosEditor mMacrosEditor;

        /// <summary>
        /// Variable to store the file browser which was last focused.
        /// </summary>
        private FileBrowser mLastFocusedFileBrowser;

        /// <summary>
        /// Variable where the online state of the communication handler is stored.
        /// </summary>
        private bool mOnline;

        /// <summary>
        /// Variable to store the configuration file path.
        /// </summary>
        private string mConfigPath;

        /// <summary>
        /// Active filter dialog window.
        /// </summary>
        private ActiveFilters mFiltersDialog;

        /// <summary>
        /// Reference to the tracer filter.
        /// </summary>
        private TracerFilter mTracer;

        /// <summary>
        /// Reference to the extra information appender filter.
        /// </summary>
        private ExtraInfoFilter mExtraInfo;

        /// <summary>
        /// The lock object.
        /// </summary>
        private object mLockObj;

        /// <summary>
        /// The redirect readers.
        /// </summary>
        private Stack<StreamReader> mRedirectReaders;

        /// <summary>
        /// The thread that runs redirection.
        /// </summary>
        private Thread mRedirectThread;

        #endregion

        #region Designer Fields

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.MenuStrip mnsMain;
        private System.Windows.Forms.ToolStripMenuItem mnuFile;
        private System.Windows.Forms.ToolStripMenuItem mnuClose;
        private System.Windows.Forms.ToolStripMenuItem mnuEdit;
        private System.Windows.Forms.ToolStrip tsMain;
        private System.Windows.Forms.TabControl tcModes;
        private System.Windows.Forms.TabPage tbText;
        private System.Windows.Forms.TabPage tbFiles;
        private System.Windows.Forms.SplitContainer scPcFiles;
        private Veldelor.RtuTerminal.Controls.Browsing.FileBrowser fbPC;
        private Veldelor.RtuTerminal.Controls.Browsing.FileBrowser fbRTU;
        private System.Windows.Forms.ToolStripButton tsbOnline;
        private System.Windows.Forms.ContextMenuStrip cmsRTU;
        private System.Windows.Forms.ToolStripMenuItem tsmCreateRTUDirectory;
        private System.Windows.Forms.ToolStripTextBox tstRtuDirectoryName;
        private System.Windows.Forms.ToolStripMenuItem tsmRtuCreateDirectory;
        private System.Windows.Forms.ToolStripButton tsbOperations;
        private System.Windows.Forms.ToolStripMenuItem mnuPreferences;
        private System.Windows.Forms.ToolStripMenuItem mnuSaveConfig;
        private System.Windows.Forms.ToolStripMenuItem mnuOpenConfig;
        private System.Windows.Forms.ToolStripMenuItem mnuDefaults;
        private System.Windows.Forms.ToolStripMenuItem mnuOperations;
        private System.Windows.Forms.ToolStripMenuItem mnuRecOperations;
        private System.Windows.Forms.ToolStripMenuItem mnuDefaultAppearance;
        private System.Windows.Forms.ToolStripMenuItem mnuDefaultAll;
        private System.Windows.Forms.ToolStripMenuItem mnuAppearance;
        private System.Windows.Forms.SplitContainer scCommander;
        private System.Windows.Forms.ToolStrip tsCommands;
        private System.Windows.Forms.ToolStripButton btnCopy;
        private System.Windows.Forms.ToolStripButton btnNewFolder;
        private System.Windows.Forms.ToolStripButton btnDeleteFile;
        private System.Windows.Forms.ToolStripButton btnRefreshFB;
        private System.Windows.Forms.ToolStripButton btnRename;
        private System.Windows.Forms.ToolStripMenuItem mnuCopy;
        private System.Windows.Forms.ToolStripMenuItem mnuPaste;
        private System.Windows.Forms.ToolStripMenuItem mnuTools;
        private System.Windows.Forms.ToolStripSeparator tssPreferences;
        private System.Windows.Forms.ToolStripSeparator tssHardware;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem mnuResetToSerial;
        private System.Windows.Forms.ToolStripMenuItem mnuResetToTcp;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.SplitContainer scGUI;
        private System.Windows.Forms.FlowLayoutPanel pnlHardware;
        private System.Windows.Forms.ToolStripButton btnTrace;
        private System.Windows.Forms.ToolStripMenuItem mnuMacros;
        private System.Windows.Forms.ToolStripMenuItem mnuMacrosEdit;
        private System.Windows.Forms.ToolStripSeparator tssMacrosTop;
        private System.Windows.Forms.ToolStripSeparator tssMacrosBottom;
        private System.Windows.Forms.ToolStripMenuItem mnuMacrosExport;
        private System.Windows.Forms.ToolStripMenuItem mnuMacrosImport;
        private System.Windows.Forms.ToolStripSeparator tssMRUFiles;
        private System.Windows.Forms.ToolStripMenuItem mnuHelp;
        private System.Windows.Forms.ToolStripMenuItem mnuAbout;
        private System.Windows.Forms.ToolStripMenuItem mnuManual;
        private System.Windows.Forms.ToolStripButton tsbSelectAllFiles;
        private Veldelor.RtuTerminal.Controls.Terminal mTerminal;
        private System.Windows.Forms.ToolStripButton btnExtraInfo;
        private System.Windows.Forms.ToolStripMenuItem mnuExtraInfoConfig;
        private System.Windows.Forms.ToolStripMenuItem mnuHardwareTemplate;
        private System.Windows.Forms.ToolStripButton btnActivateSpecialCommands;

        #endregion

        #region Public Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalMain"/> class.
        /// </summary>
        public TerminalMain()
            : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalMain"/> class.
        /// </summary>
        /// <param name="connectAll">
        /// Value that determines if all filters with connections are to be connected.
        /// </param>
        public TerminalMain(bool connectAll)
        {
            // The order here matters. The filter chain must exist before the terminal filter and
            // the dialogs are used. LoadConfiguration must come after InitializeDialogs, because
            // it sets Online and rebuilds the connection views that those parts depend on.
            this.InitializeComponent();

            this.Macros = new List<Macro>();

            // Have to create handle since setting the font creates it.
            this.CreateHandle();

            // The encoding is set before the terminal control is configured, and it is copied to
            // the terminal a few lines below. Afterwards it is only read, for example by the
            // rename command.
            this.TextEncoding = Encoding.ASCII;

            // This first handler is a placeholder. LoadConfiguration replaces it with the loaded
            // one, or ResetConfiguration replaces it with a new one. The events wired here are
            // attached to this instance only.
            this.CommHandler = new CommunicationsHandler();

            this.SetCommHandlerEvents();

            this.InitializeFilters();

            this.mTerminal.TextEncoding = this.TextEncoding;
            this.mTerminal.Dock = DockStyle.Fill;

            this.tbText.Controls.Add(this.mTerminal);

            // Set up event for required refreshing of PC dir.
            this.fbPC.DirectoryNeeded += new EventHandler<ValueEventArgs<string>>(this.fbPC_DirectoryNeeded);
            this.fbPC.DirectoryDoubleClicked += new EventHandler<ValueEventArgs<string>>(this.fbPC_DirectoryDoubleClicked);

            // Set up event for requested opening of RTU dir.
            this.fbRTU.DirectoryDoubleClicked += new EventHandler<ValueEventArgs<string>>(this.fbRTU_DirectoryDoubleClicked);

            // Set up event for required refreshing of RTU dir.
            this.fbRTU.DirectoryNeeded += new EventHandler<ValueEventArgs<string>>(this.fbRTU_DirectoryNeeded);

            // Abuse of OpenExeConfig, local variables have their uses too.
            System.Configuration.Configuration config = ConfigurationManager
                .OpenExeConfiguration(ConfigurationUserLevel.None);

            // The app.config key is created if it is missing. Otherwise the indexer on the next
            // line returns null, and reading Value would throw. An empty value makes ConfigPath
            // fall back to DEFAULT_CONFIGURATION_FILE.
            this.EnsureAppConfig(config.AppSettings.Settings);

            // Set the default config path.
            this.ConfigPath = config.AppSettings.Settings["latestConfigPath"].Value;

            this.InitializeDialogs();

            // Setting this property also binds the file command actions and the F-key handlers to
            // the RTU pane. Without it, the actions would be null until a pane first receives
            // focus.
            this.LastFocusedFileBrowser = this.fbRTU;

            // Register event for terminal refocusing.
            this.tcModes.SelectedIndexChanged += new EventHandler(this.tcModes_SelectedIndexChanged);

            // Register event for first focus.
            this.Shown += new EventHandler(this.Main_Shown);

            // connectAll is passed through to the Online state after the configuration loads.
            // Passing false keeps every connection filter disconnected at startup.
            this.LoadConfiguration(connectAll);
            
            this.RefreshTerminalConfiguration();

            this.RefreshMacros();

            // Operations run automatically only after loading, so transfers queued during startup
            // are not started against a half-built configuration.
            this.CommHandler.AutomaticallyRunOperations = true;
            this.mFiltersDialog.UpdateFilters(this.mTerminal.TerminalFilter);
            this.InitializeFileBrowsers();

            // The pane is cleared last so that output produced while loading and connecting does
            // not stay visible.
            this.mTerminal.Pane.Clear();
        }

        /// <summary>
        /// Create the config settings in app.config.
        /// </summary>
        /// <param name="config">
        /// The configuration.
        /// </param>
        private void EnsureAppConfig(KeyValueConfigurationCollection config)
        {
            // Adding the key changes only the in-memory collection. It reaches the file only when
            // the caller saves the configuration, which SaveConfiguration does.
            if (!config.AllKeys.Contains("latestConfigPath"))
            {
                config.Add("latestConfigPath", string.Empty);
            }
        }

        /// <summary>
        /// Initializes dialogs such as <see cref="mOperationsDialog"/>.
        /// </summary>
        private void InitializeDialogs()
        {
            var opsViewer = new FilterOperationsViewer();
            this.mOperationsDialog = new MainControlForm<FilterOperationsViewer>(opsViewer);
            opsViewer.Location = new Point(0, 0);
            this.mOperationsDialog.SetControls(false, false, true);
            this.mOperationsDialog.Text = OPERATIONS_FORM_CAPTION;
            this.mOperationsDialog.FormClosing += new FormClosingEventHandler(this.PersistentDialog_FormClosing);

            var settings = new PropertyGrid();
            settings.Size = new Size(350, 400);
            settings.PropertyValueChanged += new PropertyValueChangedEventHandler(this.SettingsEditor_PropertyValueChanged);
            settings.Location = new Point(0, 15);

            var label = new Label();
            label.Text = "Click in a box to change the value";
            label.AutoSize = true;

            this.mSettingsDialog = new MainControlForm<PropertyGrid>(settings);
            this.mSettingsDialog.ControlPanel.Controls.Add(settings);
            this.mSettingsDialog.ControlPanel.Controls.Add(label);
            this.mSettingsDialog.Text = string.Empty;
            this.mSettingsDialog.FormClosing += new FormClosingEventHandler(this.PersistentDialog_FormClosing);
            this.mSettingsDialog.FormClosing += new FormClosingEventHandler(this.mSettingsDialog_FormClosing);
            this.mSettingsDialog.SetControls(false, false, true);
            this.mSettingsDialog.MainControlDockStyle = DockStyle.None;
            this.mSettingsDialog.MainControl = settings;
            settings.Top = label.Height;

            this.mMacrosEditor = new MacrosEditor();
            this.mMacrosEditor.FormClosing += new FormClosingEventHandler(this.mMacrosEditor_FormClosing);
            this.mMacrosEditor.FormClosing += new FormClosingEventHandler(this.PersistentDialog_FormClosing);

            // The field starts as false, so this assignment runs OnOnlineChanged and tries to
            // connect every filter in the handler that exists at this point. It also checks the
            // online button.
            this.Online = true;
        }

        /// <summary>
        /// Initialization of the macros shotcuts etc.
        /// </summary>
        private void InitializeTools()
        {
        }

        #endregion

        #region Macro Methods

        /// <summary>
        /// Imports macros.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="replace">
        /// The replace.
        /// </param>
        private void ImportMacros(string fileName, bool replace)
        {
            if (replace)
            {
                this.Macros.Clear();
            }

            this.Macros.AddRange(this.LoadMacros(fileName));
            this.RefreshMacros();
        }

        /// <summary>
        /// Refreshes macros in menu items.
        /// </summary>
        private void RefreshMRUMacrosMenu()
        {
            var menuItems = this.mnuMacros.DropDownItems.OfType<ToolStripItem>();
            // Items are removed from the end until the MRU separator is last. This relies on
            // tssMRUFiles always being in the menu; if it were gone, the loop would empty the menu
            // and Last would throw. Recently used macro file items must therefore always be placed
            // after that separator.
            while (menuItems.Last() != this.tssMRUFiles)
            {
                this.mnuMacros.DropDownItems.Remove(menuItems.Last());
            }

            foreach (string fileName in this.Terminal.MRUMacroFiles)
            {
                var menuItem = new ToolStripMenuItem(Path.GetFileName(fileName));
                menuItem.Tag = fileName;
                menuItem.Click += this.MacrosFile_Click;
                this.mnuMacros.DropDownItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Takes over the edited macros when the macro editor closes.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mMacrosEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This runs on every close, including the hide done by PersistentDialog_FormClosing,
            // and before it, so the save there holds the edited macros. The editor's list (its own
            // copy; see mnuMacrosEdit_Click) replaces the current macros each time.
            this.Macros.Clear();
            this.Macros.AddRange(((MacrosEditor)sender).Macros);
            this.RefreshMacros();
        }

        /// <summary>
        /// Rebuilds the macro menu items between the macro separators.
        /// </summary>
        private void RefreshMacros()
        {
            // Everything strictly between the two macro separators is macro items. Rebuilding
            // removes bottom minus top minus one items from just below the top separator. For
            // example, with top at 1 and bottom at 5, three items are removed, each time at index
            // 2.
            int topIndex = this.mnuMacros.DropDownItems.IndexOf(this.tssMacrosTop);
            int bottomIndex = this.mnuMacros.DropDownItems.IndexOf(this.tssMacrosBottom);
            int removeCount = bottomIndex - topIndex - 1;
            for (int i = 0; i < removeCount; i++)
            {
                this.mnuMacros.DropDownItems.RemoveAt(topIndex + 1);
            }

            foreach (Macro macro in this.Macros)
            {
                var menuItem = new ToolStripMenuItem(macro.Name);
                menuItem.Tag = macro;
                menuItem.ShowShortcutKeys = true;
                // Shortcut keys work only while the item is in the menu. Rebuilding replaces them,
                // so a shortcut removed in the editor stops working here.
                menuItem.ShortcutKeys = macro.Shortcut;
                menuItem.Click += this.mnuMacro_Click;
                // Each macro is inserted just below the top separator, so the menu lists macros in
                // reverse list order.
                this.mnuMacros.DropDownItems.Insert(topIndex + 1, menuItem);
            }

            this.RefreshMRUMacrosMenu();
        }

        /// <summary>
        /// Sends the command of a macro menu item to the terminal.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuMacro_Click(object sender, EventArgs e)
        {
            var macro = (Macro)((ToolStripMenuItem)sender).Tag;
            // A macro flagged for the command handler switches special handling on before sending.
            // Switching is skipped if the terminal has no handler; see
            // btnActivateSpecialCommands_CheckedChanged.
            if (macro.UseCommandHandler)
            {
                this.btnActivateSpecialCommands.Checked = true;
            }

            // A carriage return is appended to every macro command, so stored commands must not
            // already end with one.
            this.mTerminal.SendText(macro.Command + "\r");
        }

        /// <summary>
        /// Imports the macros of a recently used macro file, replacing the current ones.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void MacrosFile_Click(object sender, EventArgs e)
        {
            this.ImportMacros((string)((ToolStripItem)sender).Tag, true);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current macros.
        /// </summary>
        public List<Macro> Macros { get; private set; }

        /// <summary>
        /// Gets or sets the last focused file browser.
        /// </summary>
        private FileBrowser LastFocusedFileBrowser
        {
            get
            {
                return this.mLastFocusedFileBrowser;
            }

            set
            {
                this.mLastFocusedFileBrowser = value;
                this.RefreshLastFocusedFileBrowser();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the filters are online.
        /// </summary>
        public bool Online
        {
            get
            {
                return this.mOnline;
            }

            set
            {
                // The setter does nothing when the value has not changed. This matters because
                // setting tsbOnline.Checked raises CheckedChanged, which sets this property again.
                // The guard stops that loop after one round.
                if (this.mOnline != value)
                {
                    this.mOnline = value;
                    this.OnOnlineChanged();

                    this.tsbOnline.Checked = this.mOnline;
                }
            }
        }

        /// <summary>
        /// Gets or sets the path to the configuration file.
        /// </summary>
        public string ConfigPath
        {
            get
            {
                return this.mConfigPath;
            }

            private set
            {
                // A null or empty value is replaced with the default file name, and the setter
                // runs again so that the name is resolved against the executable's folder.
                if (string.IsNullOrEmpty(value))
                {
                    this.ConfigPath = DEFAULT_CONFIGURATION_FILE;
                    return;
                }

                // A relative name is taken relative to the executable's folder, not the process
                // working directory. For example, "config.rtc" becomes "<exe folder>\config.rtc".
                if (Path.IsPathRooted(value))
                {
                    this.mConfigPath = value;
                }
                else
                {
                    this.mConfigPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), value);
                }
            }
        }

        /// <summary>
        /// Gets the terminal settings.
        /// </summary>
        public TerminalConfig Terminal { get; private set; }

        /// <summary>
        /// Gets or sets the color of DirectoryColor.
        /// </summary>
        public Color DirectoryColor { get; set; }

        /// <summary>
        /// Gets or sets the color of FileColor.
        /// </summary>
        public Color FileColor { get; set; }

        /// <summary>
        /// Gets the text encoding used in text communication.
        /// </summary>
        public Encoding TextEncoding { get; private set; }

        /// <summary>
        /// Gets or sets the communications dataplane.
        /// </summary>
        public CommunicationsHandler CommHandler { get; set; }
        #endregion

        #region Event Handling

        /// <summary>
        /// The m settings dialog_ form closed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mSettingsDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This check runs as well as the persistent-dialog handler. Connection filters edited
            // in the grid were disconnected by EditFilter, so closing the dialog reconnects them.
            // A TCP connection also copies its host to the TFTP host that file transfers use.
            object obj = this.mSettingsDialog.MainControl.SelectedObject;
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (obj is ConnectionFilter)
                {
                    ((ConnectionFilter)this.mSettingsDialog.MainControl.SelectedObject).Connect();
                }

                if (obj is TcpComm)
                {
                    this.Terminal.TFTPHost = ((TcpComm)obj).Host;
                }
            }
        }

        /// <summary>
        /// Event handler for the first time Terminal 
        /// is shown, and its tab trigged a reset of its focus.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Main_Shown(object sender, EventArgs e)
        {
            this.tcModes_SelectedIndexChanged(this.tcModes, null);
        }

        /// <summary>
        /// Event handler for changed tab, triggers focus on tbText.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tcModes_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.tcModes.SelectedTab == this.tbText)
            {
                this.mTerminal.Focus();
            }
        }

        /// <summary>
        /// Handles file drop event on the microtape RTU table.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbRTU_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // add operations
                var ops = new List<OperationFilter>();

                string appendDirName = this.GetAppendDirectoryName(this.fbRTU, true);
                foreach (string path in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    // Dropped items are sent under their short 8.3 names into the RTU folder. For
                    // example, "C:\Data\LongName.txt" becomes "<folder>\LONGNA~1.TXT"; a folder
                    // goes to the RTU folder itself, as DosDirectorySender appends its name. Paths
                    // that are neither a file nor a directory are skipped.
                    string shortFile = PathConversion.GetPathShortName(path);
                    string destFile = appendDirName + Path.GetFileName(shortFile);

                    // filters should only need the file name itself.
                    if (File.Exists(path))
                    {
                        ops.Add(this.CreateFileSender(path, destFile));
                    }
                    else if (Directory.Exists(path))
                    {
                        ops.Add(this.CreateCopyDirectory(path, appendDirName));
                    }
                }

                // All dropped items are queued together and the listing comes after them. Unlike
                // the Copy command, this does not call DoOperations itself.
                this.CommHandler.EnqueueOperations(ops);
                this.EnqueueFolderBrowser();
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR, 
                    string.Empty, 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles drag over event on the RTU file browser.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbRTU_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Re-resolves command shortcut buttons when file browser focus
        /// shifts.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fb_Enter(object sender, EventArgs e)
        {
            this.LastFocusedFileBrowser = (FileBrowser)sender;
        }

        /// <summary>
        /// Shows the terminals about box.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuAbout_Click(object sender, EventArgs e)
        {
            var aboutBox = new AboutBoxMain();
            aboutBox.Show();
        }

        /// <summary>
        /// The fb pc_ directory needed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbPC_BeforeListPaths(object sender, EventArgs e)
        {
            this.fbPC.SetSelectablePaths(Directory.GetLogicalDrives());
        }

        /// <summary>
        /// Handles help menu item click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuManual_Click(object sender, EventArgs e)
        {
            Help.ShowHelp(this, "Terminal.chm", HelpNavigator.TableOfContents);
        }

        /// <summary>
        /// Event handler for trace button.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnTrace_Click(object sender, EventArgs e)
        {
            TracerFilter tracer = this.mTracer;
            if (this.btnTrace.Checked)
            {
                try
                {
                    tracer.Connect();
                }
                catch (ArgumentException)
                {
                    MessageBox.Show(
                        "File path incorrectly specified.\r\nSet the trace target in Terminal settings.",
                        "File I/O",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    this.mnuAppearance.PerformClick();
                    this.btnTrace.Checked = false;
                }
                catch (IOException)
                {
                    MessageBox.Show(
                        "Error opening trace file.\r\nSet the trace target in Terminal settings.",
                        "File I/O",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    this.btnTrace.Checked = false;
                }
            }
            else
            {
                tracer.Disconnect();
            }
        }

        /// <summary>
        /// Event handler for macros manager.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuMacrosEdit_Click(object sender, EventArgs e)
        {
            // The editor gets the same list instance, not a copy. When the form closes, Clear
            // followed by AddRange on that same instance would empty it, unless the editor assigns
            // its own list.
            this.mMacrosEditor.Macros = this.Macros;
            this.mMacrosEditor.Show();
        }

        /// <summary>
        /// Event handler for macros export.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuMacrosExport_Click(object sender, EventArgs e)
        {
            var saveDialog = new SaveFileDialog();
            saveDialog.Filter = MACRO_EXPIMP_FILTER;
            saveDialog.OverwritePrompt = true;
            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                this.SaveMacros(this.Macros, saveDialog.FileName);
                this.Terminal.AddMacroFile(saveDialog.FileName);
            }

            this.RefreshMRUMacrosMenu();
        }

        /// <summary>
        /// Event handler for macros import.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuMacrosImport_Click(object sender, EventArgs e)
        {
            var openDialog = new OpenFileDialog();
            openDialog.Filter = MACRO_EXPIMP_FILTER;
            if (openDialog.ShowDialog() == DialogResult.OK)
            {
                DialogResult replaceResult = MessageBox.Show(
                    "Replace existing macros?",
                    "Import",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                
                switch (replaceResult)
                {
                    case DialogResult.Yes:
                    case DialogResult.No:
                        // Cancel skips the import, but the macro menu is still rebuilt.
                        this.ImportMacros(openDialog.FileName, replaceResult == DialogResult.Yes);
                        this.Terminal.AddMacroFile(openDialog.FileName);
                        break;
                }
            }

            this.RefreshMacros();
        }

        /// <summary>
        /// Event handler for the load-custom dropdown on preferences.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuPreferences_DropDownOpening(object sender, EventArgs e)
        {
            int hwSeparatorIndex = this.mnuPreferences.DropDownItems.IndexOf(this.tssPreferences);
            // Items between the two separators are removed first. Then one item is added per
            // connection filter, each inserted just above the hardware separator, so the list
            // keeps the handler's order.
            while (this.mnuPreferences.DropDownItems[hwSeparatorIndex + 1] != this.tssHardware)
            {
                this.mnuPreferences.DropDownItems.RemoveAt(hwSeparatorIndex + 1);
            }

            foreach (ConnectionFilter connection in this.CommHandler.Filters.OfType<ConnectionFilter>())
            {
                var item = new ToolStripMenuItem(connection.ToString());
                item.Tag = connection;
                item.Click += this.mnuConnectionFilter_Click;
                item.Image = this.mnuHardwareTemplate.Image;
                this.mnuPreferences.DropDownItems.Insert(this.mnuPreferences.DropDownItems.IndexOf(this.tssHardware), item);
            }
        }

        /// <summary>
        /// Event handler for preferences list menu items.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuConnectionFilter_Click(object sender, EventArgs e)
        {
            var filter = (Filter)((ToolStripMenuItem)sender).Tag;
            this.EditFilter(filter);
        }

        /// <summary>
        /// Handles change events for the online button.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbOnline_CheckedChanged(object sender, EventArgs e)
        {
            this.Online = this.tsbOnline.Checked;
        }

        /// <summary>
        /// Handles Default protocol reset serial menu clicks.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuResetToSerial_Click(object sender, EventArgs e)
        {
            DialogResult dResult = MessageBox.Show(
                "Replace the current protocol configuration with the default serial one?",
                "Default protocol",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (dResult == DialogResult.Yes)
            {
                this.ReplaceDefaultFilterConfiguration(new SerialComm(new SerialPort()));
            }

            // Focus is moved away from the menu after the reply, whatever answer was given.
            this.tbText.Focus();
        }

        /// <summary>
        /// Handles main menu open config click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuOpenConfig_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = CONFIGURATION_FILTER;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Opening a configuration reconnects all connections. The old configuration is not
                // saved first.
                this.ConfigPath = dialog.FileName;
                this.LoadConfiguration(true);
            }
        }

        /// <summary>
        /// Handles main menu save config As click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuSaveConfig_Click(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.FileName = this.ConfigPath;
            dialog.AddExtension = true;
            // The default extension differs from the .rtc filter. A name typed without an
            // extension and saved under the .rtc filter takes ".rtc" from that filter.
            dialog.DefaultExt = ".xml";
            dialog.Filter = CONFIGURATION_FILTER;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.ConfigPath = dialog.FileName;
                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Handles main menu reset all click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuDefaultAll_Click(object sender, EventArgs e)
        {
            this.ResetConfiguration();
            this.RefreshTerminalConfiguration();
        }

        /// <summary>
        /// Handles reset appearance click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuDefaultAppearance_Click(object sender, EventArgs e)
        {
            this.Terminal.ResetToDefault();
            this.RefreshTerminalConfiguration();
        }

        /// <summary>
        /// Applies terminal defined fonts to controls in Terminal window.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        private void fontDialog_Apply(object sender)
        {
            this.mTerminal.Font = ((FontDialog)sender).Font;
        }

        /// <summary>
        /// Handles operation inspector toolbar click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbOperations_Click(object sender, EventArgs e)
        {
            this.mOperationsDialog.Show();
        }

        /// <summary>
        /// Handles main menu command copy click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuCopy_Click(object sender, EventArgs e)
        {
            string selectedText = this.mTerminal.SelectedText;
            if (selectedText.Length > 0)
            {
                // The selection is copied as Unicode text, whatever encoding the terminal uses.
                Clipboard.SetText(selectedText, TextDataFormat.UnicodeText);
            }
        }

        /// <summary>
        /// Handles main menu command paste click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuPaste_Click(object sender, EventArgs e)
        {
            if (Clipboard.ContainsText())
            {
                this.mTerminal.Paste(Clipboard.GetText());
            }
        }

        /// <summary>
        /// Handles default protocol reset telnet menu clicks.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuResetToTelnet_Click(object sender, EventArgs e)
        {
            DialogResult dResult = MessageBox.Show(
                "Replace the current protocol configuration with an unconfigured TCP connection?",
                "Default protocol",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (dResult == DialogResult.Yes)
            {
                this.ReplaceDefaultFilterConfiguration(new TcpComm());
            }
        }        

        /// <summary>
        /// Event handler for CloseReason.UserClosing message on managed dialogs.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void PersistentDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // User closes are turned into hides, so these dialogs keep their state and can be
            // shown again. The configuration is saved at that point. Other close reasons, such as
            // the application shutting down, let the form really close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                ((Form)sender).Hide();
                try
                {
                    // Only IOException is caught. Other save failures, such as a
                    // ConfigurationErrorsException, propagate out of the closing event.
                    this.SaveConfiguration();
                }
                catch (IOException)
                {
                    // Don't care exception handling. plx.
                }

                this.Focus();
            }
        }

        /// <summary>
        /// Event handler for image settings changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void SettingsEditor_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            var grid = (PropertyGrid)sender;
            if (grid.SelectedObject is TerminalConfig)
            {
                this.RefreshTerminalConfiguration();
            }
        }

        /// <summary>
        /// The mnu close_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The mnu appearance_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuAppearance_Click(object sender, EventArgs e)
        {
            this.ShowSettingsDialog(this.Terminal, "Terminal");
        }

        /// <summary>
        /// Event handler for preview key downs.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The file shortcuts apply only on the Files tab. They call whichever actions
            // RefreshLastFocusedFileBrowser bound for the pane that last had focus. In the no-pane
            // case, the rename and select actions are left as they were.
            if (this.tcModes.SelectedTab == this.tbFiles)
            {
                switch (e.KeyData)
                {
                    case Keys.F5:
                        this.mActionCopy();
                        break;
                    case Keys.F7:
                        this.mActionNewFolder();
                        break;
                    case Keys.F8:
                        this.mActionDelete();
                        break;
                    case Keys.Control | Keys.R:
                        this.mActionRefreshView();
                        break;
                    case Keys.Shift | Keys.F6:
                        this.mActionRename();
                        break;
                    case Keys.Tab:
                        if (this.LastFocusedFileBrowser == this.fbPC)
                        {
                            this.fbRTU.Focus();
                        }
                        else
                        {
                            this.fbPC.Focus();
                        }

                        e.Handled = true;
                        break;

                    case Keys.Add:
                        this.mActionSelectAllFiles();
                        break;
                    case Keys.Subtract:
                        this.mActionDeselectAllFiles();
                        break;
                    case Keys.Left | Keys.Control:

                        this.fbPC.Focus();
                        this.fbPC.FocusFileBrowser();
                        e.Handled = true;
                        break;
                    case Keys.Right | Keys.Control:
                        this.fbRTU.Focus();
                        this.fbRTU.FocusFileBrowser();
                        e.Handled = true;
                        break;
                }
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Resolves what to do when the online state of the communications handler changes.
        /// </summary>
        private void OnOnlineChanged()
        {
            if (this.Online)
            {
                this.CommHandler.ConnectAllFilters();
            }
            else
            {
                this.CommHandler.DisconnectAllFilters();
            }
        }

        /// <summary>
        /// Handles start focus.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnShown(EventArgs e)
        {
            this.mTerminal.Focus();
            base.OnShown(e);
        }

        /// <summary>
        /// Raises the <see cref="Form.Closing"/> event.
        /// </summary>
        /// <param name="e">
        /// The <see cref="CancelEventArgs"/> instance containing the event data.
        /// </param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A failed save lets the user cancel the close. Only IOException is offered this
            // choice.
            try
            {
                this.SaveConfiguration();
            }
            catch (IOException err)
            {
                Trace.WriteLine(err.Message);
                DialogResult dres = MessageBox.Show(
                    "Error while saving configuration\r\nContinue close?", 
                    "Close", 
                    MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Warning);
                if (dres == DialogResult.No)
                {
                    e.Cancel = true;
                }
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Raises the <see cref="Form.Closed"/> event.
        /// </summary>
        /// <param name="e">
        /// The <see cref="EventArgs"/> instance containing the event data.
        /// </param>
        protected override void OnClosed(EventArgs e)
        {
            // Application.Exit closes the other forms, including the hidden persistent dialogs,
            // which otherwise could keep the message loop running.
            Application.Exit();
            base.OnClosed(e);
        }

        /// <summary>
        /// The create new folder dialog.
        /// </summary>
        /// <returns>
        /// The <see cref="TextBoxDialog"/>.
        /// </returns>
        private static TextBoxDialog CreateNewFolderDialog()
        {
            return new TextBoxDialog { Text = "New folder", Caption = "Folder name" };
        }

        /// <summary>
        /// Processes action keys.
        /// </summary>
        /// <param name="msg">
        /// The msg.
        /// </param>
        /// <param name="keyData">
        /// The key data.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tab is taken here so that focus cycles between the two panes. Without this, the
            // usual focus order would move into other controls. If the focused pane's list lacks
            // focus, the first Tab only focuses that list.
            if (keyData == Keys.Tab && this.tcModes.SelectedTab == this.tbFiles)
            {
                if (this.LastFocusedFileBrowser.FileBrowserFocused)
                {
                    if (this.LastFocusedFileBrowser == this.fbPC)
                    {
                        this.fbRTU.Focus();
                        this.fbRTU.FocusFileBrowser();
                    }
                    else
                    {
                        this.fbPC.Focus();
                        this.fbPC.FocusFileBrowser();
                    }
                }
                else
                {
                    this.LastFocusedFileBrowser.FocusFileBrowser();
                }

                return true;
            }

            // This shortcut flips the command handling button but does not report the key as
            // handled, so the base processing still sees the key.
            if (keyData == (Keys.Control | Keys.Alt | Keys.A))
            {
                this.btnActivateSpecialCommands.Checked = !this.btnActivateSpecialCommands.Checked;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The tsb extra info_ check state changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbExtraInfo_CheckStateChanged(object sender, EventArgs e)
        {
            if (this.btnExtraInfo.Checked)
            {
                this.mExtraInfo.Active = true;
            }
            else
            {
                this.mExtraInfo.Active = false;
            }
        }

        /// <summary>
        /// The mnu extra info config_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void mnuExtraInfoConfig_Click(object sender, EventArgs e)
        {
            this.ShowSettingsDialog(this.mExtraInfo, "Information appender");
        }

        /// <summary>
        /// The show settings dialog.
        /// </summary>
        /// <param name="obj">
        /// The obj.
        /// </param>
        /// <param name="text">
        /// The text.
        /// </param>
        private void ShowSettingsDialog(object obj, string text)
        {
            this.mSettingsDialog.MainControl.SelectedObject = obj;
            this.mSettingsDialog.Text = text;
            this.mSettingsDialog.ShowInTaskbar = false;
            // A form shown with an owner stays in OpenForms while hidden, so a later call re-shows
            // and focuses it. The owner is passed only the first time.
            if (Application.OpenForms.OfType<Form>().Contains(this.mSettingsDialog))
            {
                this.mSettingsDialog.Show();
                this.mSettingsDialog.Focus();
            }
            else
            {
                this.mSettingsDialog.Show(this);
            }
        }

        /// <summary>
        /// The btn activate special commands_ checked changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnActivateSpecialCommands_CheckedChanged(object sender, EventArgs e)
        {
            // Special handling needs a command handler. Without one, the button is forced back to
            // unchecked, and that raises this handler again with Checked false.
            if (this.mTerminal.Handler != null)
            {
                this.mTerminal.Handler.UseSpecialHandling = this.btnActivateSpecialCommands.Checked;
            }
            else
            {
                this.btnActivateSpecialCommands.Checked = false;
            }
        }

        /// <summary>
        /// The btn activate special commands_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnActivateSpecialCommands_Click(object sender, EventArgs e)
        {
        }

        #endregion

        #region Filter handling
        /// <summary>
        /// Initializes and sets up the active filters dialog.
        /// </summary>
        private void InitializeFilters()
        {
            this.mFiltersDialog = new ActiveFilters();
            // The tracer starts with a fixed target path, and RefreshTerminalConfiguration
            // replaces it with the configured one.
            this.mTracer = new TracerFilter("C:\\trace.txt");
            this.mExtraInfo = new ExtraInfoFilter(Encoding.Default);

            // The debug filter sits directly below the terminal's own filter. The resulting upward
            // chain is: extra info, tracer, buffer, debug, terminal. Traffic is therefore traced
            // before buffering and before it reaches the console.
            var debugFilter = new DelegateFilter(
                null,
                new Func<FilterException, bool>(this.HandleError),
                null,
                this.StackAltered,
                this.FilterStateChanged);

            debugFilter.UpwardsFilter = this.mTerminal.TerminalFilter;

            var buffer = new BufferFilter();
            buffer.UpwardsFilter = debugFilter;
            this.mTracer.UpwardsFilter = buffer;
            this.mExtraInfo.UpwardsFilter = this.mTracer;
            this.btnTrace.Tag = this.mTracer;
            // Both the handler's default upward filter and its current top filter are pointed at
            // the extra-info filter. Connection filters added later then feed into the same chain.
            this.CommHandler.DefaultUpwardsFilter = this.mExtraInfo;

            this.CommHandler.TopFilter.UpwardsFilter = this.mExtraInfo;
            
            // The lock object and the reader stack must exist before the thread starts, because
            // the thread's first pass reads both.
            this.mLockObj = new object();
            this.mRedirectReaders = new Stack<StreamReader>();
            // The redirect thread is started here and runs until Dispose aborts it. It is not a
            // background thread, so the abort in Dispose is what lets the process end once the
            // form is gone.
            this.mRedirectThread = new Thread(new ThreadStart(this.SendCommandCharacters));
            this.mRedirectThread.Start();
        }

        /// <summary>
        /// Handles filter <see cref="FilterException"/>s. The message is shown on the window's
        /// thread (<see cref="ShowError"/>), as a message box run on a communication thread hangs
        /// the window under Mono.
        /// </summary>
        /// <param name="exp">
        /// The exp.
        /// </param>
        private bool HandleError(FilterException exp)
        {
            if (exp.InnerException != null)
            {
                try
                {
                    // The inner exception is rethrown only so the catch clauses can sort it by
                    // type. The original stack trace is lost here, which is fine because only the
                    // message is shown.
                    throw exp.InnerException;
                }
                catch (ConnectionException cExp)
                {
                    this.ShowError(string.Format(CONNECTION_ERROR, cExp.Message, exp.Instance));
                }
                catch (Exception err)
                {
                    this.ShowError(string.Format(UNKNOWN_ERROR, err.Message));
                }
            }

            // Returning true is assumed to mark the error as handled for the filter stack. This
            // handler returns true in every case, including when there is no inner exception.
            return true;
        }

        /// <summary>
        /// Shows an error message on the window's thread. Once the window handle has gone the
        /// message is dropped, as in <see cref="StackAltered(bool, Filter, Filter)"/>.
        /// </summary>
        /// <param name="text">
        /// The message.
        /// </param>
        private void ShowError(string text)
        {
            try
            {
                this.BeginInvoke((Action)(() => MessageBox.Show(text)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The stack altered.
        /// </summary>
        /// <param name="added">
        /// The added.
        /// </param>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="actionFilter">
        /// The action filter.
        /// </param>
        private void StackAltered(bool added, Filter filter, Filter actionFilter)
        {
            try
            {
                // Filter events arrive on communication threads, so the UI update is marshalled
                // with BeginInvoke. Any exception is swallowed, which includes the one BeginInvoke
                // throws once the window handle has gone. The added and actionFilter arguments are
                // not passed on, and the view is rebuilt from the terminal's top filter.
                this.BeginInvoke((Action)(() =>
                    this.StackAltered(filter, this.mTerminal.TerminalFilter)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The stack altered.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="topFilter">
        /// The top filter.
        /// </param>
        private void StackAltered(Filter filter, Filter topFilter)
        {
            // Only a change involving a connection filter rebuilds the hardware panel. Every
            // change refreshes the active filters dialog.
            if (filter is ConnectionFilter)
            {
                this.RefreshConnectionFilters();
            }

            this.mFiltersDialog.UpdateFilters(topFilter);
        }

        /// <summary>
        /// Handles the filter modify events.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <param name="customCode">
        /// The custom code.
        /// </param>
        /// <param name="customInfo">
        /// The custom info.
        /// </param>
        private void FilterStateChanged(
            Filter filter, FilterStateChange state, int customCode, object customInfo)
        {
            // Unlike StackAltered, this BeginInvoke is not wrapped. It throws if a filter reports
            // a state change after the window handle is destroyed.
            this.BeginInvoke((Action)(() =>
                this.AsyncFilterStateChanged(filter, state, customCode, customInfo)));
        }

        /// <summary>
        /// The async filter state changed.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        /// <param name="customCode">
        /// The custom code.
        /// </param>
        /// <param name="customInfo">
        /// The custom info.
        /// </param>
        private void AsyncFilterStateChanged(
            Filter filter,
            FilterStateChange state,
            int customCode,
            object customInfo)
        {
            // Only a change of a connection shown in pnlHardware sets the online button, whose
            // handler connects or disconnects every connection. The tracer and the extra-info
            // filter report their own state too, which must not, e.g. while a link is still
            // connecting, take the window offline. Connection state is read from the views in
            // pnlHardware, not from the handler's filter list. The panel must therefore be rebuilt
            // by RefreshConnectionFilters before this result is meaningful.
            if (!this.pnlHardware.Controls.OfType<ConnectionView>().Any(cview => cview.Connection == filter))
            {
                return;
            }

            int onlineCount = 0;
            int offlineCount = 0;
            foreach (ConnectionView cview
                in this.pnlHardware.Controls.OfType<ConnectionView>())
            {
                if (cview.Connection.Connected == ConnectionState.Ready)
                {
                    onlineCount++;
                }
                else
                {
                    offlineCount++;
                }
            }

            // Mixed connection states show as Indeterminate. All connected shows as Checked. All
            // disconnected shows as Unchecked.
            if (onlineCount > 0 && offlineCount > 0)
            {
                this.tsbOnline.CheckState = CheckState.Indeterminate;
            }
            else if (onlineCount > 0)
            {
                this.tsbOnline.CheckState = CheckState.Checked;
            }
            else
            {
                this.tsbOnline.CheckState = CheckState.Unchecked;
            }
        }

        /// <summary>
        /// Replaces the default filter configuration.
        /// </summary>
        /// <param name="newFilter">
        /// The new filter.
        /// </param>
        private void ReplaceDefaultFilterConfiguration(Filter newFilter)
        {
            // Going offline first disconnects every filter before the existing filters are closed.
            // Close(false) is assumed to be a close without wider effects. The new connection is
            // then placed under the current top filter.
            this.Online = false;
            CommunicationsHandler commHandler = this.CommHandler;
            if (commHandler != null)
            {
                foreach (Filter cFilter in commHandler.Filters)
                {
                    cFilter.Close(false);
                }

                newFilter.UpwardsFilter = this.CommHandler.TopFilter;
            }

            this.RefreshConnectionFilters();
        }
        #endregion

        #region Handler Methods
        /// <summary>
        /// The reset configuration.
        /// </summary>
        private void ResetConfiguration()
        {
            // Pending operations are cleared and filters disconnected before the handler is
            // replaced, so nothing keeps running on the old one.
            this.CommHandler.ClearAllOperations();
            this.CommHandler.DisconnectAllFilters();

            this.Terminal = new TerminalConfig();

            // The existing upward filter chain is carried over to the new handler so that console
            // output keeps its trace and extra-info filters.
            Filter previousLowerFilter = this.CommHandler.DefaultUpwardsFilter;
            this.CommHandler = new CommunicationsHandler();
            this.SetCommHandlerEvents();
            this.CommHandler.DefaultUpwardsFilter = previousLowerFilter;
            // The fallback handler is joined to the window as a loaded one is.
            this.mTerminal.Handler = this.CreateCommandHandler(this.CommHandler);

            // Each reset ends with an unconfigured serial connection as the only hardware filter.
            this.ReplaceDefaultFilterConfiguration(new SerialComm(new SerialPort()));
            this.Terminal.BackColor = Color.White;
            this.Terminal.ForeColor = Color.Black;
            this.Terminal.TerminalFont = new Font("Courier New", 10f, FontStyle.Regular);
        }

        /// <summary>
        /// Creates the terminal's command handler: it echoes commands, and \READ and \QUIT reach
        /// the window.
        /// </summary>
        /// <param name="comm">
        /// The communications handler the commands act on.
        /// </param>
        /// <returns>
        /// The command handler.
        /// </returns>
        private CommandHandler CreateCommandHandler(CommunicationsHandler comm)
        {
            var cHandler = new CommandHandler(comm, Encoding.ASCII);
            cHandler.EchoCommands = true;
            cHandler.SwitchStreamRequested += this.CommandHandler_SwitchStreamRequested;
            cHandler.ExitRequested += this.CommandHandler_ExitRequested;
            return cHandler;
        }

        /// <summary>
        /// Sets the communications handling events.
        /// </summary>
        private void SetCommHandlerEvents()
        {
            this.CommHandler.OperationCancelled += this.CommHandler_OperationsModified;
            this.CommHandler.OperationComplete += this.CommHandler_OperationsModified;
            this.CommHandler.OperationsExecutionStarted += this.CommHandler_OperationsExecutionStarted;
            this.CommHandler.OperationEnqueued += this.CommHandler_OperationsModified;
            this.CommHandler.ProgressChanged += this.CommHandler_OperationsModified;
        }

        /// <summary>
        /// Refreshes the terminal settings.
        /// </summary>
        private void RefreshTerminalConfiguration()
        {
            if (this.Terminal == null)
            {
                this.Terminal = new TerminalConfig();
            }

            this.mTerminal.Font = this.Terminal.TerminalFont;
            this.mTerminal.ForeColor = this.Terminal.ForeColor;
            this.mTerminal.BackColor = this.Terminal.BackColor;
            this.mTerminal.SendLFWithCR = this.Terminal.SendLFWithCR;
            // The tracer is reconnected only if it was connected before. Changing TraceTarget
            // while disconnected avoids writing to the old target, and the tracer reopens on the
            // new one.
            bool connected = this.mTracer.Connected == ConnectionState.Ready;
            this.mTracer.Disconnect();
            this.mTracer.TraceTarget = this.Terminal.TraceTarget;
            if (connected)
            {
                this.mTracer.Connect();
            }
        }

        /// <summary>
        /// Saves a configuration.
        /// </summary>
        private void SaveConfiguration()
        {
            System.Configuration.Configuration config = ConfigurationManager
                .OpenExeConfiguration(ConfigurationUserLevel.None);

            this.EnsureAppConfig(config.AppSettings.Settings);

            // The configuration path is written to app.config before the configuration file
            // itself. The next start then opens this file even if the later save fails.
            config.AppSettings.Settings["latestConfigPath"].Value = this.ConfigPath;

            config.Save();

            // Empty strings are saved when a pane has no current directory, and loading treats
            // them as no saved location.
            string pcPath = string.Empty;
            string rtuPath = string.Empty;
            if (this.fbPC.CurrentDirectory != null)
            {
                pcPath = this.fbPC.CurrentDirectory.FullName;
            }

            if (this.fbRTU.CurrentDirectory != null)
            {
                rtuPath = this.fbRTU.CurrentDirectory.FullName;
            }

            // Create a configuration file handler object.
            var fHandler = new ConfigFileHandler(this.ConfigPath);
            fHandler.Terminal = this.Terminal;
            fHandler.Comm = this.CommHandler;
            fHandler.Files = new FilesConfig();
            fHandler.Files.LastPCPath = pcPath;
            fHandler.Files.LastRTUPath = rtuPath;
            fHandler.Files.CheckedPCItems = new List<string>(this.fbPC.SavedCheckedPaths);
            fHandler.Files.CheckedRTUItems = new List<string>(this.fbRTU.SavedCheckedPaths);
            fHandler.ExtraInfo = this.mExtraInfo;

            // Save the configuration
            fHandler.Save();

            // Save the macros
            this.SaveMacros(this.Macros, Path.Combine(Application.StartupPath, "Macros.xml"));
        }

        /// <summary>
        /// Triggers the load function for the default config file.
        /// </summary>
        /// <param name="connectAll">
        /// Determines if all filters with connections are to be connected.
        /// </param>
        private void LoadConfiguration(bool connectAll)
        {
            // Resetting first means a failed load falls back to defaults rather than to a mix of
            // old and new settings. The catch resets again for the same reason.
            this.ResetConfiguration();
            var fHandler = new ConfigFileHandler(this.ConfigPath);

            try
            {
                fHandler.Load();
                this.Terminal = fHandler.Terminal;

                CommunicationsHandler comm = fHandler.Comm;

                var cHandler = this.CreateCommandHandler(comm);

                // Saved check marks are replaced, not merged, so marks from an earlier
                // configuration do not carry over.
                this.fbRTU.SavedCheckedPaths.Clear();
                this.fbRTU.SavedCheckedPaths.AddRange(fHandler.Files.CheckedRTUItems);
                this.fbRTU.CustomPathText = fHandler.Files.LastRTUPath;

                this.fbPC.SavedCheckedPaths.Clear();
                this.fbPC.SavedCheckedPaths.AddRange(fHandler.Files.CheckedPCItems);
                try
                {
                    // A saved PC path that no longer exists, or is empty, is ignored. The pane
                    // then keeps whatever it showed before.
                    this.fbPC.GotoPath(fHandler.Files.LastPCPath);
                }
                catch (System.IO.IOException)
                {
                    //// Swallow the exception, only care about success.
                }
                catch (System.ArgumentException)
                {
                    //// Swallow the exception, only care about success.
                }

                // The loaded handler adopts the running filter chain above its top filter, so
                // loaded connections feed the existing console, tracer and buffer.
                comm.TopFilter.UpwardsFilter = this.CommHandler.TopFilter.UpwardsFilter;
                comm.DefaultUpwardsFilter = this.CommHandler.DefaultUpwardsFilter;
                this.CommHandler = comm;
                // Events were attached to the previous handler instance, so they are wired again
                // for the loaded one.
                this.SetCommHandlerEvents();

                ExtraInfoFilter oldExtraInfo = this.mExtraInfo;
                ExtraInfoFilter newExtraInfo = fHandler.ExtraInfo
                    ?? new ExtraInfoFilter(Encoding.Default);

                // The loaded extra-info filter takes the old one's position in the chain, with the
                // same upward and downward links. The old filter is disconnected. A file without
                // this section gets a new default filter.
                newExtraInfo.DownwardsFilter = oldExtraInfo.DownwardsFilter;
                newExtraInfo.UpwardsFilter = oldExtraInfo.UpwardsFilter;
                oldExtraInfo.Disconnect();
                this.CommHandler.DefaultUpwardsFilter = newExtraInfo;
                this.mExtraInfo = newExtraInfo;

                this.btnExtraInfo.Checked = this.mExtraInfo.Active;

                // The online state is set before the command handler is installed. This matches
                // the constructor's connectAll choice.
                this.Online = connectAll;
                this.mTerminal.Handler = cHandler;
            }
            catch (Exception err)
            {
                // A file that is there but cannot be read is reported, as the defaults used
                // instead are saved over it later. A missing file (a first start) just gives the
                // defaults.
                if (File.Exists(this.ConfigPath))
                {
                    MessageBox.Show("Error loading the configuration " + this.ConfigPath + ": " + err.Message);
                }

                this.ResetConfiguration();
            }

            this.RefreshTerminalConfiguration();
            this.RefreshConnectionFilters();

            this.Macros.Clear();
            this.Macros.AddRange(this.LoadMacros(Path.Combine(Application.StartupPath, "Macros.xml")));

            // Special command handling always starts off after a load. The direct call keeps the
            // handler in step, because setting Checked to a value it already holds raises no
            // event.
            this.btnActivateSpecialCommands.Checked = false;
            this.btnActivateSpecialCommands_CheckedChanged(null, null);
        }

        /// <summary>
        /// The command handler_ exit requested.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CommandHandler_ExitRequested(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() =>
                    {
                        this.btnActivateSpecialCommands.Checked = false;
                    }));
                return;
            }

            this.btnActivateSpecialCommands.Checked = false;
        }
        
        /// <summary>
        /// The command handler_ switch stream requested.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CommandHandler_SwitchStreamRequested(object sender, ValueEventArgs<string> e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.HandleSwitchStream), e.Value);
                return;
            }

            this.HandleSwitchStream(e.Value);
        }

        /// <summary>
        /// Handles a request for a new command stream.
        /// </summary>
        /// <param name="name">
        /// The file name. If empty stream will revert to key commands.
        /// </param>
        private void HandleSwitchStream(string name)
        {
            // An empty or whitespace name, or ".", ends redirection completely. The terminal is
            // re-enabled, focus returns to it, and every queued reader is closed. This is also the
            // path the background thread takes when it runs out of input.
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "."))
            {
                this.mTerminal.Enabled = true;
                this.mTerminal.UseWaitCursor = false;

                // Return focus.
                this.mTerminal.Focus();

                // Wait for space, if there is an argument to return there
                // is more or less constant a race condition in the thread
                // run by SendCommandCharacters.
                lock (this.mLockObj)
                {
                    while (this.mRedirectReaders.Count > 0)
                    {
                        StreamReader reader = this.mRedirectReaders.Pop();
                        try
                        {
                            reader.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            else
            {
                // Any other name changes the stack of command files. Redirect mode (keyboard input
                // disabled, the wait cursor shown) is set below, from what the stack then holds.
                // The first test cannot succeed here, because blank names were taken by the outer
                // branch. In practice this handles "..", which closes only the innermost command
                // file and so returns to the file that called it.
                if (string.IsNullOrEmpty(name.Trim()) || name.Equals(".."))
                {
                    if (this.mRedirectReaders.Count > 0)
                    {
                        StreamReader reader = this.mRedirectReaders.Pop();
                        reader.Close();
                    }
                }
                else if (name.Equals(@"\"))
                {
                    // A backslash name closes every nested command file at once, and so ends
                    // redirect mode below.
                    while (this.mRedirectReaders.Count > 0)
                    {
                        StreamReader reader = this.mRedirectReaders.Pop();
                        reader.Close();
                    }
                }
                else
                {
                    // An existing path is used as it stands. Otherwise ".rtmf" is appended, so a
                    // name of "init" opens "init.rtmf". Unlike the blank-name branch, these pops
                    // and pushes do not take mLockObj.
                    string fullPath = System.IO.File.Exists(name) ? name : string.Format("{0}.rtmf", name);
                    // If the file does not exist, the StreamReader constructor throws before
                    // anything is pushed. The exception goes to whoever raised
                    // SwitchStreamRequested, and the terminal stays as it was.
                    var newReader = new StreamReader(fullPath);
                    this.mRedirectReaders.Push(newReader);
                }

                // The worker calls back only when a file runs out, so a stack emptied here (by
                // ".." or "\") ends redirect mode at once.
                if (this.mRedirectReaders.Count > 0)
                {
                    this.mTerminal.Enabled = false;
                    this.mTerminal.UseWaitCursor = true;
                }
                else
                {
                    this.HandleSwitchStream(string.Empty);
                }
            }
        }

        /// <summary>
        /// The thread worker, sends the command characters to the handler.
        /// </summary>
        private void SendCommandCharacters()
        {
            // This loop runs on its own background thread for the life of the form and never
            // returns by itself. It feeds characters from the topmost redirect reader to the
            // terminal's command handler, one character per pass. Each pass ends with a short
            // sleep, so the thread never spins at full speed.
            while (true)
            {
                StreamReader reader = null;
                // The reader stack is shared with HandleSwitchStream on the UI thread, so every
                // peek, pop and close happens under mLockObj. Only the top reader is taken. Nested
                // command files therefore run innermost first, and the outer file resumes when the
                // inner one is popped.
                lock (this.mLockObj)
                {
                    if (this.mRedirectReaders.Count > 0)
                    {
                        reader = this.mRedirectReaders.Peek();
                        // A reader that has reached its end is closed and popped here, under the
                        // lock, before anything reads from it. Reader then becomes null, so this
                        // pass goes on to check whether the stack has emptied.
                        if (reader.EndOfStream)
                        {
                            reader.Close();
                            reader = null;
                            this.mRedirectReaders.Pop();
                        }
                    }
                    else
                    {
                        // With no reader queued, the thread sleeps and goes round again without
                        // touching the handler. The continue skips the final sleep, so an idle
                        // pass sleeps only once.
                        Thread.Sleep(10);
                        continue;
                    }
                }

                if (reader != null)
                {
                    // Characters are sent only when the handler reports ReadyForMore. This keeps a
                    // file from being pushed faster than the handler consumes it. When the handler
                    // is busy, the short spin and the sleep below retry the same reader on the
                    // next pass.
                    if (this.mTerminal.Handler.ReadyForMore())
                    {
                        // Read returns an int, and the cast takes its low 16 bits as a char.
                        // EndOfStream was checked under the lock in this pass, so the value should
                        // be a real character. Another thread can still close the reader between
                        // that check and this read.
                        char chr = (char)reader.Read();
                        this.mTerminal.Handler.DoState(chr);
                    }
                    else
                    {
                        Thread.SpinWait(10);
                    }
                }
                else
                {
                    // Check if there are more readers, trigger return.
                    int count = 0;
                    // The count is copied under the lock and then used outside it. The Invoke
                    // below must not run while mLockObj is held, because HandleSwitchStream takes
                    // the same lock on the UI thread.
                    lock (this.mLockObj)
                    {
                        count = this.mRedirectReaders.Count;
                    }

                    // When the last reader has been used up, the UI is told to leave redirect mode
                    // by passing an empty name. The disposal checks keep Invoke from being called
                    // on a form that is being torn down. Invoke is synchronous, so this thread
                    // waits until the UI has re-enabled the terminal.
                    if (count <= 0 && !this.IsDisposed && !this.Disposing)
                    {
                        this.Invoke(new Action<string>(this.HandleSwitchStream), string.Empty);
                    }
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Loads macros from a file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// List of macros.
        /// </returns>
        private IEnumerable<Macro> LoadMacros(string fileName)
        {
            try
            {
                var xSer = new XmlSerializer(typeof(List<Macro>));
                // OpenOrCreate creates an empty file when none exists. Deserializing that empty
                // file throws, and the catch then returns an empty list. Any read failure also
                // gives no macros rather than an error.
                using (var xRead = new XmlTextReader(new FileStream(fileName, FileMode.OpenOrCreate)))
                {
                    // Clearing the resolver stops the XML reader from fetching external entities
                    // or DTDs referenced by the macro file.
                    xRead.XmlResolver = null;
                    return (List<Macro>)xSer.Deserialize(xRead);
                }
            }
            catch (Exception)
            {
                // don't care if alert lost, macro load is not essential.
            }

            return new Macro[0];
        }

        /// <summary>
        /// Saves macros to a file.
        /// </summary>
        /// <param name="macros">
        /// The macros.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        private void SaveMacros(List<Macro> macros, string fileName)
        {
            // Create overwrites an existing file. Encoding.Default is the system ANSI code page,
            // so macros are read back correctly only on systems using the same code page.
            XmlWriter writer = XmlWriter.Create(
                new FileStream(fileName, FileMode.Create),
                new XmlWriterSettings
                {
                    Encoding = Encoding.Default,
                    CloseOutput = true,
                    Indent = true
                });

            var serializer = new XmlSerializer(typeof(List<Macro>));
            serializer.Serialize(writer, macros);
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// The refresh connection filters.
        /// </summary>
        private void RefreshConnectionFilters()
        {
            // The views are rebuilt from the handler's current filters. Old views are removed from
            // the panel but not disposed here.
            this.pnlHardware.Controls.Clear();
            foreach (ConnectionFilter connection in this.CommHandler.Filters.OfType<ConnectionFilter>())
            {
                var cView = new ConnectionView(connection);
                cView.AutoSize = true;
                cView.DoubleClick += this.connectionView_DoubleClick;
                cView.ConnectButtonImage = this.tsbOnline.Image;
                cView.CompletedSetting += (object source, EventArgs e) => 
                    {
                        this.mTerminal.Focus();
                    };
                this.pnlHardware.Controls.Add(cView);
            }
        }

        /// <summary>
        /// The connection view double click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void connectionView_DoubleClick(object sender, EventArgs e)
        {
            var cView = (ConnectionView)sender;
            this.EditFilter(cView.Connection);
        }

        /// <summary>
        /// The edit filter.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        private void EditFilter(Filter filter)
        {
            if (filter is ConnectionFilter)
            {
                var connection = (ConnectionFilter)filter;
                // A connection is disconnected before it is opened in the property grid, so its
                // settings are not changed while it is in use. Closing the settings dialog
                // reconnects it.
                if (connection.Connected != ConnectionState.Closed)
                {
                    connection.Disconnect();
                }
            }

            this.ShowSettingsDialog(filter, filter.ToString());
        }

        /// <summary>
        /// Handles when operations are completed or cancelled.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CommHandler_OperationsModified(object sender, ValueEventArgs<OperationFilter> e)
        {
            // Operation events arrive from the communication side and are marshalled to the UI
            // thread. The whole operation list is re-read each time, so event order does not
            // matter.
            this.BeginInvoke((Action)(() =>
                {
                    this.mOperationsDialog.MainControl.UpdateOperations(this.CommHandler.Operations);
                }));
            this.CheckOperationsButton();
        }

        /// <summary>
        /// Handles the events for when the filters have started
        /// the execution of operation.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CommHandler_OperationsExecutionStarted(object sender, EventArgs e)
        {
            this.CheckOperationsButton();
        }

        /// <summary>
        /// Checks to see if the checked state for the main toolbar button should be checked.
        /// </summary>
        private void CheckOperationsButton()
        {
            // The button shows only whether an operation is running now, not whether work is
            // queued.
            this.BeginInvoke((Action)(() =>
                {
                    if (this.CommHandler.CurrentOperation == null)
                    {
                        this.tsbOperations.CheckState = CheckState.Unchecked;
                    }
                    else
                    {
                        this.tsbOperations.CheckState = CheckState.Checked;
                    }
                }));
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TerminalMain"/> and
        /// optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            try
            {
                // Abort stops the redirect thread, which would otherwise loop for the life of the
                // process. A failure is ignored because the form is already being disposed.
                this.mRedirectThread.Abort();
            }
            catch (Exception)
            {
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Designer Generated Code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TerminalMain));
            this.mnsMain = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSaveConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOpenConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuClose = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPaste = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPreferences = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAppearance = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExtraInfoConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.tssPreferences = new System.Windows.Forms.ToolStripSeparator();
            this.tssHardware = new System.Windows.Forms.ToolStripSeparator();
            this.mnuDefaults = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDefaultAppearance = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuResetToSerial = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuResetToTcp = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuDefaultAll = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHardwareTemplate = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMacros = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMacrosEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.tssMacrosTop = new System.Windows.Forms.ToolStripSeparator();
            this.tssMacrosBottom = new System.Windows.Forms.ToolStripSeparator();
            this.mnuMacrosExport = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMacrosImport = new System.Windows.Forms.ToolStripMenuItem();
            this.tssMRUFiles = new System.Windows.Forms.ToolStripSeparator();
            this.mnuOperations = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuRecOperations = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuTools = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuManual = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.tsMain = new System.Windows.Forms.ToolStrip();
            this.tsbOnline = new System.Windows.Forms.ToolStripButton();
            this.tsbOperations = new System.Windows.Forms.ToolStripButton();
            this.btnTrace = new System.Windows.Forms.ToolStripButton();
            this.btnExtraInfo = new System.Windows.Forms.ToolStripButton();
            this.btnActivateSpecialCommands = new System.Windows.Forms.ToolStripButton();
            this.tcModes = new System.Windows.Forms.TabControl();
            this.tbText = new System.Windows.Forms.TabPage();
            this.mTerminal = new Veldelor.RtuTerminal.Controls.Terminal();
            this.tbFiles = new System.Windows.Forms.TabPage();
            this.scCommander = new System.Windows.Forms.SplitContainer();
            this.scPcFiles = new System.Windows.Forms.SplitContainer();
            this.fbPC = new Veldelor.RtuTerminal.Controls.Browsing.FileBrowser();
            this.fbRTU = new Veldelor.RtuTerminal.Controls.Browsing.FileBrowser();
            this.tsCommands = new System.Windows.Forms.ToolStrip();
            this.tsbSelectAllFiles = new System.Windows.Forms.ToolStripButton();
            this.btnDeleteFile = new System.Windows.Forms.ToolStripButton();
            this.btnNewFolder = new System.Windows.Forms.ToolStripButton();
            this.btnCopy = new System.Windows.Forms.ToolStripButton();
            this.btnRefreshFB = new System.Windows.Forms.ToolStripButton();
            this.btnRename = new System.Windows.Forms.ToolStripButton();
            this.cmsRTU = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmCreateRTUDirectory = new System.Windows.Forms.ToolStripMenuItem();
            this.tstRtuDirectoryName = new System.Windows.Forms.ToolStripTextBox();
            this.tsmRtuCreateDirectory = new System.Windows.Forms.ToolStripMenuItem();
            this.scGUI = new System.Windows.Forms.SplitContainer();
            this.pnlHardware = new System.Windows.Forms.FlowLayoutPanel();
            this.mnsMain.SuspendLayout();
            this.tsMain.SuspendLayout();
            this.tcModes.SuspendLayout();
            this.tbText.SuspendLayout();
            this.tbFiles.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scCommander)).BeginInit();
            this.scCommander.Panel1.SuspendLayout();
            this.scCommander.Panel2.SuspendLayout();
            this.scCommander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scPcFiles)).BeginInit();
            this.scPcFiles.Panel1.SuspendLayout();
            this.scPcFiles.Panel2.SuspendLayout();
            this.scPcFiles.SuspendLayout();
            this.tsCommands.SuspendLayout();
            this.cmsRTU.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scGUI)).BeginInit();
            this.scGUI.Panel1.SuspendLayout();
            this.scGUI.Panel2.SuspendLayout();
            this.scGUI.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnsMain
            // 
            this.mnsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuEdit,
            this.mnuPreferences,
            this.mnuMacros,
            this.mnuOperations,
            this.mnuTools,
            this.mnuHelp});
            this.mnsMain.Location = new System.Drawing.Point(0, 0);
            this.mnsMain.Name = "mnsMain";
            this.mnsMain.Size = new System.Drawing.Size(822, 24);
            this.mnsMain.TabIndex = 0;
            this.mnsMain.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSaveConfig,
            this.mnuOpenConfig,
            this.mnuClose});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new System.Drawing.Size(37, 20);
            this.mnuFile.Text = "File";
            // 
            // mnuSaveConfig
            // 
            this.mnuSaveConfig.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.save_as;
            this.mnuSaveConfig.Name = "mnuSaveConfig";
            this.mnuSaveConfig.Size = new System.Drawing.Size(112, 22);
            this.mnuSaveConfig.Text = "Save as";
            this.mnuSaveConfig.Click += new System.EventHandler(this.mnuSaveConfig_Click);
            // 
            // mnuOpenConfig
            // 
            this.mnuOpenConfig.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.cabinet_open;
            this.mnuOpenConfig.Name = "mnuOpenConfig";
            this.mnuOpenConfig.Size = new System.Drawing.Size(112, 22);
            this.mnuOpenConfig.Text = "Open";
            this.mnuOpenConfig.Click += new System.EventHandler(this.mnuOpenConfig_Click);
            // 
            // mnuClose
            // 
            this.mnuClose.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.exit;
            this.mnuClose.Name = "mnuClose";
            this.mnuClose.Size = new System.Drawing.Size(112, 22);
            this.mnuClose.Text = "Close";
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
            // 
            // mnuEdit
            // 
            this.mnuEdit.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCopy,
            this.mnuPaste});
            this.mnuEdit.Name = "mnuEdit";
            this.mnuEdit.Size = new System.Drawing.Size(39, 20);
            this.mnuEdit.Text = "Edit";
            // 
            // mnuCopy
            // 
            this.mnuCopy.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.copy;
            this.mnuCopy.Name = "mnuCopy";
            this.mnuCopy.Size = new System.Drawing.Size(102, 22);
            this.mnuCopy.Text = "Copy";
            this.mnuCopy.Click += new System.EventHandler(this.mnuCopy_Click);
            // 
            // mnuPaste
            // 
            this.mnuPaste.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.paste;
            this.mnuPaste.Name = "mnuPaste";
            this.mnuPaste.Size = new System.Drawing.Size(102, 22);
            this.mnuPaste.Text = "Paste";
            this.mnuPaste.Click += new System.EventHandler(this.mnuPaste_Click);
            // 
            // mnuPreferences
            // 
            this.mnuPreferences.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuAppearance,
            this.mnuExtraInfoConfig,
            this.tssPreferences,
            this.tssHardware,
            this.mnuDefaults,
            this.mnuHardwareTemplate});
            this.mnuPreferences.Name = "mnuPreferences";
            this.mnuPreferences.Size = new System.Drawing.Size(80, 20);
            this.mnuPreferences.Text = "Preferences";
            this.mnuPreferences.DropDownOpening += new System.EventHandler(this.mnuPreferences_DropDownOpening);
            // 
            // mnuAppearance
            // 
            this.mnuAppearance.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.preferences_edit;
            this.mnuAppearance.Name = "mnuAppearance";
            this.mnuAppearance.Size = new System.Drawing.Size(180, 22);
            this.mnuAppearance.Text = "Terminal";
            this.mnuAppearance.Click += new System.EventHandler(this.mnuAppearance_Click);
            // 
            // mnuExtraInfoConfig
            // 
            this.mnuExtraInfoConfig.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.gear_preferences;
            this.mnuExtraInfoConfig.Name = "mnuExtraInfoConfig";
            this.mnuExtraInfoConfig.Size = new System.Drawing.Size(180, 22);
            this.mnuExtraInfoConfig.Text = "Information append";
            this.mnuExtraInfoConfig.Click += new System.EventHandler(this.mnuExtraInfoConfig_Click);
            // 
            // tssPreferences
            // 
            this.tssPreferences.Name = "tssPreferences";
            this.tssPreferences.Size = new System.Drawing.Size(177, 6);
            // 
            // tssHardware
            // 
            this.tssHardware.Name = "tssHardware";
            this.tssHardware.Size = new System.Drawing.Size(177, 6);
            // 
            // mnuDefaults
            // 
            this.mnuDefaults.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuDefaultAppearance,
            this.toolStripSeparator1,
            this.mnuResetToSerial,
            this.mnuResetToTcp,
            this.toolStripSeparator2,
            this.mnuDefaultAll});
            this.mnuDefaults.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.flash_red;
            this.mnuDefaults.Name = "mnuDefaults";
            this.mnuDefaults.Size = new System.Drawing.Size(180, 22);
            this.mnuDefaults.Text = "Reset";
            // 
            // mnuDefaultAppearance
            // 
            this.mnuDefaultAppearance.Name = "mnuDefaultAppearance";
            this.mnuDefaultAppearance.Size = new System.Drawing.Size(150, 22);
            this.mnuDefaultAppearance.Text = "Appearance";
            this.mnuDefaultAppearance.Click += new System.EventHandler(this.mnuDefaultAppearance_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(147, 6);
            // 
            // mnuResetToSerial
            // 
            this.mnuResetToSerial.Name = "mnuResetToSerial";
            this.mnuResetToSerial.Size = new System.Drawing.Size(150, 22);
            this.mnuResetToSerial.Text = "Serial (default)";
            this.mnuResetToSerial.Click += new System.EventHandler(this.mnuResetToSerial_Click);
            // 
            // mnuResetToTcp
            // 
            this.mnuResetToTcp.Name = "mnuResetToTcp";
            this.mnuResetToTcp.Size = new System.Drawing.Size(150, 22);
            this.mnuResetToTcp.Text = "Telnet";
            this.mnuResetToTcp.Click += new System.EventHandler(this.mnuResetToTelnet_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(147, 6);
            // 
            // mnuDefaultAll
            // 
            this.mnuDefaultAll.Name = "mnuDefaultAll";
            this.mnuDefaultAll.Size = new System.Drawing.Size(150, 22);
            this.mnuDefaultAll.Text = "All";
            this.mnuDefaultAll.Click += new System.EventHandler(this.mnuDefaultAll_Click);
            // 
            // mnuHardwareTemplate
            // 
            this.mnuHardwareTemplate.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.gear_edit;
            this.mnuHardwareTemplate.Name = "mnuHardwareTemplate";
            this.mnuHardwareTemplate.Size = new System.Drawing.Size(180, 22);
            this.mnuHardwareTemplate.Text = "Hardware template";
            this.mnuHardwareTemplate.Visible = false;
            // 
            // mnuMacros
            // 
            this.mnuMacros.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuMacrosEdit,
            this.tssMacrosTop,
            this.tssMacrosBottom,
            this.mnuMacrosExport,
            this.mnuMacrosImport,
            this.tssMRUFiles});
            this.mnuMacros.Name = "mnuMacros";
            this.mnuMacros.Size = new System.Drawing.Size(58, 20);
            this.mnuMacros.Text = "Macros";
            // 
            // mnuMacrosEdit
            // 
            this.mnuMacrosEdit.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.registry_edit;
            this.mnuMacrosEdit.Name = "mnuMacrosEdit";
            this.mnuMacrosEdit.Size = new System.Drawing.Size(110, 22);
            this.mnuMacrosEdit.Text = "Edit";
            this.mnuMacrosEdit.Click += new System.EventHandler(this.mnuMacrosEdit_Click);
            // 
            // tssMacrosTop
            // 
            this.tssMacrosTop.Name = "tssMacrosTop";
            this.tssMacrosTop.Size = new System.Drawing.Size(107, 6);
            // 
            // tssMacrosBottom
            // 
            this.tssMacrosBottom.Name = "tssMacrosBottom";
            this.tssMacrosBottom.Size = new System.Drawing.Size(107, 6);
            // 
            // mnuMacrosExport
            // 
            this.mnuMacrosExport.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.save_as;
            this.mnuMacrosExport.Name = "mnuMacrosExport";
            this.mnuMacrosExport.Size = new System.Drawing.Size(110, 22);
            this.mnuMacrosExport.Text = "Export";
            this.mnuMacrosExport.Click += new System.EventHandler(this.mnuMacrosExport_Click);
            // 
            // mnuMacrosImport
            // 
            this.mnuMacrosImport.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.cabinet_open;
            this.mnuMacrosImport.Name = "mnuMacrosImport";
            this.mnuMacrosImport.Size = new System.Drawing.Size(110, 22);
            this.mnuMacrosImport.Text = "Import";
            this.mnuMacrosImport.Click += new System.EventHandler(this.mnuMacrosImport_Click);
            // 
            // tssMRUFiles
            // 
            this.tssMRUFiles.Name = "tssMRUFiles";
            this.tssMRUFiles.Size = new System.Drawing.Size(107, 6);
            // 
            // mnuOperations
            // 
            this.mnuOperations.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuRecOperations});
            this.mnuOperations.Name = "mnuOperations";
            this.mnuOperations.Size = new System.Drawing.Size(77, 20);
            this.mnuOperations.Text = "Operations";
            this.mnuOperations.Visible = false;
            // 
            // mnuRecOperations
            // 
            this.mnuRecOperations.CheckOnClick = true;
            this.mnuRecOperations.Name = "mnuRecOperations";
            this.mnuRecOperations.Size = new System.Drawing.Size(111, 22);
            this.mnuRecOperations.Text = "Record";
            // 
            // mnuTools
            // 
            this.mnuTools.Name = "mnuTools";
            this.mnuTools.Size = new System.Drawing.Size(48, 20);
            this.mnuTools.Text = "Tools";
            this.mnuTools.Visible = false;
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuManual,
            this.mnuAbout});
            this.mnuHelp.Name = "mnuHelp";
            this.mnuHelp.Size = new System.Drawing.Size(44, 20);
            this.mnuHelp.Text = "Help";
            // 
            // mnuManual
            // 
            this.mnuManual.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.help;
            this.mnuManual.Name = "mnuManual";
            this.mnuManual.Size = new System.Drawing.Size(114, 22);
            this.mnuManual.Text = "Manual";
            this.mnuManual.Click += new System.EventHandler(this.mnuManual_Click);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(114, 22);
            this.mnuAbout.Text = "About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // tsMain
            // 
            this.tsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbOnline,
            this.tsbOperations,
            this.btnTrace,
            this.btnExtraInfo,
            this.btnActivateSpecialCommands});
            this.tsMain.Location = new System.Drawing.Point(0, 24);
            this.tsMain.Name = "tsMain";
            this.tsMain.Size = new System.Drawing.Size(822, 25);
            this.tsMain.TabIndex = 1;
            this.tsMain.Text = "toolStrip1";
            // 
            // tsbOnline
            // 
            this.tsbOnline.Checked = true;
            this.tsbOnline.CheckOnClick = true;
            this.tsbOnline.CheckState = System.Windows.Forms.CheckState.Indeterminate;
            this.tsbOnline.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbOnline.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.client_network;
            this.tsbOnline.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbOnline.Name = "tsbOnline";
            this.tsbOnline.Size = new System.Drawing.Size(23, 22);
            this.tsbOnline.ToolTipText = "Online";
            this.tsbOnline.CheckedChanged += new System.EventHandler(this.tsbOnline_CheckedChanged);
            // 
            // tsbOperations
            // 
            this.tsbOperations.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbOperations.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.cpu_view;
            this.tsbOperations.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbOperations.Name = "tsbOperations";
            this.tsbOperations.Size = new System.Drawing.Size(23, 22);
            this.tsbOperations.Text = "Operations dialog";
            this.tsbOperations.Click += new System.EventHandler(this.tsbOperations_Click);
            // 
            // btnTrace
            // 
            this.btnTrace.CheckOnClick = true;
            this.btnTrace.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnTrace.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.data_down;
            this.btnTrace.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnTrace.Name = "btnTrace";
            this.btnTrace.Size = new System.Drawing.Size(23, 22);
            this.btnTrace.Text = "Trace communication";
            this.btnTrace.Click += new System.EventHandler(this.btnTrace_Click);
            // 
            // btnExtraInfo
            // 
            this.btnExtraInfo.CheckOnClick = true;
            this.btnExtraInfo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnExtraInfo.Image = global::Veldelor.RtuTerminal.Controls.Properties.Resources.blackboard;
            this.btnExtraInfo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnExtraInfo.Name = "btnExtraInfo";
            this.btnExtraInfo.Size = new System.Drawing.Size(23, 22);
            this.btnExtraInfo.Text = "Activate extra information";
            this.btnExtraInfo.CheckStateChanged += new System.EventHandler(this.tsbExtraInfo_CheckStateChanged);
            // 
            // btnActivateSpecialCommands
            // 
            this.btnActivateSpecialCommands.CheckOnClick = true;
            this.btnActivateSpecialCommands.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnActivateSpecialCommands.Image = ((System.Drawing.Image)(resources.GetObject("btnActivateSpecialCommands.Image")));
            this.btnActivateSpecialCommands.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnActivateSpecialCommands.Name = "btnActivateSpecialCommands";
            this.btnActivateSpecialCommands.Size = new System.Drawing.Size(23, 22);
            this.btnActivateSpecialCommands.Text = "Activate Command Handling";
            this.btnActivateSpecialCommands.ToolTipText = "Activate Command Handling (Control + Alt + A)";
            this.btnActivateSpecialCommands.CheckedChanged += new System.EventHandler(this.btnActivateSpecialCommands_CheckedChanged);
            this.btnActivateSpecialCommands.Click += new System.EventHandler(this.btnActivateSpecialCommands_Click);
            // 
            // tcModes
            // 
            this.tcModes.Controls.Add(this.tbText);
            this.tcModes.Controls.Add(this.tbFiles);
            this.tcModes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcModes.Location = new System.Drawing.Point(0, 0);
            this.tcModes.Name = "tcModes";
            this.tcModes.SelectedIndex = 0;
            this.tcModes.Size = new System.Drawing.Size(822, 702);
            this.tcModes.TabIndex = 2;
            // 
            // tbText
            // 
            this.tbText.Controls.Add(this.mTerminal);
            this.tbText.Location = new System.Drawing.Point(4, 22);
            this.tbText.Name = "tbText";
            this.tbText.Padding = new System.Windows.Forms.Padding(3);
            this.tbText.Size = new System.Drawing.Size(814, 676);
            this.tbText.TabIndex = 0;
            this.tbText.Text = "Text";
            this.tbText.UseVisualStyleBackColor = true;
            // 
            // mTerminal
            // 
            this.mTerminal.BackColor = System.Drawing.SystemColors.Window;
            this.mTerminal.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.mTerminal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mTerminal.Font = new System.Drawing.Font("Consolas", 10F);
            this.mTerminal.Handler = null;
            this.mTerminal.Location = new System.Drawing.Point(3, 3);
            this.mTerminal.MaxLines = 250;
            this.mTerminal.Name = "mTerminal";
            this.mTerminal.SendLFWithCR = false;
            this.mTerminal.Size = new System.Drawing.Size(808, 670);
            this.mTerminal.TabIndex = 0;
            this.mTerminal.TextEncoding = null;
            // 
            // tbFiles
            // 
            this.tbFiles.Controls.Add(this.scCommander);
            this.tbFiles.Location = new System.Drawing.Point(4, 22);
            this.tbFiles.Name = "tbFiles";
            this.tbFiles.Padding = new System.Windows.Forms.Padding(3);
            this.tbFiles.Size = new System.Drawing.Size(814, 676);
            this.tbFiles.TabIndex = 1;
            this.tbFiles.Text = "Files";
            this.tbFiles.UseVisualStyleBackColor = true;
            // 
            // scCommander
            // 
            this.scCommander.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scCommander.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.scCommander.Location = new System.Drawing.Point(3, 3);
            this.scCommander.Name = "scCommander";
            this.scCommander.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // scCommander.Panel1
            // 
            this.scCommander.Panel1.Controls.Add(this.scPcFiles);
            // 
            // scCommander.Panel2
            // 
            this.scCommander.Panel2.Controls.Add(this.tsCommands);
            this.scCommander.Size = new System.Drawing.Size(808, 670);
            this.scCommander.SplitterDistance = 631;
            this.scCommander.TabIndex = 1;
            // 
            // scPcFiles
            // 
            this.scPcFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scPcFiles.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.scPcFiles.Location = new System.Drawing.Point(0, 0);
            this.scPcFiles.Name = "scPcFiles";
            // 
            // scPcFiles.Panel1
            // 
            this.scPcFiles.Panel1.Controls.Add(this.fbPC);
            // 
            // scPcFiles.Panel2
            // 
            this.scPcFiles.Panel2.Controls.Add(this.fbRTU);
            this.scPcFiles.Size = new System.Drawing.Size(808, 631);
            this.scPcFiles.SplitterDistance = 464;
            this.scPcFiles.TabIndex = 0;
            this.scPcFiles.TabStop = false;
            // 
            // fbPC
            // 
            this.fbPC.AllowDirectoryRenaming = false;
            this.fbPC.AllowFileRenaming = false;
            this.fbPC.CurrentDirectory = null;
            this.fbPC.CustomPathText = "";
            this.fbPC.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fbPC.Location = new System.Drawing.Point(0, 0);
            this.fbPC.Name = "fbPC";
            this.fbPC.Size = new System.Drawing.Size(464, 631);
            this.fbPC.TabIndex = 0;
            this.fbPC.VisibleIndexAtTop = -1;
            this.fbPC.BeforeListPaths += new System.EventHandler<System.EventArgs>(this.fbPC_BeforeListPaths);
            this.fbPC.Enter += new System.EventHandler(this.fb_Enter);
            // 
            // fbRTU
            // 
            this.fbRTU.AllowDirectoryRenaming = false;
            this.fbRTU.AllowDrop = true;
            this.fbRTU.AllowFileRenaming = false;
            this.fbRTU.CurrentDirectory = null;
            this.fbRTU.CustomPathText = "";
            this.fbRTU.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fbRTU.Location = new System.Drawing.Point(0, 0);
            this.fbRTU.Name = "fbRTU";
            this.fbRTU.Size = new System.Drawing.Size(340, 631);
            this.fbRTU.TabIndex = 1;
            this.fbRTU.VisibleIndexAtTop = -1;
            this.fbRTU.DragDrop += new System.Windows.Forms.DragEventHandler(this.fbRTU_DragDrop);
            this.fbRTU.DragOver += new System.Windows.Forms.DragEventHandler(this.fbRTU_DragOver);
            this.fbRTU.Enter += new System.EventHandler(this.fb_Enter);
            // 
            // tsCommands
            // 
            this.tsCommands.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsCommands.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbSelectAllFiles,
            this.btnDeleteFile,
            this.btnNewFolder,
            this.btnCopy,
            this.btnRefreshFB,
            this.btnRename});
            this.tsCommands.Location = new System.Drawing.Point(0, 0);
            this.tsCommands.Name = "tsCommands";
            this.tsCommands.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.tsCommands.Size = new System.Drawing.Size(946, 25);
            this.tsCommands.TabIndex = 0;
            this.tsCommands.Visible = false;
            // 
            // tsbSelectAllFiles
            // 
            this.tsbSelectAllFiles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbSelectAllFiles.Image = ((System.Drawing.Image)(resources.GetObject("tsbSelectAllFiles.Image")));
            this.tsbSelectAllFiles.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbSelectAllFiles.Name = "tsbSelectAllFiles";
            this.tsbSelectAllFiles.Size = new System.Drawing.Size(78, 22);
            this.tsbSelectAllFiles.Text = "Select All [+]";
            this.tsbSelectAllFiles.Click += new System.EventHandler(this.tsbSelectAll_Click);
            // 
            // btnDeleteFile
            // 
            this.btnDeleteFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnDeleteFile.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnDeleteFile.Name = "btnDeleteFile";
            this.btnDeleteFile.Size = new System.Drawing.Size(67, 22);
            this.btnDeleteFile.Text = "Delete [F8]";
            this.btnDeleteFile.Click += new System.EventHandler(this.tsbDeleteFile_Click);
            // 
            // btnNewFolder
            // 
            this.btnNewFolder.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnNewFolder.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnNewFolder.Name = "btnNewFolder";
            this.btnNewFolder.Size = new System.Drawing.Size(94, 22);
            this.btnNewFolder.Text = "New Folder [F7]";
            this.btnNewFolder.Click += new System.EventHandler(this.tsbNewFolder_Click);
            // 
            // btnCopy
            // 
            this.btnCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnCopy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(62, 22);
            this.btnCopy.Text = "Copy [F5]";
            this.btnCopy.Click += new System.EventHandler(this.tsbCopy_Click);
            // 
            // btnRefreshFB
            // 
            this.btnRefreshFB.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnRefreshFB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnRefreshFB.Name = "btnRefreshFB";
            this.btnRefreshFB.Size = new System.Drawing.Size(92, 22);
            this.btnRefreshFB.Text = "Refresh [Ctrl-R]";
            this.btnRefreshFB.Click += new System.EventHandler(this.tsbRefresh_Click);
            // 
            // btnRename
            // 
            this.btnRename.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnRename.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnRename.Name = "btnRename";
            this.btnRename.Size = new System.Drawing.Size(106, 22);
            this.btnRename.Text = "Rename [Shift-F6]";
            this.btnRename.Click += new System.EventHandler(this.tsbRename_Click);
            // 
            // cmsRTU
            // 
            this.cmsRTU.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmCreateRTUDirectory});
            this.cmsRTU.Name = "cmsRTU";
            this.cmsRTU.Size = new System.Drawing.Size(159, 26);
            // 
            // tsmCreateRTUDirectory
            // 
            this.tsmCreateRTUDirectory.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tstRtuDirectoryName,
            this.tsmRtuCreateDirectory});
            this.tsmCreateRTUDirectory.Name = "tsmCreateRTUDirectory";
            this.tsmCreateRTUDirectory.Size = new System.Drawing.Size(158, 22);
            this.tsmCreateRTUDirectory.Text = "Create directory";
            // 
            // tstRtuDirectoryName
            // 
            this.tstRtuDirectoryName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tstRtuDirectoryName.Name = "tstRtuDirectoryName";
            this.tstRtuDirectoryName.Size = new System.Drawing.Size(100, 23);
            // 
            // tsmRtuCreateDirectory
            // 
            this.tsmRtuCreateDirectory.Name = "tsmRtuCreateDirectory";
            this.tsmRtuCreateDirectory.Size = new System.Drawing.Size(160, 22);
            this.tsmRtuCreateDirectory.Text = "Create";
            // 
            // scGUI
            // 
            this.scGUI.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scGUI.Location = new System.Drawing.Point(0, 49);
            this.scGUI.Name = "scGUI";
            this.scGUI.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // scGUI.Panel1
            // 
            this.scGUI.Panel1.Controls.Add(this.tcModes);
            // 
            // scGUI.Panel2
            // 
            this.scGUI.Panel2.Controls.Add(this.pnlHardware);
            this.scGUI.Size = new System.Drawing.Size(822, 748);
            this.scGUI.SplitterDistance = 702;
            this.scGUI.TabIndex = 3;
            // 
            // pnlHardware
            // 
            this.pnlHardware.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlHardware.Location = new System.Drawing.Point(0, 0);
            this.pnlHardware.Name = "pnlHardware";
            this.pnlHardware.Size = new System.Drawing.Size(822, 42);
            this.pnlHardware.TabIndex = 1;
            // 
            // TerminalMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(822, 797);
            this.Controls.Add(this.scGUI);
            this.Controls.Add(this.tsMain);
            this.Controls.Add(this.mnsMain);
            this.KeyPreview = true;
            this.MainMenuStrip = this.mnsMain;
            this.Name = "TerminalMain";
            this.Text = "RTU Terminal";
            this.mnsMain.ResumeLayout(false);
            this.mnsMain.PerformLayout();
            this.tsMain.ResumeLayout(false);
            this.tsMain.PerformLayout();
            this.tcModes.ResumeLayout(false);
            this.tbText.ResumeLayout(false);
            this.tbFiles.ResumeLayout(false);
            this.scCommander.Panel1.ResumeLayout(false);
            this.scCommander.Panel2.ResumeLayout(false);
            this.scCommander.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scCommander)).EndInit();
            this.scCommander.ResumeLayout(false);
            this.scPcFiles.Panel1.ResumeLayout(false);
            this.scPcFiles.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.scPcFiles)).EndInit();
            this.scPcFiles.ResumeLayout(false);
            this.tsCommands.ResumeLayout(false);
            this.tsCommands.PerformLayout();
            this.cmsRTU.ResumeLayout(false);
            this.scGUI.Panel1.ResumeLayout(false);
            this.scGUI.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.scGUI)).EndInit();
            this.scGUI.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// The initialize file browsers.
        /// </summary>
        private void InitializeFileBrowsers()
        {
            // Both trees start empty. The RTU tree is filled only after the first listing
            // completes.
            this.mPCCurrentFileSystem = new FileSystem();
            this.mRTUFileSystem = new FileSystem();
            this.fbPC.SetSelectablePaths(Directory.GetLogicalDrives());
            // The RTU path list is fixed to these two drive roots, unlike the PC list, which is
            // read from the logical drives.
            this.fbRTU.SetSelectablePaths(new[] { @"C:\", "D:\\" });
        }

        /// <summary>
        /// The finish rename.
        /// </summary>
        /// <param name="oldName">
        /// The old name.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        private void FinishRenameRTUItem(string oldName, string newName)
        {
            try
            {
                // Typed path text is not accepted here, so an RTU rename needs a directory that
                // has actually been listed.
                string dirPath = this.GetAppendDirectoryName(this.fbRTU, false);
                FinishRenameFbItem(dirPath + oldName, dirPath + newName, this.fbRTU);

                // Guarantee that the path still exists.
                this.CommHandler.EnqueueOperation(new DosDirectoryChange(dirPath, dirPath));
                
                this.CommHandler.EnqueueOperation(
                    PromptArgumentCommand.CreateRenameFileCommand(null, this.TextEncoding, oldName, newName));
                // The listing is queued after the rename, so the pane shows the new name once both
                // commands have run.
                this.EnqueueFolderBrowser();

                this.CommHandler.DoOperations();
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR,
                    string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The enqueue folder browser.
        /// </summary>
        private void EnqueueFolderBrowser()
        {
            // The re-listing prefers the loaded directory and falls back to the typed path. The
            // root is passed only for rooted paths; otherwise it is null.
            string currentPath;
            if (this.fbRTU.CurrentDirectory != null)
            {
                currentPath = this.fbRTU.CurrentDirectory.FullName;
            }
            else
            {
                currentPath = this.fbRTU.CustomPathText;
            }

            string restoreRoot = null;
            if (PathConversion.IsDosPathRooted(currentPath))
            {
                restoreRoot = PathConversion.GetDosPathRoot(currentPath);
            }

            var folderBrowser = new FolderBrowser(currentPath, restoreRoot);
            folderBrowser.Completed += this.FolderBrowser_Complete;
            this.CommHandler.EnqueueOperation(folderBrowser);
        }

        /// <summary>
        /// The copy rtu to pc.
        /// </summary>
        private void CopyRTUtoPCItems()
        {
            try
            {
                // The receive target may come from typed text in the PC pane. Files and
                // directories are queued before the operations are started.
                string dirPath = this.GetAppendDirectoryName(this.fbPC, true);

                // Queue local files.
                this.EnqueueFileReceivers(this.fbRTU.SelectedFiles, dirPath);

                // Queue directories.
                foreach (DirectoryObject dirObj in this.fbRTU.SelectedDirectories)
                {
                    var dirReceiver = new DosDirectoryReceive(
                        dirObj.FullName, dirObj.FullName, dirPath, this.Terminal.TFTPHost, this.Terminal.TFTPPort);
                    dirReceiver.ProgressChanged += this.DirReceive_ProgressChanged;
                    dirReceiver.Completed += this.DirReceive_Completed;
                    this.CommHandler.EnqueueOperation(dirReceiver);
                }

                this.CommHandler.DoOperations();
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR,
                    string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The enqueue file receivers.
        /// </summary>
        /// <param name="files">
        /// The files.
        /// </param>
        /// <param name="basePath">
        /// The base path.
        /// </param>
        private void EnqueueFileReceivers(IEnumerable<FileObject> files, string basePath)
        {
            // takes care of in-path files regardless of selected status
            foreach (FileObject fileObj in files)
            {
                // The local destination is the target folder plus the RTU file's name. For
                // example, "C:\IN\" and "CFG.DAT" give "C:\IN\CFG.DAT".
                FileHandler fileReceiver = this.CreateFileReceiver(fileObj.FullName, basePath + fileObj.Name, fileObj.Size);
                this.CommHandler.EnqueueOperation(fileReceiver);
            }
        }

        /// <summary>
        /// Copy match PC-items to checked RTU directories.
        /// </summary>
        private void CopyPCtoRTUItems()
        {
            try
            {
                foreach (FileObject file in this.fbPC.SelectedFiles)
                {
                    // Each local file is sent under its short 8.3 name, taken from the PC path.
                    // The RTU side therefore receives names that fit that format.
                    string appendDirName = this.GetAppendDirectoryName(this.fbRTU, true);
                    string srcShort = Veldelor.RtuTerminal.Comm.Dos.PathConversion.GetPathShortName(file.FullName);
                    FileHandler fileSender = this.CreateFileSender(file, appendDirName + Path.GetFileName(srcShort));
                    this.CommHandler.EnqueueOperation(fileSender);
                }

                foreach (DirectoryObject dir in this.fbPC.SelectedDirectories)
                {
                    // Selected directories go to the RTU pane's CurrentPath, not to the folder
                    // built for the files above.
                    DosDirectorySender dirSender = this.CreateCopyDirectory(dir.FullName, this.fbRTU.CurrentPath);
                    this.CommHandler.EnqueueOperation(dirSender);
                }
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR, 
                    string.Empty, 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
            }

            // make sure file browser remains intact
            this.EnqueueFolderBrowser();

            // start copying
            this.CommHandler.DoOperations();
        }

        /// <summary>
        /// Copies a directory.
        /// </summary>
        /// <param name="sourcePath">
        /// The source path.
        /// </param>
        /// <param name="targetPath">
        /// The target path.
        /// </param>
        /// <returns>
        /// The Veldelor.RtuTerminal.Comm.Dos.DosDirectorySender.
        /// </returns>
        private DosDirectorySender CreateCopyDirectory(string sourcePath, string targetPath)
        {
            var dirSender = new DosDirectorySender(
                sourcePath, sourcePath, targetPath, this.Terminal.TFTPHost, this.Terminal.TFTPPort);
            dirSender.Initialized += new EventHandler(this.DirSender_Initialized);
            dirSender.ProgressChanged += new ProgressChangedEventHandler(this.DirSender_Progress);
            return dirSender;
        }

        /// <summary>
        /// The create file sender.
        /// </summary>
        /// <param name="fileObj">
        /// The file obj.
        /// </param>
        /// <param name="targetName">
        /// The target name.
        /// </param>
        /// <returns>
        /// The Veldelor.RtuTerminal.Comm.Dos.FileHandler.
        /// </returns>
        /// <exception cref="FileNotFoundException">
        /// </exception>
        private FileHandler CreateFileSender(FileObject fileObj, string targetName)
        {
            return this.CreateFileSender(fileObj.FullName, targetName);
        }

        /// <summary>
        /// The create file sender.
        /// </summary>
        /// <param name="sourceName">
        /// The source name.
        /// </param>
        /// <param name="targetName">
        /// The target name.
        /// </param>
        /// <returns>
        /// The Veldelor.RtuTerminal.Comm.Dos.FileHandler.
        /// </returns>
        /// <exception cref="FileNotFoundException">
        /// </exception>
        private FileHandler CreateFileSender(string sourceName, string targetName)
        {
            // Row status is cleared only when no operation is running, so marks from transfers
            // still in progress stay visible.
            if (this.CommHandler.CurrentOperation == null)
            {
                this.fbPC.ClearAllStatus();
                this.fbRTU.ClearAllStatus();
            }

            // The source must still exist when the transfer is queued. Otherwise
            // FileNotFoundException is thrown to the caller, which does not catch it.
            if (File.Exists(sourceName))
            {
                long fileSize = new FileInfo(sourceName).Length;
                var fileSender = new FileHandler(
                    sourceName, fileSize, targetName, true, this.Terminal.TFTPHost, this.Terminal.TFTPPort);

                // Add event for progress report form updating.
                fileSender.Initialized += new EventHandler(FileSender_Initialized);
                fileSender.ProgressChanged += new ProgressChangedEventHandler(FileSender_Progress);
                fileSender.Completed += new EventHandler(FileSender_Complete);

                // Record the local file
                this.fbPC.UpdateRowColor(sourceName, Color.Gray);
                return fileSender;
            }

            throw new FileNotFoundException(
                "The requested transfer source file could not be found", sourceName);
        }

        /// <summary>
        /// The create file receiver.
        /// </summary>
        /// <param name="sourceName">
        /// The source name.
        /// </param>
        /// <param name="destinationName">
        /// The destination name.
        /// </param>
        /// <param name="expectedSourceSize">
        /// The expected source size.
        /// </param>
        /// <returns>
        /// The Veldelor.RtuTerminal.Comm.Dos.FileHandler.
        /// </returns>
        private FileHandler CreateFileReceiver(string sourceName, string destinationName, long expectedSourceSize)
        {
            if (this.CommHandler.CurrentOperation == null)
            {
                this.fbPC.ClearAllStatus();
                this.fbRTU.ClearAllStatus();
            }

            // For receive the source is what we're targeting, and vice versa...
            var fileReceiver = new FileHandler(
                destinationName, expectedSourceSize, sourceName, false, this.Terminal.TFTPHost, this.Terminal.TFTPPort);

            // Add event for progress report form updating.
            fileReceiver.Initialized += new EventHandler(this.FileReceiver_Initialized);
            fileReceiver.ProgressChanged += new ProgressChangedEventHandler(this.FileReceiver_Progress);
            fileReceiver.Completed += new EventHandler(this.FileReceiver_Completed);

            // Record the RTU File
            this.fbRTU.UpdateRowColor(sourceName, Color.Gray);            
            return fileReceiver;
        }

        /// <summary>
        /// Function to query for data of the subject file browser, and 
        /// give the directory information back for file handling.
        /// </summary>
        /// <param name="fb">
        /// File Browser.
        /// </param>
        /// <param name="useCustomDirText">
        /// True if custom data is requested.
        /// </param>
        /// <returns>
        /// Directory information for file handling.
        /// </returns>
        public string GetAppendDirectoryName(FileBrowser fb, bool useCustomDirText)
        {
            // The current directory takes priority. Typed path text is used only when the caller
            // allows it and the text is rooted. Otherwise the call throws
            // InvalidOperationException, which callers turn into the no-directory message.
            // The RTU's paths are DOS paths, with backslashes whatever the PC's are.
            bool rtu = fb == this.fbRTU;
            string dirName;
            if (fb.CurrentDirectory != null)
            {
                dirName = fb.CurrentDirectory.FullName;
            }
            else if ((rtu ? PathConversion.IsDosPathRooted(fb.CustomPathText) : Path.IsPathRooted(fb.CustomPathText)) && useCustomDirText)
            {
                dirName = fb.CustomPathText;
            }
            else
            {
                throw new InvalidOperationException("No directory chosen");
            }

            // Exactly one separator is left at the end, so callers can append a bare name. For
            // example, "C:\DATA\" and "C:\DATA" both become "C:\DATA\".
            char separator = rtu ? '\\' : Path.DirectorySeparatorChar;
            return dirName.TrimEnd(separator) + separator;
        }

        /// <summary>
        /// The build directory child entries.
        /// </summary>
        /// <param name="dir">
        /// The dir.
        /// </param>
        /// <param name="parent">
        /// The parent.
        /// </param>
        private void BuildRTUDirectoryChildEntries(RtuDirectory dir, DirectoryObject parent)
        {
            // directories first, add to the parent's dir list
            foreach (RtuDirectory oDir in dir.Directories.OrderBy(odir => odir.Name))
            {
                // Directories are added in name order, and the function recurses into each one, so
                // the whole RTU tree is indexed in one FileSystem.
                var newDir = new DirectoryObject(oDir.Name, oDir.FullPath, oDir.Date, parent.FullName);
                this.mRTUFileSystem.AddDirectory(newDir);
                this.BuildRTUDirectoryChildEntries(oDir, newDir);
            }

            // add files, since all are partial names directory is AND-ed not OR-ed in...
            foreach (RtuFile oFile in dir.Files.OrderBy(ofile => ofile.Name))
            {
                var newFile = new FileObject(oFile.Name, oFile.Extension, oFile.Size, oFile.Date, parent.FullName);
                this.mRTUFileSystem.AddFile(newFile);
            }
        }

        /// <summary>
        /// The refresh rtu file system.
        /// </summary>
        /// <param name="rootDir">
        /// The root dir.
        /// </param>
        /// <param name="matchPath">
        /// The match path.
        /// </param>
        private void RefreshRTUFileSystem(RtuDirectory rootDir, string matchPath)
        {
            this.mRTUFileSystem = new FileSystem();

            if (rootDir != null)
            {
                // The names of the selected files are captured before the tree is rebuilt. They
                // are selected again only if the matched directory still exists.
                string[] selectedItems = this.fbRTU.SelectedFiles.Select(fo => fo.PartialName).ToArray();
                var rootObj = new DirectoryObject(rootDir.Name, rootDir.FullPath, rootDir.Date, null);
                this.mRTUFileSystem.AddDirectory(rootObj);

                this.BuildRTUDirectoryChildEntries(rootDir, rootObj);

                if (!string.IsNullOrEmpty(matchPath))
                {
                    DirectoryObject dirObj;
                    // If the requested path has vanished from the new listing, the browser falls
                    // back to the root of the listing.
                    if (rootObj.System.Directories.TryGetValue(matchPath, out dirObj))
                    {
                        this.fbRTU.SelectFileNames(selectedItems);
                        this.RefreshRTUDirectory(matchPath);
                        return;
                    }
                }
                
                this.RefreshRTUDirectory(rootObj.FullName);
                return;
            }

            // A null root means the listing failed or returned nothing, so the RTU pane is
            // cleared.
            this.RefreshRTUDirectory(null);
        }

        /// <summary>
        /// The refresh pc file system.
        /// </summary>
        /// <param name="rootDirectory">
        /// The root directory.
        /// </param>
        private void RefreshPCFiles(DirectoryInfo rootDirectory)
        {
            this.fbPC.CurrentDirectory = new DirectoryObject(rootDirectory.Name, rootDirectory.FullName, rootDirectory.LastWriteTime, null);
        }

        /// <summary>
        /// The update visible pc items.
        /// </summary>
        private void UpdateVisiblePCItems()
        {
            foreach (FileHandler fileSender in
                this.CommHandler.Operations.OfType<FileHandler>().Where(fh => fh.SendToRTU))
            {
                // Queued sends are shown in gray again after the listing is rebuilt, because
                // re-listing drops row colours.
                this.fbPC.UpdateRowColor(fileSender.LocalFile, Color.Gray);
            }

            foreach (DosDirectorySender dirSender in
                this.CommHandler.Operations.OfType<DosDirectorySender>())
            {
                this.fbPC.UpdateRowColor(dirSender.SourcePath, Color.Gray);
            }
        }

        /// <summary>
        /// The update visible rtu items.
        /// </summary>
        private void UpdateVisibleRTUItems()
        {
            foreach (DosFileReceiver fileReceiver in
                this.CommHandler.Operations.OfType<DosFileReceiver>())
            {
                this.fbRTU.UpdateRowColor(fileReceiver.Identifier, Color.Gray);
            }
        }

        /// <summary>
        /// The rename item.
        /// </summary>
        /// <param name="caption">
        /// The caption.
        /// </param>
        /// <param name="oldName">
        /// The old name.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        private static string RenameItem(string caption, string oldName)
        {
            var tbDiag = new TextBoxDialog();
            tbDiag.Value = oldName;
            tbDiag.Caption = caption;
            DialogResult dres = tbDiag.ShowDialog();
            if (dres == DialogResult.OK)
            {
                return tbDiag.Value;
            }

            return oldName;
        }

        /// <summary>
        /// Queries the user for the new name, then executes renaming functions based
        /// on the type of the selected item, directory being treated as both.
        /// </summary>
        /// <param name="caption">
        /// The caption.
        /// </param>
        /// <param name="fb">
        /// The fb.
        /// </param>
        /// <param name="fileRename">
        /// The file rename.
        /// </param>
        /// <param name="dirRename">
        /// The dir rename.
        /// </param>
        private static void RenameFbItem(string caption, FileBrowser fb, Action<string, string> fileRename, Action<string, string> dirRename)
        {
            int fileCount = fb.SelectedFiles.Count();
            int dirCount = fb.SelectedDirectories.Count();

            // Rename acts only when exactly one item is selected, and it does nothing for none or
            // several. An empty or unchanged name is also ignored.
            if (fileCount + dirCount == 1)
            {
                if (fileCount == 1)
                {
                    FileObject file = fb.SelectedFiles.ElementAt(0);
                    string oldName = file.Name;
                    string newName = RenameItem(caption, oldName);
                    if (!newName.Equals(oldName) && newName.Length > 0)
                    {
                        fileRename.Invoke(oldName, newName);
                    }
                }
                else
                {
                    DirectoryObject dirObj = fb.SelectedDirectories.ElementAt(0);
                    string oldName = dirObj.Name;
                    string newName = RenameItem(caption, oldName);
                    if (!newName.Equals(oldName) && newName.Length > 0)
                    {
                        dirRename(oldName, newName);
                    }
                }
            }
        }

        /// <summary>
        /// Renames an RTU path item.
        /// </summary>
        private void RenameRTUItem()
        {
            RenameFbItem(
                "New name", this.fbRTU, this.FinishRenameRTUItem, this.FinishRenameRTUItem);
        }

        /// <summary>
        /// Renames a PC path item.
        /// </summary>
        private void RenamePCItem()
        {
            // The PC pane is refreshed even if the rename was cancelled or failed.
            RenameFbItem(
                "New name", this.fbPC, this.FinishRenamePCFile, this.FinishRenamePCDir);

            // Let the PC refresh
            this.RefreshPCDirectory();
        }

        /// <summary>
        /// The finish rename pc item.
        /// </summary>
        /// <param name="oldName">
        /// The old name.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        private void FinishRenamePCFile(string oldName, string newName)
        {
            try
            {
                string dirPath = this.GetAppendDirectoryName(this.fbPC, false);
                File.Move(dirPath + oldName, dirPath + newName);
                FinishRenameFbItem(dirPath + oldName, dirPath + newName, this.fbPC);
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR,
                    string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (IOException err)
            {
                MessageBox.Show("Error renaming: " + err.Message);
            }
        }

        /// <summary>
        /// The finish rename pc item.
        /// </summary>
        /// <param name="oldName">
        /// The old name.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        private void FinishRenamePCDir(string oldName, string newName)
        {
            try
            {
                string dirPath = this.GetAppendDirectoryName(this.fbPC, false);
                Directory.Move(dirPath + oldName, dirPath + newName);
                FinishRenameFbItem(dirPath + oldName, dirPath + newName, this.fbPC);
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(
                    NO_CURRENT_DIR_ERROR,
                    string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (IOException err)
            {
                MessageBox.Show("Error renaming: " + err.Message);
            }
        }

        /// <summary>
        /// The finish rename file browser item.
        /// </summary>
        /// <param name="oldPath">
        /// The old path.
        /// </param>
        /// <param name="newPath">
        /// The new path.
        /// </param>
        /// <param name="fb">
        /// The fb.
        /// </param>
        private static void FinishRenameFbItem(string oldPath, string newPath, FileBrowser fb)
        {
            IEnumerable<string> changedPaths = RemoveSavedCheckedPath(oldPath, fb);
            
            // Probably always only one file/dir but loop should handle
            // both sub-sets of changed paths plus actual name path.
            IEnumerable<string> newPaths = changedPaths.Select(old => old.Replace(oldPath, newPath));
            foreach (string np in newPaths)
            {
                fb.SavedCheckedPaths.Add(np);
            }
        }

        /// <summary>
        /// The remove saved checked path.
        /// </summary>
        /// <param name="directoryName">
        /// The directory name.
        /// </param>
        /// <param name="fb">
        /// The fb.
        /// </param>
        /// <returns>
        /// The matched paths.
        /// </returns>
        private static IEnumerable<string> RemoveSavedCheckedPath(string directoryName, FileBrowser fb)
        {
            // Trim extra path separator to avoid trimming possible root dir. An RTU (DOS) path
            // takes backslashes, a PC path the PC's separator (under Mono "/").
            char separator = PathConversion.IsDosPathRooted(directoryName) ? '\\' : Path.DirectorySeparatorChar;
            directoryName = directoryName.TrimEnd(separator);

            // Enumeration problem, separate the queries and the call
            // to RemoveAll. Then return the initial query information.
            var removedPaths = new List<string>();
            // Matching ignores case and takes the path itself and everything beneath it. A
            // separator is appended so that "C:\LOG" does not match "C:\LOGS". The matches are
            // collected before RemoveAll because the list cannot be changed while it is being
            // enumerated.
            removedPaths.AddRange(fb.SavedCheckedPaths.Where(path => path.StartsWith(directoryName + separator, StringComparison.CurrentCultureIgnoreCase)
                || path.Equals(directoryName, StringComparison.CurrentCultureIgnoreCase)));
            fb.SavedCheckedPaths.RemoveAll(
                path => path.StartsWith(directoryName + separator, StringComparison.CurrentCultureIgnoreCase)
                    || path.Equals(directoryName, StringComparison.CurrentCultureIgnoreCase));

            return removedPaths;
        }

        /// <summary>
        /// Deletes the selected host items.
        /// </summary>
        private void DeleteCheckedPCItems()
        {
            bool allSucceeded = true;
            foreach (DirectoryObject dirObj in this.fbPC.SelectedDirectories)
            {
                try
                {
                    // Read-only and other attributes are cleared on every file first, because
                    // Directory.Delete refuses read-only files. A failure in any step marks the
                    // whole batch as not fully successful and moves on.
                    string dirPath = this.GetAppendDirectoryName(this.fbPC, false);
                    string[] files = Directory.GetFiles(dirObj.FullName, "*.*", SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }

                    Directory.Delete(dirObj.FullName, true);
                    RemoveSavedCheckedPath(dirObj.FullName, this.fbPC);
                }
                catch (Exception)
                {
                    allSucceeded = false;
                    // Care not about error handling.
                }
            }

            foreach (FileObject fObj in this.fbPC.SelectedFiles)
            {
                try
                {
                    File.SetAttributes(fObj.FullName, FileAttributes.Normal);
                    File.Delete(fObj.FullName);
                    RemoveSavedCheckedPath(fObj.FullName, this.fbPC);
                }
                catch (Exception)
                {
                    // Care not about error handling.
                    allSucceeded = false;
                }
            }

            if (!allSucceeded)
            {
                MessageBox.Show("Not all removes were successful.");
            }

            // Restore
            this.RefreshPCDirectory();
        }

        /// <summary>
        /// Deletes the RTU objects
        /// </summary>
        private void DeleteCheckedRTUItems()
        {
            foreach (DirectoryObject dirObj in this.fbRTU.SelectedDirectories)
            {
                // Removals are queued before the saved marks are dropped. The marks go even if the
                // RTU later reports a failure.
                var dirRemove = new DosDirectoryRemove(dirObj.Name, dirObj.FullName, true);
                RemoveSavedCheckedPath(dirObj.FullName, this.fbRTU);
                this.CommHandler.EnqueueOperation(dirRemove);
            }

            foreach (FileObject fObj in this.fbRTU.SelectedFiles)
            {
                var patternDelete = new DosPatternDelete(null, fObj.FullName);
                RemoveSavedCheckedPath(fObj.FullName, this.fbRTU);
                this.CommHandler.EnqueueOperation(patternDelete);
            }

            // make sure file browser remains intact
            this.EnqueueFolderBrowser();

            // start copying
            this.CommHandler.DoOperations();
        }

        /// <summary>
        /// The create pc folder.
        /// </summary>
        private void CreatePCFolder()
        {
            TextBoxDialog dialog = CreateNewFolderDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string dirName = this.GetAppendDirectoryName(this.fbPC, false);
                try
                {
                    // Only IOException is reported. An invalid name raises ArgumentException,
                    // which propagates. A missing current directory throws
                    // InvalidOperationException before the try.
                    Directory.CreateDirectory(dirName + dialog.Value);
                    this.RefreshPCDirectory();
                }
                catch (IOException err)
                {
                    MessageBox.Show("Error creating the directory: " + err.Message);
                }
            }
        }

        /// <summary>
        /// The create rtu folder.
        /// </summary>
        private void CreateRTUFolder()
        {
            TextBoxDialog dialog = CreateNewFolderDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                var createDirectory = new DosDirectoryCreateStructure(
                    null, this.GetAppendDirectoryName(this.fbRTU, false) + dialog.Value);
                this.CommHandler.EnqueueOperation(createDirectory);
                this.EnqueueFolderBrowser();

                // start copying
                this.CommHandler.DoOperations();
            }
        }

        /// <summary>
        /// The refresh last focused file browser.
        /// </summary>
        private void RefreshLastFocusedFileBrowser()
        {
            if (this.LastFocusedFileBrowser == this.fbPC)
            {
                // Active toolstrip buttons.
                this.tsCommands.Visible = true;
                foreach (ToolStripItem item in this.tsCommands.Items)
                {
                    // Button alignment follows the active pane, on the left for the PC pane and on
                    // the right for the RTU pane, as a visual cue for the copy direction.
                    item.Alignment = ToolStripItemAlignment.Left;
                }

                // Configure commands.
                this.mActionCopy = this.CopyPCtoRTUItems;
                this.mActionNewFolder = this.CreatePCFolder;
                this.mActionDelete = this.DeleteCheckedPCItems;
                this.mActionRefreshView = this.RefreshPCDirectory;
                this.mActionRename = this.RenamePCItem;
                this.mActionSelectAllFiles = this.fbPC.CheckAllFiles;
                this.mActionDeselectAllFiles = () => this.fbPC.CheckAllFiles(false);
            }
            else if (this.LastFocusedFileBrowser == this.fbRTU)
            {
                // Activate toolstrip buttons.
                this.tsCommands.Visible = true;
                foreach (ToolStripItem item in this.tsCommands.Items)
                {
                    item.Alignment = ToolStripItemAlignment.Right;
                }

                // Configure button commands.
                this.mActionCopy = this.CopyRTUtoPCItems;
                this.mActionNewFolder = this.CreateRTUFolder;
                this.mActionDelete = this.DeleteCheckedRTUItems;
                this.mActionRefreshView = this.EnqueueFolderBrowser;
                this.mActionRename = this.RenameRTUItem;
                this.mActionSelectAllFiles = this.fbRTU.CheckAllFiles;
                this.mActionDeselectAllFiles = () => this.fbRTU.CheckAllFiles(false);
            }
            else
            {
                // Deactivate toolstrip buttons.
                this.tsCommands.Visible = false;

                // Configure button commands to do nothing.
                this.mActionCopy = () => { };
                this.mActionNewFolder = () => { };
                this.mActionDelete = () => { };
                this.mActionRefreshView = () => { };
            }
        }

        /// <summary>
        /// The fb rtu_ directory double clicked.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbRTU_DirectoryDoubleClicked(object sender, ValueEventArgs<string> e)
        {
            this.RefreshRTUDirectory(e.Value);
            this.UpdateVisibleRTUItems();
        }

        /// <summary>
        /// The refresh rtu directory.
        /// </summary>
        private void RefreshRTUDirectory()
        {
            this.RefreshRTUDirectory(this.fbRTU.CurrentPath);
        }

        /// <summary>
        /// Sets the file browsers current directory by path.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        private void RefreshRTUDirectory(string path)
        {
            DirectoryObject dirObj;
            // A path that is not in the last listing, or none (a listing that named no
            // directory), clears the pane instead of keeping stale contents.
            if (path != null && this.mRTUFileSystem.Directories.TryGetValue(path, out dirObj))
            {
                this.fbRTU.CurrentDirectory = dirObj;
            }
            else
            {
                this.fbRTU.CurrentDirectory = null;
            }

            this.UpdateVisibleRTUItems();
        }

        /// <summary>
        /// The fb pc_ directory double clicked.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbPC_DirectoryDoubleClicked(object sender, ValueEventArgs<string> e)
        {
            this.RefreshPCDirectory(e.Value);
            this.UpdateVisiblePCItems();
        }

        /// <summary>
        /// The refresh pc directory.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        private void RefreshPCDirectory(string path)
        {
            // One trailing separator is enforced so that directory keys are consistent. For
            // example, "C:\DATA" becomes "C:\DATA\" (under Mono "/tmp" becomes "/tmp/").
            char separator = Path.DirectorySeparatorChar;
            path = path.TrimEnd(separator) + separator;
            this.mPCCurrentFileSystem = new FileSystem();

            // The separator is removed again before taking the parent and the name, so that
            // GetFileName returns the folder name and not an empty string. A root has no parent
            // (Mono's "/" would leave nothing to take one from).
            string parentPath = path.Length > 1 ? Path.GetDirectoryName(path.TrimEnd(separator)) : null;

            string dirName = Path.GetFileName(path.TrimEnd(separator));
            var dirObj = new DirectoryObject(dirName, path, DateTime.Now, parentPath);
            this.mPCCurrentFileSystem.AddDirectory(dirObj);
            var currentDir = new DirectoryInfo(path);
            int totalErrors = 0;

            try
            {
                foreach (DirectoryInfo childDir in currentDir.GetDirectories().OrderBy(childDir => childDir.Name))
                {
                    this.mPCCurrentFileSystem.AddDirectory(new DirectoryObject(childDir.Name, childDir.FullName, DateTime.Now, dirObj.FullName));
                }

                foreach (FileInfo childFile in currentDir.GetFiles().OrderBy(childFile => childFile.Name))
                {
                    string partialName;
                    // The extension is stripped from the name for display. For example, "log.txt"
                    // is stored as "log" with the extension "txt".
                    if (childFile.Name.EndsWith(childFile.Extension))
                    {
                        partialName = childFile.Name.Substring(0, childFile.Name.Length - childFile.Extension.Length);
                    }
                    else
                    {
                        partialName = childFile.Name;
                    }

                    this.mPCCurrentFileSystem.AddFile(
                        new FileObject(
                            partialName,
                            childFile.Extension.TrimStart('.'),
                            childFile.Length,
                            childFile.LastWriteTime,
                            dirObj.FullName));
                }
            }
            catch (IOException)
            {
                // lazy scumbag error suppression, partial listings are not worth the hassle of passing to the user
                totalErrors++;
            }
            catch (UnauthorizedAccessException)
            {
                totalErrors++;
            }

            // The directory is set even after an error, so the path the user asked for is always
            // shown.
            this.fbPC.CurrentDirectory = dirObj;
        }

        /// <summary>
        /// The refresh pc directory.
        /// </summary>
        private void RefreshPCDirectory()
        {
            this.RefreshPCDirectory(this.fbPC.CurrentPath);
        }

        /// <summary>
        /// The fb pc_ directory needed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbPC_DirectoryNeeded(object sender, ValueEventArgs<string> e)
        {
            this.RefreshPCDirectory(e.Value);
        }

        /// <summary>
        /// The file sender_ initialized.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileSender_Initialized(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbPC.UpdateRowColor(((FileHandler)sender).LocalFile, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The file sender_ progress.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileSender_Progress(object sender, ProgressChangedEventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbPC.UpdateRowStatus(((FileHandler)sender).LocalFile, e.ProgressPercentage.ToString());
                    this.fbPC.UpdateRowColor(((FileHandler)sender).LocalFile, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The file sender_ complete.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileSender_Complete(object sender, EventArgs e)
        {
            FileHandler fileSender = (FileHandler)sender;
            this.BeginInvoke((Action)(() =>
                {
                    this.fbPC.UpdateRowColor(fileSender.LocalFile, Color.Green);
                    // A completed send clears the file's check mark, so running Copy again does
                    // not send it a second time.
                    this.fbPC.CheckPath(fileSender.LocalFile, false);
                }));
        }

        /// <summary>
        /// The file receiver_ initialized.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileReceiver_Initialized(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbRTU.UpdateRowColor(((FileHandler)sender).RemoteFile, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The file receiver_ complete.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileReceiver_Completed(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbRTU.UpdateRowColor(((FileHandler)sender).RemoteFile, Color.Green);
                    this.fbRTU.CheckPath(((FileHandler)sender).RemoteFile, false);

                    // this line should be in a form that supports multiple updates simultaneously
                    this.RefreshPCDirectory();
                }));
        }

        /// <summary>
        /// The file receiver_ progress.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FileReceiver_Progress(object sender, ProgressChangedEventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbRTU.UpdateRowStatus(((FileHandler)sender).RemoteFile, e.ProgressPercentage.ToString());
                    this.fbRTU.UpdateRowColor(((FileHandler)sender).RemoteFile, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The dir sender_ progress.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void DirSender_Progress(object sender, ProgressChangedEventArgs e)
        {
            DosDirectorySender dirSender = (DosDirectorySender)sender;
            this.BeginInvoke((Action)(() =>
                {
                    this.fbPC.UpdateRowStatus(dirSender.SourcePath, e.ProgressPercentage.ToString());
                    this.fbPC.UpdateRowColor(dirSender.SourcePath, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The dir sender_ initialized.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void DirSender_Initialized(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() =>
                {
                    this.fbPC.UpdateRowStatus(((DosDirectorySender)sender).SourcePath, "0");
                    this.fbPC.UpdateRowColor(((DosDirectorySender)sender).SourcePath, Color.LimeGreen);
                    // The PC directory is re-listed when a directory send starts. This re-listing
                    // may clear the status just set on the row.
                    this.RefreshPCDirectory();
                }));
        }

        /// <summary>
        /// The dir receiver_ progress.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void DirReceive_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DosDirectoryReceive receiver = (DosDirectoryReceive)sender;
            this.BeginInvoke((Action)(() =>
                {
                    this.fbRTU.UpdateRowStatus(receiver.SourcePath, e.ProgressPercentage.ToString());
                    this.fbRTU.UpdateRowColor(receiver.SourcePath, Color.LimeGreen);
                }));
        }

        /// <summary>
        /// The dir receiver_ complete.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void DirReceive_Completed(object sender, EventArgs e)
        {
            DosDirectoryReceive receiver = (DosDirectoryReceive)sender;
            this.BeginInvoke((Action)(() =>
                {
                    this.fbRTU.UpdateRowColor(receiver.SourcePath, Color.Green);
                }));
            // The PC pane is refreshed in a separate UI call, after the RTU row has been coloured.
            this.BeginInvoke((Action)(() =>
                {
                    this.RefreshPCDirectory();
                }));
        }

        /// <summary>
        /// Handles main toolbar delete file click to independent button event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbDeleteFile_Click(object sender, EventArgs e)
        {
            // These toolbar buttons run the same actions as the keyboard shortcuts, so they follow
            // whichever pane last had focus.
            this.mActionDelete();
        }

        /// <summary>
        /// Handles main toolbar copy to independent button event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbCopy_Click(object sender, EventArgs e)
        {
            this.mActionCopy();
        }

        /// <summary>
        /// Toolstrip button for the toolbar to refresh the focused file browser, as Ctrl+R does.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbRefresh_Click(object sender, EventArgs e)
        {
            this.mActionRefreshView();
        }

        /// <summary>
        /// The tsb new folder_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbNewFolder_Click(object sender, EventArgs e)
        {
            this.mActionNewFolder();
        }

        /// <summary>
        /// Toolstrip button for the toolbar to invoke rename on the focused file browser.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbRename_Click(object sender, EventArgs e)
        {
            this.mActionRename();
        }

        /// <summary>
        /// The tsb select all_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void tsbSelectAll_Click(object sender, EventArgs e)
        {
            this.mActionSelectAllFiles();
        }

        /// <summary>
        /// The fb rtu_ directory needed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void fbRTU_DirectoryNeeded(object sender, ValueEventArgs<string> e)
        {
            // A directory already in the last RTU listing is shown at once. Otherwise a new
            // listing is requested, and only rooted paths are accepted.
            if (this.mRTUFileSystem != null && this.mRTUFileSystem.Directories.ContainsKey(e.Value))
            {
                this.RefreshRTUDirectory(PathComparer.TransformName(e.Value));
            }
            else
            {
                string restoreRoot = string.Empty;
                try
                {
                    // The root of the RTU's DOS path (a drive or a leading backslash); a failure
                    // is treated the same as an unrooted path.
                    restoreRoot = PathConversion.GetDosPathRoot(e.Value);
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(restoreRoot))
                {
                    var folderBrowser = new FolderBrowser(e.Value, restoreRoot);
                    folderBrowser.Completed += this.FolderBrowser_Complete;

                    this.CommHandler.EnqueueOperation(folderBrowser);

                    this.CommHandler.DoOperations();
                }
                else
                {
                    MessageBox.Show("The path entered must be rooted.");
                }
            }
        }

        /// <summary>
        /// Handles the finish of a file folder task.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void FolderBrowser_Complete(object sender, EventArgs e)
        {
            FolderBrowser folderBrowser = (FolderBrowser)sender;
            // EndInvoke blocks the calling communication thread until the UI has rebuilt the tree.
            // The next operation therefore sees the new listing.
            this.EndInvoke(this.BeginInvoke((Action)(() =>
                {
                    this.RefreshRTUFileSystem(folderBrowser.RootDirectory, folderBrowser.Identifier);
                })));
        }

        /// <summary>
        /// Properties of the current file system of files controlled
        /// by this terminal instance.
        /// </summary>
        private FileSystem mPCCurrentFileSystem;

        /// <summary>
        /// Properties of the current file system of files communicated
        /// with by this terminal instance.
        /// </summary>
        private FileSystem mRTUFileSystem;
    }
}
