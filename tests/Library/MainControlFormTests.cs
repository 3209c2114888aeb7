/*
 * Hosts a multiline TextBox in a MainControlForm and checks the layout and closing with real input
 * through Desktop. The visible buttons, OK then Close, sit in one row below the box and inside the
 * client area. Pressing OK, Escape or Close must hide the form and leave the expected
 * DialogResult. The Close row has Persistent set and expects the form hidden but not disposed; the
 * other two rows expect it disposed.
 */
namespace Veldelor.Tests.Library
{
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.Technology.UI;
    using Veldelor.Tests.Support;
    using Xunit;

    public class MainControlFormTests
    {
        [Theory]
        [InlineData("OK", false, DialogResult.OK, true)]
        [InlineData("Escape", false, DialogResult.None, true)]
        [InlineData("Close", true, DialogResult.None, false)]
        public void TheHostedControlSitsAboveItsButtonsWhichCloseTheForm(string press, bool persistent, DialogResult result, bool closed)
        {
            var box = new TextBox { Multiline = true, Size = new Size(300, 120) };
            var form = new MainControlForm<TextBox>(box) { Persistent = persistent };
            form.SetControls(true, false, true);
            using (var desktop = new Desktop(form))
            {
                // The buttons sit one level down, in panels inside ControlPanel; only visible ones
                // count, and ordering by Left checks that OK is to the left of Close.
                var buttons = form.ControlPanel.Controls.Cast<Control>().SelectMany(panel => panel.Controls.Cast<Control>()).Where(button => button.Visible);
                Assert.Equal(new[] { "OK", "Close" }, buttons.OrderBy(button => button.Left).Select(button => button.Text));
                var row = buttons.First().Parent;
                Assert.True(row.Top >= box.Bottom && row.Bottom <= form.ClientSize.Height);

                // Clicking the box first gives it focus, so Escape reaches the form from a focused
                // child through the key preprocessing that Desktop's message filter restores.
                desktop.Click(box);
                if (press == "Escape")
                {
                    desktop.Keys("key Escape");
                }
                else
                {
                    desktop.Click(buttons.First(button => button.Text == press));
                }
                Assert.True(desktop.Pump(() => !form.Visible));
                // Settle lets queued work such as disposal run after the form hides, before
                // IsDisposed is read.
                desktop.Settle();
                Assert.Equal(result, form.DialogResult);
                Assert.Equal(closed, form.IsDisposed);
            }
        }
    }
}
