/*
 * Hosts a set of tab pages in a WinForms control: a strip of tab buttons (pnlTabs), a page area
 * (pnlPages) and optional move and close labels. AddTab builds each TabPanelPage with its button
 * and keeps it in two lists: mAllPages in insertion order and mTabsMRU in recently used order.
 * Selection lives in each page's Checked flag, and SelectedTab unchecks the other pages and
 * records the chosen page in the MRU list. Keys cycle that list with Ctrl+Tab, commit the choice
 * when Ctrl is released and close with Ctrl+F4. Closing goes through the page's CloseTab event to
 * RemoveTab, which reselects from the MRU list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace Veldelor.Technology.UI
{
    public partial class TabPanel : Control
    {
        /// <summary>
        /// Position in mTabsMRU while cycling with Ctrl+Tab; AddTab and a Ctrl press reset it to 0
        /// so each cycle starts at the head of the list.
        /// </summary>
        private int mMRUIdx;
        /// <summary>
        /// Filled by AddTab, by SelectedTab while Ctrl is up, and on Ctrl press and release; read
        /// by Ctrl+Tab, by RemoveTab to choose the next tab, and by SelectTab.
        /// </summary>
        private MRUList<TabPanelPage> mTabsMRU;
        /// <summary>
        /// Holds every open page in the order it was added, which is the order CloseTab(int)
        /// indexes and Tabs returns.
        /// </summary>
        private List<TabPanelPage> mAllPages;

        public TabPanel()
        {
            InitializeComponent();

            mTabsMRU = new MRUList<TabPanelPage>();
            mTabsMRU.MaxLength = -1;

            pnlTabs.Margin = new Padding(0);

            // Focus that lands on the close or move label is handed to a page, so the labels do
            // not keep the keyboard focus.
            lblClose.GotFocus += new EventHandler(FocusOnControl);
            lblMove.GotFocus += new EventHandler(FocusOnControl);
            mAllPages = new List<TabPanelPage>();              

            pnlControls.Visible = false;
            TabControls = true;

            // SelectedTab repaints whatever ButtonPanel holds, so replacing it changes which panel
            // is redrawn on selection.
            ButtonPanel = pnlTabs;

            pnlTabs.TabsParent = this;

            UncheckedBackColor = Color.MidnightBlue;
            UncheckedForeColor = Color.White;

            CanvasColor = Color.LightSlateGray;

            CheckedBackColor = Color.LightSkyBlue;
            CheckedForeColor = Color.Black;
        }

        public Color CanvasColor
        {
            get;
            set;
        }

        [Category("Panel")]
        public Color UncheckedBackColor
        {
            get;
            set;
        }

        [Category("Panel")]
        public Color CheckedBackColor
        {
            get;
            set;
        }

        [Category("Panel")]
        public Color UncheckedForeColor
        {
            get;
            set;
        }

        [Category("Panel")]
        public Color CheckedForeColor
        {
            get;
            set;
        }


        public TabLayoutPanel ButtonPanel
        {
            get;
            set;
        }

        [DisplayName("TabControls")]
        [Browsable(true)]
        [Category("Behavior")]
        public bool TabControls
        {
            get
            {
                // Shows or hides the move/close label strip only through the panel's visibility.
                return pnlControls.Visible;
            }
            set
            {
                pnlControls.Visible = value;
            }
        }

        [DisplayName("DisplayMove")]
        [Category("Behavior")]
        [Description("Whether or not to show the move button.")]
        public bool DisplayMove
        {
            get
            {
                return lblMove.Visible;
            }
            set
            {
                lblClose.Top = 2;
                lblMove.Top = 2;

                // With the designer sizes, showing gives move at 2 to 15, close at 15 to 29 and a
                // width of 29 + 2 = 31; hiding gives close at 2 to 16 and a width of 18.
                if (value)
                {
                    lblMove.Left = 2;
                    lblClose.Left = lblMove.Right;
                    pnlControls.Width = lblClose.Right;
                }
                else
                {
                    lblClose.Left = 2;
                    pnlControls.Width = 0;
                    pnlControls.Width = lblClose.Right;
                }
                lblMove.Visible = value;
                pnlControls.Width += 2;
            }
        }

        public TabPanelPage FindTabWithControl(Control control)
        {
            // Control.Contains matches controls nested at any depth inside a page; the result is
            // null when no page holds the control.
            return mAllPages.FirstOrDefault(page => page.Page.Contains(control));
        }

        public TabPanelPage AddTab(string text, bool locked, bool giveFocus)
        {
            var tabButton = new TabPanelPageButton();
            var page = new TabPanelPage(this, giveFocus, tabButton);
            // Button and page refer to each other, so a click on the button can reach its page.
            tabButton.ParentPage = page;
            // A new title changes the button's width, so the strip is laid out and repainted
            // again.
            tabButton.TextChanged += Button_TextChanged;
            page.Locked = locked;
            page.Text = text;
            // A closing page reports through this event, and Page_CloseTab then drops it from both
            // lists.
            page.CloseTab += new EventHandler<ValueEventArgs<bool>>(Page_CloseTab);

            pnlPages.Controls.Add(page.Page);
            page.Page.Size = pnlPages.Size;
            pnlTabs.Buttons.Add(tabButton);
            mAllPages.Add(page);
            mMRUIdx = 0;
            mTabsMRU.Add(page);

            // Without giveFocus the page is added and listed in the MRU list, but the current
            // selection stays as it was.
            if (giveFocus)
            {
                SelectedTab = page;
            }
            pnlTabs.PerformLayout();
            pnlTabs.Invalidate();

            return page;
        }

        private void Button_TextChanged(object sender, EventArgs e)
        {
            pnlTabs.PerformLayout();
            pnlTabs.Invalidate();
        }

        public TabPanelPage AddTab(string text, bool locked)
        {
            return AddTab(text, locked, true);
        }

        private void FocusOnControl(object sender, EventArgs e)
        {
            if (SelectedTab != null)
            {
                SelectedTab.Page.BringToFront();
                SelectedTab.Page.Focus();
            }
            else if (mAllPages.Count > 0)
            {
                // With no selected tab, focus falls back to the first page added.
                mAllPages[0].Page.Focus();
            }
        }

        void Page_CloseTab(object sender, ValueEventArgs<bool> e)
        {
            // The flag decides only whether PageClosing is raised; the page is removed from the
            // lists either way.
            if (e.Value)
            {
                OnPageClosing(new ValueEventArgs<TabPanelPage>((TabPanelPage)sender));
            }
            RemoveTab((TabPanelPage)sender);
        }

        protected void OnPageClosing(ValueEventArgs<TabPanelPage> e)
        {
            if (PageClosing != null)
            {
                PageClosing(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<TabPanelPage>> PageClosing;

        public System.Windows.Forms.TabAlignment Alignment
        {
            get
            {
                return mAlignment;
            }
            set
            {
                mAlignment = value;
                switch (mAlignment)
                {
                    case System.Windows.Forms.TabAlignment.Bottom:
                        pnlTop.Dock = DockStyle.Bottom;
                        pnlTabs.FlowDirection = FlowDirection.LeftToRight;
                        break;
                    case System.Windows.Forms.TabAlignment.Left:
                        pnlTop.Dock = DockStyle.Left;
                        pnlTabs.FlowDirection = FlowDirection.TopDown;
                        break;
                    case System.Windows.Forms.TabAlignment.Right:
                        pnlTop.Dock = DockStyle.Right;
                        pnlTabs.FlowDirection = FlowDirection.TopDown;
                        break;
                    case System.Windows.Forms.TabAlignment.Top:
                        pnlTop.Dock = DockStyle.Top;
                        pnlTabs.FlowDirection = FlowDirection.LeftToRight;
                        break;                    
                }
            }
        }
        private System.Windows.Forms.TabAlignment mAlignment;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (msg.Msg == 0x100 || msg.Msg == 0x101)
            {
                var ctrlDown = Keyboard.IsKeyDown(Keys.ControlKey);
                var tabDown = Keyboard.IsKeyDown(Keys.Tab);
                // The low 16 bits of wParam hold the virtual key code of the message.
                var wParam = msg.WParam.ToInt32() & 0xFFFF;

                if (wParam == (int)Keys.ControlKey)
                {
                    // Ctrl released (key up): the tab reached by cycling is recorded in the MRU
                    // list as the one last used.
                    if (msg.Msg == 0x101)
                    {
                        var page = GetSelectedTabPage();
                        mTabsMRU.Add(page);
                    }
                    else
                    {
                        // Ctrl pressed: cycling restarts at the head, and the current tab is
                        // recorded before any Ctrl+Tab moves.
                        mMRUIdx = 0;
                        mTabsMRU.Add(SelectedTab);
                    }
                    return true;
                }
                else if ((ctrlDown) && (tabDown))
                {
                    // With 3 entries the index goes 0 to 1, 2, then back to 0. SelectedTab skips
                    // MRU updates while Ctrl is held, so the list order stays fixed during the
                    // cycle.
                    if (mTabsMRU.Count > 0)
                    {
                        mMRUIdx++;
                        mMRUIdx %= mTabsMRU.Count;
                        SelectedTab = mTabsMRU.ElementAt(mMRUIdx);
                        return true;
                    }
                }
                else if (keyData == (Keys.F4 | Keys.Control))
                {
                    // Goes through the close-button handler, so a locked tab is not closed by
                    // Ctrl+F4 either.
                    btnClose_Click(lblClose, new EventArgs());
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// WinForms hands only key-down messages to ProcessCmdKey; a key release in a page reaches
        /// the panel here and is passed on, so releasing Ctrl records the tab.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            if ((m.Msg == 0x101) && ProcessCmdKey(ref m, Keys.None))
            {
                return true;
            }
            return base.ProcessKeyPreview(ref m);
        }

        private TabPanelPage GetSelectedTabPage()
        {
            // Unlike SelectedTab, this ignores IsShownInTabPanel and returns the first checked
            // page.
            return mAllPages.FirstOrDefault(page => page.Checked);
        }

        public TabPanelPage[] Tabs
        {
            get
            {
                // Returns a new array each time, so changing it does not add, remove or reorder
                // tabs.
                return mAllPages.ToArray();
            }
        }

        public TabPanelPage SelectedTab
        {
            get
            {
                if (mAllPages.Count > 0)
                {
                    // A page that is checked but not shown in the tab panel is not reported as
                    // selected.
                    return mAllPages.FirstOrDefault(tpp => tpp.IsShownInTabPanel && tpp.Checked);
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // A null value, or an empty panel, leaves the selection unchanged.
                if ((mAllPages.Count > 0) && (value != null))
                {
                    // Other pages are unchecked only when the new page is shown here; otherwise it
                    // is checked alongside them.
                    if (value.IsShownInTabPanel)
                    {
                        foreach (TabPanelPage page in mAllPages)
                        {
                            if (page != value)
                            {
                                page.Checked = false;
                            }
                        }
                        // While Ctrl is held the MRU order must stay fixed for Ctrl+Tab cycling;
                        // the Ctrl release adds the final choice instead.
                        if (!Keyboard.IsKeyDown(Keys.ControlKey))
                        {
                            mTabsMRU.Add(value);
                        }
                    }
                    value.Checked = true;
                    ButtonPanel.Invalidate();
                }
            }
        }

        public void CloseTab(TabPanelPage page, bool generateEvent)
        {
            if (page != null)
            {
                page.Close(generateEvent);
            }
        }

        private void RemoveTab(TabPanelPage page)
        {
            // The page leaves both lists before a successor is chosen, so the MRU list cannot hand
            // back the closed page.
            mTabsMRU.Remove(page);
            mAllPages.Remove(page);

            if (mAllPages.Count > 0)
            {
                // The next tab is the first page still shown in the MRU list; if none qualifies,
                // no tab becomes checked.
                var nextInQueue = mTabsMRU.FirstOrDefault(pg => pg.IsShownInTabPanel);
                if (nextInQueue != null)
                {
                    SelectedTab = nextInQueue;
                }
            }
        }

        public void CloseTab(int tabIndex, bool generateEvent)
        {
            // An index outside the list gives null, and CloseTab ignores null, so a bad index does
            // nothing.
            CloseTab(mAllPages.ElementAtOrDefault(tabIndex), generateEvent);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Closes the selected tab unless it is locked.
            var tabToRemove = SelectedTab;
            if ((tabToRemove != null) && (!tabToRemove.Locked))
            {
                CloseTab(tabToRemove, true);
            }
        }

        private void btnMove_Click(object sender, EventArgs e)
        {
            // Uses the checked page even when it is not shown in the tab panel, while the close
            // button goes through SelectedTab.
            var page = GetSelectedTabPage();
            if ((page != null) && (!page.Locked))
            {
                OnMovePanel(page);
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            if (SelectedTab != null)
            {
                // Entering the panel re-selects the current tab through the page itself.
                SelectedTab.SelectTab();
            }

            base.OnEnter(e);
        }

        protected void OnMovePanel(ValueEventArgs<TabPanelPage> e)
        {
            if (MovePanel != null)
            {
                MovePanel(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<TabPanelPage>> MovePanel;

        public void SelectTab(Func<TabPanelPage, bool> selector)
        {
            // Searches the MRU list rather than mAllPages, so of several matches the one earliest
            // in that list wins; with no match the selection is unchanged.
            var page = mTabsMRU.FirstOrDefault(selector);
            if (page != null)
            {
                SelectedTab = page;
            }
        }
    }
}
