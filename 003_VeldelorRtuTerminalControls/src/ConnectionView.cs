namespace Veldelor.RtuTerminal.Controls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    using Veldelor.RtuTerminal.Comm;

    /// <summary>
    /// Shows one connection: a lamp for its state, its information and a button that connects or
    /// disconnects it.
    /// </summary>
    public class ConnectionView : UserControl
    {
        /// <summary>
        /// The state lamp.
        /// </summary>
        private Light lgtState;

        /// <summary>
        /// The connection information.
        /// </summary>
        private Label lblInformation;

        /// <summary>
        /// The connect button.
        /// </summary>
        private Button btnConnect;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionView"/> class.
        /// </summary>
        /// <param name="connection">The connection shown.</param>
        public ConnectionView(ConnectionFilter connection)
        {
            this.Connection = connection;

            this.btnConnect = new Button();
            this.btnConnect.Size = new Size(26, 26);
            this.btnConnect.Click += this.btnConnect_Click;

            this.lgtState = new Light();
            this.lgtState.Size = new Size(16, 16);
            this.lgtState.Margin = new Padding(3, 8, 3, 3);
            this.lgtState.DoubleClick += (sender, e) => this.OnDoubleClick(e);

            this.lblInformation = new Label();
            this.lblInformation.AutoSize = true;
            this.lblInformation.Margin = new Padding(3, 8, 3, 3);
            this.lblInformation.DoubleClick += (sender, e) => this.OnDoubleClick(e);

            var layout = new FlowLayoutPanel();
            layout.AutoSize = true;
            layout.WrapContents = false;
            layout.Controls.AddRange(new Control[] { this.btnConnect, this.lgtState, this.lblInformation });
            layout.DoubleClick += (sender, e) => this.OnDoubleClick(e);
            this.Controls.Add(layout);
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // The connection reports from communication threads, so the view is updated on its
            // own thread.
            connection.ConnectedChanged += this.Connection_Changed;
            connection.InformationChanged += this.Connection_Changed;
            this.RefreshView();
        }

        /// <summary>
        /// Raised when the connect button has connected or disconnected the connection.
        /// </summary>
        public event EventHandler CompletedSetting;

        /// <summary>
        /// Gets the connection shown.
        /// </summary>
        public ConnectionFilter Connection { get; private set; }

        /// <summary>
        /// Sets the image of the connect button.
        /// </summary>
        public Image ConnectButtonImage
        {
            set { this.btnConnect.Image = value; }
        }

        /// <summary>
        /// Shows the state and information of the connection.
        /// </summary>
        private void RefreshView()
        {
            ConnectionState state = this.Connection.Connected;
            Color color = state == ConnectionState.Ready ? Color.LimeGreen
                : state == ConnectionState.Closed ? Color.DarkRed : Color.Yellow;
            this.lgtState.ColorOne = Color.White;
            this.lgtState.ColorTwo = color;
            this.lblInformation.Text = string.Format("{0} ({1})", this.Connection.GetInformation(), state);
        }

        /// <summary>
        /// Follows a change of the connection.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void Connection_Changed(object sender, EventArgs e)
        {
            if (this.IsHandleCreated)
            {
                this.BeginInvoke((Action)this.RefreshView);
            }
        }

        /// <summary>
        /// Disconnects a connection that is not closed, connects a closed one.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (this.Connection.Connected == ConnectionState.Closed)
            {
                this.Connection.Connect();
            }
            else
            {
                this.Connection.Disconnect();
            }

            this.RefreshView();
            EventHandler handler = this.CompletedSetting;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
