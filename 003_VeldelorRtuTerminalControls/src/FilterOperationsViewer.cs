namespace Veldelor.RtuTerminal.Controls
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    using Veldelor.RtuTerminal.Comm;

    /// <summary>
    /// Lists the queued operations with their progress, the running one first.
    /// </summary>
    public class FilterOperationsViewer : UserControl
    {
        /// <summary>
        /// The operations.
        /// </summary>
        private ListView lvwOperations;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperationsViewer"/> class.
        /// </summary>
        public FilterOperationsViewer()
        {
            this.Size = new Size(400, 200);
            this.lvwOperations = new ListView();
            this.lvwOperations.Dock = DockStyle.Fill;
            this.lvwOperations.View = View.Details;
            this.lvwOperations.FullRowSelect = true;
            this.lvwOperations.Columns.Add("Operation", 300);
            this.lvwOperations.Columns.Add("Progress", 80, HorizontalAlignment.Right);
            this.Controls.Add(this.lvwOperations);
        }

        /// <summary>
        /// Shows the given operations.
        /// </summary>
        /// <param name="operations">The operations.</param>
        public void UpdateOperations(IEnumerable<OperationFilter> operations)
        {
            this.lvwOperations.BeginUpdate();
            this.lvwOperations.Items.Clear();
            foreach (OperationFilter operation in operations)
            {
                this.lvwOperations.Items.Add(new ListViewItem(new[] { operation.ToString(), operation.Progress + " %" }));
            }

            this.lvwOperations.EndUpdate();
        }
    }
}
