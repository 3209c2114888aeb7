namespace Veldelor.RtuTerminal.Controls.Browsing
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    using Veldelor.Technology;

    /// <summary>
    /// Lists one directory of a <see cref="FileSystem"/> with a check box per entry, under a path
    /// box that takes a typed path or one of the selectable roots. The host builds the listings:
    /// it answers <see cref="DirectoryNeeded"/> and <see cref="DirectoryDoubleClicked"/> by setting
    /// <see cref="CurrentDirectory"/>.
    /// </summary>
    public class FileBrowser : UserControl
    {
        /// <summary>
        /// Name shown on the row that leads to the parent directory.
        /// </summary>
        private const string PARENT_ROW = "..";

        /// <summary>
        /// The path box.
        /// </summary>
        private ComboBox cbxPath;

        /// <summary>
        /// The entries of the current directory.
        /// </summary>
        private ListView lvwItems;

        /// <summary>
        /// The status column.
        /// </summary>
        private ColumnHeader colStatus;

        /// <summary>
        /// The shown directory.
        /// </summary>
        private DirectoryObject mCurrentDirectory;

        /// <summary>
        /// True while the rows are filled, so restored check marks do not change the saved ones.
        /// </summary>
        private bool mFilling;

        /// <summary>
        /// True while the second press of a double click is handled: it opens a row, and the
        /// check box the list toggles with it is put back.
        /// </summary>
        private bool mDoubleClicking;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileBrowser"/> class.
        /// </summary>
        public FileBrowser()
        {
            this.SavedCheckedPaths = new List<string>();

            this.cbxPath = new ComboBox();
            this.cbxPath.Dock = DockStyle.Top;
            this.cbxPath.DropDown += (sender, e) => this.OnBeforeListPaths(EventArgs.Empty);
            this.cbxPath.SelectionChangeCommitted += (sender, e) =>
                this.OnPathEvent(this.DirectoryNeeded, (string)this.cbxPath.SelectedItem);
            this.cbxPath.KeyDown += this.cbxPath_KeyDown;

            this.lvwItems = new ListView();
            this.lvwItems.Dock = DockStyle.Fill;
            this.lvwItems.View = View.Details;
            this.lvwItems.CheckBoxes = true;
            this.lvwItems.FullRowSelect = true;
            this.lvwItems.HideSelection = false;
            this.lvwItems.Columns.Add("Name", 200);
            this.lvwItems.Columns.Add("Size", 70, HorizontalAlignment.Right);
            this.lvwItems.Columns.Add("Modified", 120);
            this.colStatus = this.lvwItems.Columns.Add("Status", 50);
            this.lvwItems.MouseDown += (sender, e) => this.mDoubleClicking = e.Clicks > 1;
            this.lvwItems.MouseUp += (sender, e) => this.mDoubleClicking = false;
            this.lvwItems.ItemChecked += this.lvwItems_ItemChecked;
            this.lvwItems.ItemActivate += this.lvwItems_ItemActivate;

            // Dragged rows go as a file drop of their paths. Drops land on the list, which covers
            // the control, so they are passed on as the control's own.
            this.lvwItems.ItemDrag += this.lvwItems_ItemDrag;
            this.lvwItems.DragOver += (sender, e) => this.OnDragOver(e);
            this.lvwItems.DragDrop += (sender, e) => this.OnDragDrop(e);

            this.Controls.Add(this.lvwItems);
            this.Controls.Add(this.cbxPath);
        }

        /// <summary>
        /// Raised before the list of selectable paths drops down.
        /// </summary>
        public event EventHandler<EventArgs> BeforeListPaths;

        /// <summary>
        /// Raised with a path to show that the browser cannot show by itself: a typed path, a
        /// chosen root, the parent directory or a path given to <see cref="GotoPath"/>.
        /// </summary>
        public event EventHandler<ValueEventArgs<string>> DirectoryNeeded;

        /// <summary>
        /// Raised with the full path of a directory row that was double clicked.
        /// </summary>
        public event EventHandler<ValueEventArgs<string>> DirectoryDoubleClicked;

        /// <summary>
        /// Gets or sets a value indicating whether directories may be renamed in place.
        /// </summary>
        public bool AllowDirectoryRenaming { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files may be renamed in place.
        /// </summary>
        public bool AllowFileRenaming { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control, and its list, take drops.
        /// </summary>
        public override bool AllowDrop
        {
            get
            {
                return base.AllowDrop;
            }

            set
            {
                base.AllowDrop = value;
                this.lvwItems.AllowDrop = value;
            }
        }

        /// <summary>
        /// Gets or sets the shown directory; null empties the list.
        /// </summary>
        public DirectoryObject CurrentDirectory
        {
            get
            {
                return this.mCurrentDirectory;
            }

            set
            {
                this.mCurrentDirectory = value;
                this.mFilling = true;
                this.lvwItems.BeginUpdate();
                this.lvwItems.Items.Clear();
                if (value != null)
                {
                    this.cbxPath.Text = value.FullName;
                    if (value.Parent != null)
                    {
                        this.lvwItems.Items.Add(new ListViewItem(new[] { PARENT_ROW, string.Empty, string.Empty, string.Empty }));
                    }

                    foreach (DirectoryObject dir in value.System.GetChildDirectories(value.FullName))
                    {
                        this.AddRow(dir, new[] { "[" + dir.Name + "]", string.Empty, dir.Modified.ToString("g") });
                    }

                    foreach (FileObject file in value.System.GetChildFiles(value.FullName))
                    {
                        this.AddRow(file, new[] { file.Name, file.Size.ToString(), file.Modified.ToString("g") });
                    }
                }

                this.lvwItems.EndUpdate();
                this.mFilling = false;
            }
        }

        /// <summary>
        /// Gets or sets the text of the path box, which may not be loaded yet.
        /// </summary>
        public string CustomPathText
        {
            get { return this.cbxPath.Text; }
            set { this.cbxPath.Text = value; }
        }

        /// <summary>
        /// Gets the shown path: the current directory's, else the text of the path box.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                return this.mCurrentDirectory != null ? this.mCurrentDirectory.FullName : this.CustomPathText;
            }
        }

        /// <summary>
        /// Gets or sets the index of the first visible row; -1 when there are no rows.
        /// </summary>
        public int VisibleIndexAtTop
        {
            get
            {
                return this.lvwItems.TopItem != null ? this.lvwItems.TopItem.Index : -1;
            }

            set
            {
                if (value >= 0 && value < this.lvwItems.Items.Count)
                {
                    this.lvwItems.TopItem = this.lvwItems.Items[value];
                }
            }
        }

        /// <summary>
        /// Gets the checked files of the current directory.
        /// </summary>
        public IEnumerable<FileObject> SelectedFiles
        {
            get { return this.lvwItems.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<FileObject>().ToList(); }
        }

        /// <summary>
        /// Gets the checked directories of the current directory.
        /// </summary>
        public IEnumerable<DirectoryObject> SelectedDirectories
        {
            get { return this.lvwItems.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<DirectoryObject>().ToList(); }
        }

        /// <summary>
        /// Gets the full paths of the checked entries, kept across listings.
        /// </summary>
        public List<string> SavedCheckedPaths { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the list has the focus.
        /// </summary>
        public bool FileBrowserFocused
        {
            get { return this.lvwItems.Focused; }
        }

        /// <summary>
        /// Gives the list the focus.
        /// </summary>
        public void FocusFileBrowser()
        {
            this.lvwItems.Focus();
        }

        /// <summary>
        /// Sets the paths the path box offers.
        /// </summary>
        /// <param name="paths">The paths.</param>
        public void SetSelectablePaths(IEnumerable<string> paths)
        {
            string text = this.cbxPath.Text;
            this.cbxPath.Items.Clear();
            this.cbxPath.Items.AddRange(paths.ToArray<object>());
            this.cbxPath.Text = text;
        }

        /// <summary>
        /// Asks the host for a directory by its path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <exception cref="ArgumentException">The path is empty or invalid.</exception>
        public void GotoPath(string path)
        {
            Path.GetFullPath(path);
            this.OnPathEvent(this.DirectoryNeeded, path);
        }

        /// <summary>
        /// Checks or unchecks the shown entry with the given path.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <param name="check">True to check.</param>
        public void CheckPath(string fullPath, bool check)
        {
            ListViewItem row = this.FindRow(fullPath);
            if (row != null)
            {
                row.Checked = check;
            }
        }

        /// <summary>
        /// Checks all shown files.
        /// </summary>
        public void CheckAllFiles()
        {
            this.CheckAllFiles(true);
        }

        /// <summary>
        /// Checks or unchecks all shown files.
        /// </summary>
        /// <param name="check">True to check.</param>
        public void CheckAllFiles(bool check)
        {
            foreach (ListViewItem row in this.lvwItems.Items)
            {
                if (row.Tag is FileObject)
                {
                    row.Checked = check;
                }
            }
        }

        /// <summary>
        /// Clears the colour and status of every row.
        /// </summary>
        public void ClearAllStatus()
        {
            foreach (ListViewItem row in this.lvwItems.Items)
            {
                row.BackColor = this.lvwItems.BackColor;
                row.SubItems[this.colStatus.Index].Text = string.Empty;
            }
        }

        /// <summary>
        /// Colours the shown entry with the given path.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <param name="color">The colour.</param>
        public void UpdateRowColor(string fullPath, Color color)
        {
            ListViewItem row = this.FindRow(fullPath);
            if (row != null)
            {
                row.BackColor = color;
            }
        }

        /// <summary>
        /// Sets the status text of the shown entry with the given path.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <param name="text">The status, e.g. a progress percentage.</param>
        public void UpdateRowStatus(string fullPath, string text)
        {
            ListViewItem row = this.FindRow(fullPath);
            if (row != null)
            {
                row.SubItems[this.colStatus.Index].Text = text;
            }
        }

        /// <summary>
        /// Checks the shown files with the given names without extension.
        /// </summary>
        /// <param name="partialNames">The names.</param>
        public void SelectFileNames(string[] partialNames)
        {
            foreach (ListViewItem row in this.lvwItems.Items)
            {
                var file = row.Tag as FileObject;
                if (file != null && partialNames.Contains(file.PartialName))
                {
                    row.Checked = true;
                }
            }
        }

        /// <summary>
        /// Raises <see cref="BeforeListPaths"/>.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnBeforeListPaths(EventArgs e)
        {
            EventHandler<EventArgs> handler = this.BeforeListPaths;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises a path event.
        /// </summary>
        /// <param name="handler">The event's handlers.</param>
        /// <param name="path">The path.</param>
        private void OnPathEvent(EventHandler<ValueEventArgs<string>> handler, string path)
        {
            if (handler != null)
            {
                handler(this, new ValueEventArgs<string>(path));
            }
        }

        /// <summary>
        /// Adds a row for an entry, checked when its path is saved as checked.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <param name="columns">The column texts.</param>
        private void AddRow(PathObject entry, string[] columns)
        {
            var row = new ListViewItem(columns.Concat(new[] { string.Empty }).ToArray());
            row.Tag = entry;
            row.Checked = this.SavedCheckedPaths.Contains(entry.FullName, new PathComparer());
            this.lvwItems.Items.Add(row);
        }

        /// <summary>
        /// Finds the shown row of an entry by its path.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns>The row, or null if the entry is not shown.</returns>
        private ListViewItem FindRow(string fullPath)
        {
            var comparer = new PathComparer();
            return this.lvwItems.Items.Cast<ListViewItem>().FirstOrDefault(
                row => row.Tag is PathObject && comparer.Equals(((PathObject)row.Tag).FullName, fullPath));
        }

        /// <summary>
        /// Keeps the saved check marks in step with the rows.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void lvwItems_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (this.mDoubleClicking)
            {
                this.mDoubleClicking = false;
                e.Item.Checked = !e.Item.Checked;
                return;
            }

            var entry = e.Item.Tag as PathObject;
            if (this.mFilling || entry == null)
            {
                return;
            }

            var comparer = new PathComparer();
            this.SavedCheckedPaths.RemoveAll(path => comparer.Equals(path, entry.FullName));
            if (e.Item.Checked)
            {
                this.SavedCheckedPaths.Add(entry.FullName);
            }
        }

        /// <summary>
        /// Drags the selected rows as a file drop of their full paths.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void lvwItems_ItemDrag(object sender, ItemDragEventArgs e)
        {
            string[] paths = this.lvwItems.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<PathObject>().Select(p => p.FullName).ToArray();
            if (paths.Length > 0)
            {
                this.DoDragDrop(new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Opens a double clicked directory, or the parent directory.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void lvwItems_ItemActivate(object sender, EventArgs e)
        {
            if (this.lvwItems.SelectedItems.Count == 0)
            {
                return;
            }

            ListViewItem row = this.lvwItems.SelectedItems[0];
            if (row.Tag is DirectoryObject)
            {
                this.OnPathEvent(this.DirectoryDoubleClicked, ((DirectoryObject)row.Tag).FullName);
            }
            else if (row.Text == PARENT_ROW)
            {
                this.OnPathEvent(this.DirectoryNeeded, this.mCurrentDirectory.Parent);
            }
        }

        /// <summary>
        /// Asks for the typed path when Enter is pressed in the path box.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void cbxPath_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // No key press follows, so a message box the host shows does not get the Enter.
                e.SuppressKeyPress = true;
                this.OnPathEvent(this.DirectoryNeeded, this.cbxPath.Text);
            }
        }
    }
}
