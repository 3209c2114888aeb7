namespace Veldelor.RtuTerminal.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Edits a copy of a macro list: a list of the macros, the properties of the chosen one, and
    /// buttons to add and remove macros and to close.
    /// </summary>
    public class MacrosEditor : Form
    {
        /// <summary>
        /// The macros being edited.
        /// </summary>
        private List<Macro> mMacros;

        /// <summary>
        /// The macro names.
        /// </summary>
        private ListBox lstMacros;

        /// <summary>
        /// The properties of the chosen macro.
        /// </summary>
        private PropertyGrid pgMacro;

        /// <summary>
        /// Initializes a new instance of the <see cref="MacrosEditor"/> class.
        /// </summary>
        public MacrosEditor()
        {
            this.Text = "Macros";
            this.ClientSize = new Size(500, 300);
            this.ShowInTaskbar = false;
            this.mMacros = new List<Macro>();

            this.lstMacros = new ListBox();
            this.lstMacros.Dock = DockStyle.Left;
            this.lstMacros.Width = 180;
            this.lstMacros.DisplayMember = "Name";
            this.lstMacros.SelectedIndexChanged += (sender, e) => this.pgMacro.SelectedObject = this.lstMacros.SelectedItem;

            this.pgMacro = new PropertyGrid();
            this.pgMacro.Dock = DockStyle.Fill;
            this.pgMacro.ToolbarVisible = false;
            this.pgMacro.PropertyValueChanged += (sender, e) => this.RefreshList();

            var btnAdd = new Button { Text = "Add" };
            btnAdd.Click += this.btnAdd_Click;
            var btnRemove = new Button { Text = "Remove" };
            btnRemove.Click += this.btnRemove_Click;
            var btnClose = new Button { Text = "Close" };
            btnClose.Click += (sender, e) => this.Close();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            buttons.Controls.AddRange(new Control[] { btnAdd, btnRemove, btnClose });

            this.Controls.Add(this.pgMacro);
            this.Controls.Add(this.lstMacros);
            this.Controls.Add(buttons);
        }

        /// <summary>
        /// Gets or sets the macros. Setting takes a copy of the list, so the caller's list changes
        /// only when it takes the edited macros back.
        /// </summary>
        public List<Macro> Macros
        {
            get
            {
                return this.mMacros;
            }

            set
            {
                this.mMacros = new List<Macro>(value);
                this.RefreshList();
            }
        }

        /// <summary>
        /// Shows the macro names, keeping the chosen one.
        /// </summary>
        private void RefreshList()
        {
            object selected = this.lstMacros.SelectedItem;
            this.lstMacros.Items.Clear();
            this.lstMacros.Items.AddRange(this.mMacros.ToArray());
            this.lstMacros.SelectedItem = selected;
        }

        /// <summary>
        /// Adds a new macro and chooses it.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            var macro = new Macro { Name = "New macro", Command = string.Empty };
            this.mMacros.Add(macro);
            this.RefreshList();
            this.lstMacros.SelectedItem = macro;
        }

        /// <summary>
        /// Removes the chosen macro.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            this.mMacros.Remove(this.lstMacros.SelectedItem as Macro);
            this.RefreshList();
        }
    }
}
