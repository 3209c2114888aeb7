/*
 * Opens the operations dialog from the toolbar, then queues a receive of a 300000-byte RTU file
 * straight on the CommHandler. It watches the viewer's rows until that receive shows progress
 * above 0 %.
 */
namespace Veldelor.Tests.Gui
{
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.RtuTerminal.Comm;
    using Veldelor.RtuTerminal.Controls;
    using Veldelor.Technology.UI;
    using Veldelor.Tests.Support;
    using Xunit;

    public class OperationsTests
    {
        [Fact]
        public void OperationsViewerShowsAQueuedTransferAndItsProgress()
        {
            using (var rtu = new StandIn())
            using (var window = new MainWindow(rtu.Port))
            {
                File.WriteAllBytes(Path.Combine(rtu.Folder, "BIG.BIN"), new byte[300000]);
                window.Click("tsbOperations");
                Assert.True(window.Ui(() => window.Get<Form>("mOperationsDialog").Visible));

                window.Ui(() =>
                {
                    // CreateFileReceiver is called through window.Call with the remote name, the
                    // local path and the size, 300000, and the enqueue and the start happen in the
                    // same UI call.
                    var receive = (OperationFilter)window.Call("CreateFileReceiver", "BIG.BIN", Path.Combine(window.Folder, "BIG.BIN"), 300000L);
                    window.Form.CommHandler.EnqueueOperation(receive);
                    window.Form.CommHandler.DoOperations();
                });

                // A row starting with Receiving and not ending in ' 0 %' shows that the transfer
                // has moved on; on failure the message lists all rows.
                Assert.True(MainWindow.WaitFor(() => Rows(window).Any(row => row.StartsWith("Receiving") && !row.EndsWith(" 0 %"))), string.Join("\n", Rows(window)));
            }
        }

        /// <summary>The rows of the operations viewer: operation and progress.</summary>
        public static string[] Rows(MainWindow window)
        {
            return window.Ui(() =>
            {
                var list = window.Get<MainControlForm<FilterOperationsViewer>>("mOperationsDialog").MainControl.Controls.OfType<ListView>().Single();
                // Each row is the operation text and the progress column, joined by a space.
                return list.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text).ToArray();
            });
        }
    }
}
