using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Veldelor.Technology.UI
{
    /// <summary>
    /// Form that automatically displays OK/Cancel/Close buttons at the bottom of the form,
    /// and upon button click closes the form.  All other events in the panel need to be explicitly handled.
    /// Be sure to implement the Persistent flag to properly close the form.
    /// </summary>
    public partial class MainControlForm<MainControlT> : Form where MainControlT : Control
    {
        private MainControlT mMainControl;

        /// <summary>
        /// Creates an instance of the dialog form and places a main control within it.
        /// </summary>
        /// <param name="mainControl">Main control to be hosted by the dialog.</param>
        public MainControlForm(MainControlT mainControl)
            : this()
        {
            this.MainControl = mainControl;
        }
        /// <summary>
        /// Escape always routes through CloseForm, so a persistent form hides instead of closing,
        /// with a cancel result when CancelOnEscape is set; the key goes no further, so the Cancel
        /// button is not clicked as well.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (Persistent && CancelOnEscape)
                {
                    this.DialogResult = DialogResult.Cancel;
                }
                CloseForm();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Creates and instance of the dialog form.  To set the main control after instantiating, use the
        /// MainControl property.
        /// </summary>
        public MainControlForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Provides access to the panel that the main control is housed within.
        /// </summary>
        public Panel ControlPanel
        {
            get
            {
                return this.pnlMain;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close (title bar X, Alt+F4) is turned into a hide; closes from code or
            // shutdown still go through.
            if ((e.CloseReason == CloseReason.UserClosing) && Persistent)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns true only when the form was actually closed; a persistent form is only hidden.
        /// </summary>
        private bool CloseForm()
        {
            if (Persistent)
            {
                this.Hide();
                return false;
            }
            else
            {
                this.Close();
                return true;
            }
        }

        /// <summary>
        /// Gets/sets a value indicating if the dialog is persistent and should not be closed when the
        /// user clicks the Close button with the X symbol.
        /// </summary>
        public bool Persistent { get; set; }

        /// <summary>
        /// Gets/sets a value indicating if the dialog will generate a cancel result when escape is hit, only if the dialog is persistent.
        /// </summary>
        public bool CancelOnEscape { get; set; }

        /// <summary>
        /// Gets/sets the main control used by the dialog.  When setting this control, the MainControl is added to the
        /// ControlPanel property.  If the MainControl was previously set, that control is replaced with the new value.
        /// </summary>
        public MainControlT MainControl
        {
            get
            {
                return mMainControl;
            }
            set
            {
                // The old control is taken out of the panel before the new one is stored, so two
                // hosted controls never pile up.
                if (mMainControl != null)
                {
                    this.ControlPanel.Controls.Remove(MainControl);
                }
                mMainControl = value;
                this.RefreshMainControl();
            }
        }

        /// <summary>
        /// Gets/sets a value indicating if the OK button is visible.  Sets the button to visible in the lower left part of the form.
        /// </summary>
        public bool OKVisible { get; set; }

        /// <summary>
        /// Gets/sets a value indicating if the Cancel button is visible.  Sets the button to visible in the lower left part of the form.
        /// </summary>
        public bool CancelVisible { get; set; }

        /// <summary>
        /// Gets/sets a value indicating if the Close button is visible.  Sets the button to visible in the lower left part of the form.
        /// </summary>
        public bool CloseVisible { get; set; }

        /// <summary>
        /// Sets visibility of the 3 buttons: OK, Cancel, and Close.
        /// </summary>
        public void SetControls(bool okBtn, bool cancelBtn, bool closeBtn)
        {
            this.OKVisible = okBtn;
            this.CancelVisible = cancelBtn;
            this.CloseVisible = closeBtn;
            this.RefreshMainControl();
        }

        /// <summary>
        /// Gets/sets the dock property on the MainControl.
        /// </summary>
        public DockStyle MainControlDockStyle
        {
            get
            {
                if (MainControl != null)
                {
                    return MainControl.Dock;
                }
                return DockStyle.None;
            }
            set
            {
                if (MainControl != null)
                {
                    MainControl.Dock = value;
                }
            }
        }

        /// <summary>
        /// Refreshes the main control, moving it into the appropriate panel.  Also refreshes the panel for the dialog controls.
        /// </summary>
        private void RefreshMainControl()
        {
            this.pnlDialogControls.Visible = this.OKVisible || this.CancelVisible || this.CloseVisible;
            this.btnOK.Visible = this.OKVisible;
            this.btnCancel.Visible = this.CancelVisible;
            this.btnClose.Visible = this.CloseVisible;

            // Panel height is the tallest visible button, or zero when none is visible, e.g. OK
            // and Close at 24 px give 24.
            this.pnlDialogControls.Height = Math.Max((this.OKVisible ? this.btnOK.Height : 0), Math.Max((this.CancelVisible ? this.btnCancel.Height : 0), (this.CloseVisible ? this.btnClose.Height : 0)));
            this.btnOK.Left = 0;
            // Visible buttons pack left to right with no gaps; hidden ones take no width, e.g.
            // Cancel and Close only give Cancel at 0 and Close at 75.
            this.btnCancel.Left = (this.OKVisible ? this.btnOK.Width : 0);
            this.btnClose.Left = (this.OKVisible ? this.btnOK.Width : 0) + (this.CancelVisible ? this.btnCancel.Width : 0);
            this.btnOK.Top = this.btnCancel.Top = this.btnClose.Top = 0;
            if (MainControl != null)
            {
                // Only add the control once; a repeated refresh from SetControls or OnShown must
                // not add it again.
                if(!ControlPanel.Controls.Contains(MainControl))
                {
                    this.pnlMain.Controls.Add(MainControl);
                    MainControl.BringToFront();
                }
                // Docking is switched off while measuring so the control's own Width and Height
                // count, not the size the panel forced on it; the saved style is put back
                // afterwards.
                DockStyle saveDock = MainControl.Dock;
                MainControl.Dock = DockStyle.None;
                this.pnlMain.Dock = DockStyle.None;
                int width = MainControl.Width;
                if (this.pnlDialogControls.Visible)
                {
                    // The client area is widened to fit the button row when that row is wider than
                    // the main control.
                    width = Math.Max(width, this.pnlDialogControls.Width);
                }
                int height = MainControl.Height;
                if (this.pnlDialogControls.Visible)
                {
                    height += this.pnlDialogControls.Height;
                    // The button row sits one pixel below the main control, and the client height
                    // grows by the row's height.
                    this.pnlDialogControls.Top = MainControl.Bottom + 1;
                }
                // Resizing the form is done before re-docking the panel so the fill takes the new
                // client size.
                this.ClientSize = new Size(width, height);
                this.pnlMain.Dock = DockStyle.Fill;
                MainControl.Dock = saveDock;
                MainControl.Focus();
            }
        }

        /// <summary>
        /// Click event handler for the OK button.  Sets DialogResult to DialogResult.OK.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            CloseForm();
        }

        /// <summary>
        /// Click event handler for the Close button.  Sets DialogResult to DialogResult.None.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            // DialogResult.None is set before CloseForm so Close does not report OK or Cancel.
            this.DialogResult = DialogResult.None;
            CloseForm();
        }

        /// <summary>
        /// Click event handler for the Cancel button.  Sets DialogResult to DialogResult.Cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            CloseForm();
        }

        /// <summary>
        /// OnShown event handler, to guarantee that the control is positioned correctly when showing the form.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            // Layout runs again on show because sizes set before the handle exists may change with
            // font scaling.
            this.RefreshMainControl();
            base.OnShown(e);
        }
    }
}
