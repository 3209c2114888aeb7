using Veldelor.Technology;
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Veldelor.Technology.UI
{
    /// <summary>
    /// Represents a page in a TabPanel object.
    /// </summary>
    public class TabPanelPage
    {

        private TabPanel mParent;

        /// <summary>
        /// Indicates if closing the TabForm should be the same as a Close operation for a TabPanel.
        /// </summary>
        private bool mTriggerCloseOnFormClose;

        public Size LastFormSize { get; set; }

        public bool IsShownInTabPanel { get; private set; }
        #region Constructor
        /// <summary>
        /// Initializes a page to live for the lifetime of a TabPanel object.
        /// </summary>
        public TabPanelPage(TabPanel parent, bool giveFocus, TabPanelPageButton selectButton)
        {
            this.mParent = parent;
            // Each page owns a fresh panel added to the parent's page area; giveFocus only brings
            // it in front.
            this.Page = new Panel();
            parent.pnlPages.Controls.Add(this.Page);
            if (giveFocus)
            {
                this.Page.BringToFront();
            }
            Checked = false;
            IsShownInTabPanel = true;
            SelectButton = selectButton;
        }
        #endregion

        public void SelectTab()
        {
            // With one child that child gets focus; otherwise the first tab stop within the page
            // does.
            if ((Page != null) && (Page.Controls.Count > 0))
            {
                if (Page.Controls.Count == 1)
                {
                    Page.Controls[0].Select();
                }
                else
                {
                    Page.SelectNextControl(Page, true, true, true, true);
                }
            }
        }

        public TabPanelPageButton SelectButton { get; private set; }
        
        /// <summary>
        /// Gets/sets the icon for the page.  This will be placed to the left of the page's text.
        /// </summary>
        public Icon Icon { get; set; }

        /// <summary>
        /// Gets the control that holds the contents of the page.
        /// </summary>
        public Control Page { get; private set; }

        /// <summary>
        /// Returns a panel that represents the page.  The Control shown within this panel is an exact duplicate of the panel
        /// that's shown on a tab page.  Displays a new form with a Control panel that is the exact duplicate.
        /// </summary>
        /// <returns>Form with the TabPage's panel in it.</returns>
		public Form DisplayAsForm()
		{
			return DisplayAsForm(false);
		}

		/// <summary>
		/// Returns a panel that represents the page.  The Control shown within this panel is an exact duplicate of the panel
		/// that's shown on a tab page.  Displays a new form with a Control panel that is the exact duplicate.
		/// </summary>
		/// <returns>Form with the TabPage's panel in it.</returns>
		public Form DisplayAsForm(bool doNotCapture)
        {
            // Only a page still in the tab panel can be torn off; a page already floating gives
            // null.
            if (IsShownInTabPanel)
            {
                Form parentForm = mParent.FindForm();

                // Transfer of page from TabPanel to a TabForm.
                this.mTriggerCloseOnFormClose = true;
                // The size is read before CloseInTabPanel removes the page and its parent.
                Size savedSize = Page.Parent.Size;
                CloseInTabPanel();
                Page.Visible = true;
                Form displayForm = new Form();
                if (this.Icon != null)
                {
                    displayForm.Icon = this.Icon;
                }
                Page.Size = savedSize;
                Page.Dock = DockStyle.Fill;
                displayForm.Controls.Add(Page);
                displayForm.AutoSizeMode = AutoSizeMode.GrowOnly;
                displayForm.AutoSize = false;
                // The last floating size is reused if known, else the size it had in the tab
                // panel.
                if (!LastFormSize.IsEmpty)
                {
                    displayForm.ClientSize = this.LastFormSize;
                }
                else
                {
                    displayForm.ClientSize = savedSize;
                }
                displayForm.Text = this.Text;
                displayForm.ShowInTaskbar = false;
                displayForm.Resize += new EventHandler(this.TabForm_Resize);
                displayForm.FormClosed += new FormClosedEventHandler(this.TabForm_FormClosed);
                displayForm.StartPosition = FormStartPosition.Manual;
                if (!doNotCapture)
                {
                    Point mousePosition = Control.MousePosition;
                    mousePosition.X -= displayForm.Width / 2;
                    // Puts the window's horizontal centre under the cursor and the cursor a
                    // quarter of the non-client height below the top, e.g. a 30 px frame gives 7
                    // px down.
                    mousePosition.Y -= (displayForm.Height - displayForm.ClientSize.Height) / 4;
                    displayForm.Location = mousePosition;

                    displayForm.Show(parentForm);
                }
                else
                {
                    if (parentForm != null)
                    {
                        int x = parentForm.Left + parentForm.Width / 5;
                        int y = parentForm.Top + parentForm.Height / 5;

                        // Each floating page shifts the new window 25 px right and down so they do
                        // not stack exactly, e.g. two floating pages give a 50 px offset from a
                        // fifth of the parent's size.
                        int cnt = 0;
                        foreach (TabPanelPage page in mParent.Tabs)
                        {
                            if (!page.IsShownInTabPanel)
                            {
                                cnt++;
                            }
                        }

                        x += cnt * 25;
                        y += cnt * 25;

                        Point location = new Point(x, y);
                        if (displayForm.Right > (location.X + displayForm.Width))
                        {
                            location.X = parentForm.Left;
                        }
                        if (displayForm.Bottom > (location.Y + displayForm.Height))
                        {
                            location.Y = parentForm.Top;
                        }

                        displayForm.Location = location;
                    }
                    displayForm.Show(parentForm);
                }

                if (!doNotCapture)
                {
                    displayForm.MouseMove += new MouseEventHandler(this.TabForm_MouseMove);
                    // Capturing the mouse lets the form keep receiving moves while the left button
                    // is held, so it follows the drag.
                    displayForm.Capture = true;
                }
                IsShownInTabPanel = false;
                return displayForm;
            }
            return null;
        }

        private void TabForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A locked page cannot be closed, so closing its window docks it back, as does a close
            // a CloseTab handler cancels; closes started from code clear the trigger flag and skip
            // both.
            if ((mTriggerCloseOnFormClose) && !this.Locked)
            {
                try
                {
                    OnCloseTab(true);
                }
                catch (OperationCanceledException)
                {
                    DisplayInTabPanel();
                }
            }
            else if ((mTriggerCloseOnFormClose) && this.Locked)
            {
                DisplayInTabPanel();
            }
            ActivateParent();
        }

        private void ActivateParent()
        {
            Form parent = mParent.FindForm();
            if (parent != null)
            {
                parent.Activate();
            }
        }

        private void TabForm_Resize(object sender, EventArgs e)
        {
            Form displayForm = (Form)sender;
            // Minimizing a floating window docks the page back; other resizes record the size for
            // the next tear-off.
            if (displayForm.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                DisplayInTabPanel();
                ActivateParent();
            }
            else if (!displayForm.ClientSize.IsEmpty)
            {
                this.LastFormSize = displayForm.ClientSize;
            }
        }

        public void DisplayInTabPanel()
        {
            if (!IsShownInTabPanel)
            {
                // Cleared before Close so TabForm_FormClosed does not treat the docking as closing
                // the tab.
                IsShownInTabPanel = true;
                Form displayForm = this.Page.FindForm();
                // The page is removed first so closing the form does not dispose it along with the
                // form.
                displayForm.Controls.Remove(Page);
                mTriggerCloseOnFormClose = false;
                displayForm.Close();
                Page.Size = this.mParent.pnlPages.Size;
                Page.Dock = DockStyle.None;
                this.mParent.pnlPages.Controls.Add(Page);
                this.mParent.pnlTabs.Buttons.Add(this.SelectButton);
                mParent.pnlTabs.PerformLayout();
                this.mParent.SelectedTab = this;
                mParent.Invalidate();
            }
        }

        private void TabForm_MouseMove(object sender, MouseEventArgs e)
        {
            Form displayForm = (Form)sender;
            // The window follows the cursor only while the left button is held; once released the
            // handler detaches itself so later moves are ignored.
            if (Form.MouseButtons == System.Windows.Forms.MouseButtons.Left)
            {
                Point mousePosition = Control.MousePosition;
                mousePosition.X -= displayForm.Width / 2;
                mousePosition.Y -= (displayForm.Height - displayForm.ClientSize.Height) / 4;
                displayForm.Location = mousePosition;
                displayForm.Tag = null;
            }
            else
            {
                displayForm.MouseMove -= new MouseEventHandler(this.TabForm_MouseMove);
            }
        }

        private void btnTab_MouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Button == System.Windows.Forms.MouseButtons.Middle) && !(this.Locked))
            {
                this.Close(true);
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.mParent.SelectedTab = this;
                SelectTab();
            }
        }

        /// <summary>
        /// Raises the CloseTab event.
        /// </summary>
        protected void OnCloseTab(ValueEventArgs<bool> e)
        {
            if (CloseTab != null)
            {
                CloseTab(this, e);
            }
        }

        /// <summary>
        /// Raised when the user closes a tab.  Allows you to cancel this event.
        /// If a page has its Locked property set to true, this event will be suppressed.
        /// </summary>
        public event EventHandler<ValueEventArgs<bool>> CloseTab;

        /// <summary>
        /// Gets/sets a value indicating if this page can be closed by the user by clicking the middle mouse button
        /// on the tab-button.
        /// </summary>
        public bool Locked { get; set; }

        #region Methods
        private void CloseInTabPanel()
        {
            // A selected page hands selection to another page still in the panel before it is
            // removed.
            if (mParent.SelectedTab == this)
            {
                mParent.SelectTab(page => ((page != this) && (page.IsShownInTabPanel)));
            }
            mParent.pnlPages.Controls.Remove(this.Page);
            mParent.pnlTabs.Buttons.Remove(this.SelectButton);
            this.mParent.pnlTabs.PerformLayout();
            this.mParent.pnlTabs.Invalidate();
        }

        /// <summary>
        /// Closes this page in the TabPanel.
        /// </summary>
        internal void Close(bool generateEvent)
        {
            // OperationCanceledException thrown by a CloseTab handler cancels the close: the page
            // stays in the panel or its form stays open.
            try
            {
                if (IsShownInTabPanel)
                {
                    OnCloseTab(generateEvent);
                    CloseInTabPanel();
                }
                else
                {
                    Form displayForm = this.Page.FindForm();
                    try
                    {
                        OnCloseTab(generateEvent);
                        // Cleared only once the close goes ahead, so a cancelled one leaves closing
                        // the window as a close of the tab.
                        this.mTriggerCloseOnFormClose = false;
                        displayForm.Close();
                    }
                    catch (OperationCanceledException)
                    {

                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
        }
        #endregion

        #region Properties

        private bool mChecked;
        public bool Checked
        {
            get
            {
                return mChecked;
            }
            set
            {
                mChecked = value;

                // Checking a docked page fills the area and focuses it; unchecking undocks it. A
                // floating page only focuses its form.
                if (IsShownInTabPanel)
                {
                    if (value)
                    {
                        if (Page.Dock != DockStyle.Fill)
                        {
                            if (Page.Parent != null)
                            {
                                Page.Size = Page.Parent.Size;
                            }
                            Page.Dock = DockStyle.Fill;
                            Page.BringToFront();
                            SelectTab();
                        }
                    }
                    else
                    {
                        if (Page.Dock != DockStyle.None)
                        {
                            Page.Dock = DockStyle.None;
                        }
                    }
                }
                else if (value)
                {
                    this.Page.FindForm().Focus();
                }
            }
        }

        /// <summary>
        /// Couples the text of this page into the text provided by another control.
        /// When the control's text changes, the TabPage's text will change to match the control's
        /// text.
        /// </summary>
        /// <param name="provider">Control to use to provide updates to the TabPage's text.</param>
        public void CoupleText(Control provider)
        {
            if (provider != null)
            {
                Text = provider.Text;
                // Text follows the provider from then on; the handler is never removed here.
                provider.TextChanged += new EventHandler(TextProvider_TextChanged);
            }
        }

        private void TextProvider_TextChanged(object sender, EventArgs e)
        {
            Text = ((Control) sender).Text;
        }

        /// <summary>
        /// Gets/sets text for the tab-button.
        /// </summary>
        public string Text
        {
            get
            {
                return SelectButton.Text;
            }
            set
            {
                // A floating page's window caption follows the tab text too.
                SelectButton.Text = value;
                if (!IsShownInTabPanel && Page != null)
                {
                    Page.FindForm().Text = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// To String operator to conveniently print out the tab's text.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }

    }
}
