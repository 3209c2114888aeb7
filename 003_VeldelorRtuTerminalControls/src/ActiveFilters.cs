namespace Veldelor.RtuTerminal.Controls
{
    using System.Drawing;
    using System.Windows.Forms;

    using Veldelor.RtuTerminal.Comm;

    /// <summary>
    /// Lists the filters of the stack from the top filter down.
    /// </summary>
    public class ActiveFilters : Form
    {
        /// <summary>
        /// The filters.
        /// </summary>
        private ListBox lstFilters;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveFilters"/> class.
        /// </summary>
        public ActiveFilters()
        {
            this.Text = "Active filters";
            this.ClientSize = new Size(300, 200);
            this.ShowInTaskbar = false;
            this.lstFilters = new ListBox();
            this.lstFilters.Dock = DockStyle.Fill;
            this.Controls.Add(this.lstFilters);
        }

        /// <summary>
        /// Shows the filters from the given one down the stack.
        /// </summary>
        /// <param name="topFilter">The top filter.</param>
        public void UpdateFilters(Filter topFilter)
        {
            this.lstFilters.Items.Clear();
            for (Filter filter = topFilter; filter != null; filter = filter.DownwardsFilter)
            {
                this.lstFilters.Items.Add(filter);
            }
        }
    }
}
