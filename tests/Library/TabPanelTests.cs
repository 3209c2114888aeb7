/*
 * Drives a TabPanel of text-box pages with real mouse and key input on a Desktop. It covers
 * reordering and floating tabs by dragging, walking pages in recent order with Ctrl+Tab, closing
 * by label, Ctrl+F4 and close box, cancelled closes, and tabs closed in the middle of a drag. Each
 * test adds pages to mPanel, then Open puts the panel on a form and waits until the strip has one
 * rectangle per page. Tab and Strip read tab positions and texts back from the strip, and Label
 * finds the panel's "X" and ">" labels by their text.
 */
namespace Veldelor.Tests.Library
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.Technology.UI;
    using Veldelor.Tests.Support;
    using Xunit;

    public class TabPanelTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts with an
        /// empty panel.
        /// </summary>
        private TabPanel mPanel = new TabPanel { Dock = DockStyle.Fill, DisplayMove = true };

        private TabPanelPage Add(string text, bool locked = false)
        {
            var page = mPanel.AddTab(text, locked);
            // The filled TextBox gives each page a control to click, so focus sits inside the page
            // when keys are sent.
            page.Page.Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill });
            return page;
        }

        /// <summary>
        /// A point on the page's tab, left of its close box.
        /// </summary>
        private Point Tab(TabPanelPage page)
        {
            // Rectangles is keyed by the page's select button and given in the strip's client
            // coordinates. Ten pixels in from the left edge at mid-height stays clear of the close
            // box, which the Gamma click below finds ten pixels in from the right edge.
            var rect = mPanel.ButtonPanel.Rectangles[page.SelectButton];
            return new Point(rect.X + 10, rect.Y + rect.Height / 2);
        }

        private string[] Strip()
        {
            return mPanel.ButtonPanel.Buttons.Select(button => button.Text).ToArray();
        }

        private Desktop Open(int pages)
        {
            var form = new Form { Size = new Size(600, 400) };
            form.Controls.Add(mPanel);
            var desktop = new Desktop(form);
            // Pump's result is not checked here; if the layout takes longer than two seconds, the
            // test goes on anyway.
            desktop.Pump(() => mPanel.ButtonPanel.Rectangles.Count == pages);
            return desktop;
        }

        [Fact]
        public void PagesAreSelectedWalkedInRecentOrderClosedReorderedFloatedAndMoved()
        {
            var alpha = Add("Alpha");
            var beta = Add("Beta");
            var gamma = Add("Gamma");
            var delta = Add("Delta", true);
            var epsilon = Add("Epsilon");
            var closed = new List<string>();
            var moved = new List<string>();
            mPanel.PageClosing += (s, e) => closed.Add(e.Value.Text);
            mPanel.MovePanel += (s, e) => moved.Add(e.Value.Text);
            using (var desktop = Open(5))
            {
                var strip = mPanel.ButtonPanel;
                // Dropping Epsilon on Alpha's tab puts Epsilon in Alpha's place and shifts the
                // rest right, so Alpha, Beta, Gamma, Delta, Epsilon becomes Epsilon, Alpha, Beta,
                // Gamma, Delta.
                desktop.Drag(strip, Tab(epsilon), Tab(alpha));
                Assert.True(desktop.Pump(() => Strip()[0] == "Epsilon"));
                Assert.Equal(new[] { "Epsilon", "Alpha", "Beta", "Gamma", "Delta" }, Strip());

                // Dragged out of the strip the locked page floats in its own window; closing that
                // window docks it back.
                desktop.Drag(strip, Tab(delta), new Point(300, 200));
                // Delta is locked yet can still float, and its window takes the page's text as its
                // title.
                Assert.True(desktop.Pump(() => !delta.IsShownInTabPanel));
                Assert.Equal("Delta", delta.Page.FindForm().Text);
                delta.Page.FindForm().Close();
                Assert.True(desktop.Pump(() => delta.IsShownInTabPanel && mPanel.SelectedTab == delta));

                // Delta was selected when it docked back, then Alpha, then Beta, so from Beta the
                // recent order continues Alpha, Delta, Epsilon, which is exactly the walk asserted
                // below. The click in Beta's text box lets the keys reach the panel from inside a
                // page.
                desktop.Click(strip, Tab(alpha));
                desktop.Click(strip, Tab(beta));
                Assert.True(desktop.Pump(() => mPanel.SelectedTab == beta));
                desktop.Click(beta.Page.Controls[0]);
                var walked = new List<string>();
                // Ctrl held over three Tabs. The stand-in reads keys as they are now, so each Tab
                // is held until the panel has seen it.
                foreach (var keys in new[] { "ctrl", "Tab", "-Tab", "Tab", "-Tab", "Tab", "-Tab", "-ctrl" })
                {
                    // A word with a leading minus becomes keyup and any other becomes keydown, so
                    // Ctrl stays down across all three Tabs. Settle after each key lets the panel
                    // handle it before SelectedTab is read.
                    desktop.Keys(keys.StartsWith("-") ? "keyup " + keys.Substring(1) : "keydown " + keys);
                    desktop.Settle();
                    if (keys == "Tab")
                    {
                        walked.Add(mPanel.SelectedTab.Text);
                    }
                }
                Assert.Equal(new[] { "Alpha", "Delta", "Epsilon" }, walked);

                // The close label closes the page Ctrl+Tab landed on, Ctrl+F4 the selected page
                // unless it is locked, the close box its page.
                desktop.Click(Label("X"));
                // Ctrl was released on Epsilon, so X closes Epsilon and the selection returns to
                // Beta.
                Assert.True(desktop.Pump(() => mPanel.SelectedTab == beta));
                // This Ctrl+F4 closes Beta and selects Alpha. The second Ctrl+F4, on locked Delta,
                // closes nothing, which is why the close list ends as Epsilon, Beta, Gamma.
                desktop.Keys("key ctrl+F4");
                Assert.True(desktop.Pump(() => mPanel.SelectedTab == alpha));
                desktop.Click(strip, Tab(delta));
                desktop.Keys("key ctrl+F4");
                var gammaTab = strip.Rectangles[gamma.SelectButton];
                // This point is ten pixels in from Gamma's right edge, on its close box, so it
                // closes Gamma even though Gamma is not selected.
                desktop.Click(strip, new Point(gammaTab.Right - 10, gammaTab.Y + gammaTab.Height / 2));
                Assert.True(desktop.Pump(() => closed.Count == 3));
                Assert.Equal(new[] { "Epsilon", "Beta", "Gamma" }, closed);
                Assert.Equal(new[] { "Alpha", "Delta" }, mPanel.Tabs.Select(page => page.Text));

                desktop.Click(strip, Tab(alpha));
                // With Alpha selected, the ">" label raises MovePanel once, for Alpha.
                desktop.Click(Label(">"));
                Assert.True(desktop.Pump(() => moved.Count == 1));
                Assert.Equal("Alpha", moved[0]);
            }
        }

        [Fact]
        public void CloseClosesTheSelectedTabAfterATabAddedWithoutFocusAndWhileCtrlIsStillHeld()
        {
            var alpha = Add("Alpha");
            var beta = Add("Beta");
            var gamma = Add("Gamma");
            // The third argument makes Delta a page added without focus, so Gamma stays selected,
            // as the next assert checks.
            mPanel.AddTab("Delta", false, false);
            using (var desktop = Open(4))
            {
                Assert.Same(gamma, mPanel.SelectedTab);
                // Ctrl+F4 with Ctrl still held from the Ctrl+Tab closes the tab it landed on.
                desktop.Click(gamma.Page.Controls[0]);
                // Delta, though added without focus, is where one Ctrl+Tab from Gamma lands, so F4
                // with Ctrl still down closes Delta and leaves Alpha, Beta, Gamma.
                foreach (var keys in new[] { "ctrl", "Tab", "-Tab", "F4", "-F4", "-ctrl" })
                {
                    desktop.Keys(keys.StartsWith("-") ? "keyup " + keys.Substring(1) : "keydown " + keys);
                    desktop.Settle();
                }
                Assert.True(desktop.Pump(() => mPanel.Tabs.Length == 3));
                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, Strip());

                // The close label closes the selected tab though a tab added without focus is
                // more recent.
                mPanel.AddTab("Epsilon", false, false);
                // After Delta's close the selection is Gamma, so X closes Gamma rather than the
                // newer, unselected Epsilon, leaving Alpha, Beta, Epsilon.
                desktop.Click(Label("X"));
                Assert.True(desktop.Pump(() => mPanel.Tabs.Length == 3));
                Assert.Equal(new[] { "Alpha", "Beta", "Epsilon" }, Strip());
            }
        }

        [Fact]
        public void AFloatingPageWhoseCloseIsCancelledStaysOrDocksBackAndClosesLater()
        {
            var alpha = Add("Alpha");
            var beta = Add("Beta");
            var gamma = Add("Gamma", true);
            // The cancel flag controls whether the PageClosing handler throws
            // OperationCanceledException, which refuses the close. The closing list records every
            // attempt, whether refused or not.
            var cancel = true;
            var closing = new List<string>();
            mPanel.PageClosing += (s, e) =>
            {
                closing.Add(e.Value.Text);
                if (cancel)
                {
                    throw new OperationCanceledException();
                }
            };
            using (var desktop = Open(3))
            {
                var strip = mPanel.ButtonPanel;
                desktop.Drag(strip, Tab(beta), new Point(300, 200));
                Assert.True(desktop.Pump(() => !beta.IsShownInTabPanel));
                var window = beta.Page.FindForm();

                // A close from code that is cancelled leaves the window open; closing the window
                // later closes the page.
                mPanel.CloseTab(beta, true);
                desktop.Settle();
                Assert.True(window.Visible);
                cancel = false;
                window.Close();
                Assert.True(desktop.Pump(() => window.IsDisposed));
                // Beta appears twice: once for the refused close from code and once for the window
                // close that went through.
                Assert.Equal(new[] { "Beta", "Beta" }, closing);
                Assert.Equal(new[] { "Alpha", "Gamma" }, mPanel.Tabs.Select(page => page.Text));

                // The user closes the window and the close is cancelled: the page docks back.
                desktop.Drag(strip, Tab(alpha), new Point(300, 200));
                Assert.True(desktop.Pump(() => !alpha.IsShownInTabPanel));
                cancel = true;
                alpha.Page.FindForm().Close();
                Assert.True(desktop.Pump(() => alpha.IsShownInTabPanel && mPanel.SelectedTab == alpha));
                Assert.False(alpha.Page.IsDisposed);
                // The page that docked back went to the end of the strip, after Gamma.
                Assert.Equal(new[] { "Gamma", "Alpha" }, Strip());

                // A locked floating page closed from code is closed, not docked back.
                desktop.Drag(strip, Tab(gamma), new Point(300, 200));
                Assert.True(desktop.Pump(() => !gamma.IsShownInTabPanel));
                window = gamma.Page.FindForm();
                // The cancel flag is still true here, yet Gamma is closed, unlike the
                // CloseTab(beta, true) call above, which was refused.
                mPanel.CloseTab(gamma, false);
                Assert.True(desktop.Pump(() => window.IsDisposed));
                // Settle lets the strip catch up after the window is gone and before it is read.
                desktop.Settle();
                Assert.Equal(new[] { "Alpha" }, mPanel.Tabs.Select(page => page.Text));
                Assert.Equal(new[] { "Alpha" }, Strip());
            }
        }

        private Control Label(string text)
        {
            // Searches the panel and every control below it, each control before its children, and
            // returns the first whose Text matches; First throws if none does.
            return mPanel.Controls.Cast<Control>().SelectMany(Descendants).First(control => control.Text == text);
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Descendants));
        }

        [Fact]
        public void ATabClosedDuringADragIsNotPutBackAndADropOnOneMovesTheDraggedTabToTheEnd()
        {
            var alpha = Add("Alpha");
            var beta = Add("Beta");
            var gamma = Add("Gamma");
            using (var desktop = Open(3))
            {
                var strip = mPanel.ButtonPanel;
                // Beta, the tab under the pointer, is closed before the button is released. The
                // drop therefore lands on no tab, and Alpha moves to the end, giving Gamma, Alpha.
                desktop.Drag(strip, Tab(alpha), Tab(beta), () => mPanel.CloseTab(beta, false));
                Assert.True(desktop.Pump(() => Strip().Length == 2 && Strip()[0] == "Gamma"));
                Assert.Equal(new[] { "Gamma", "Alpha" }, Strip());

                // Here the dragged tab itself is closed during the drag, and the release must not
                // bring Gamma back into the strip.
                desktop.Drag(strip, Tab(gamma), new Point(500, 10), () => mPanel.CloseTab(gamma, false));
                desktop.Settle();
                Assert.Equal(new[] { "Alpha" }, Strip());
            }
        }
    }
}
