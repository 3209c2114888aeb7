namespace Veldelor.RtuTerminal.Controls
{
    using System;
    using System.Text;
    using System.Windows.Forms;

    using Veldelor.RtuTerminal.Comm;

    /// <summary>
    /// The text terminal: a <see cref="TerminalPane"/> showing what the filter chain receives,
    /// whose typed characters go to the command handler.
    /// </summary>
    public class Terminal : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Terminal"/> class.
        /// </summary>
        public Terminal()
        {
            this.Pane = new TerminalPane();
            this.Pane.Dock = DockStyle.Fill;
            this.Pane.Input += this.Pane_Input;
            this.Controls.Add(this.Pane);
            this.TerminalFilter = new TerminalReceiver(this.Pane);
        }

        /// <summary>
        /// Gets the text display.
        /// </summary>
        public TerminalPane Pane { get; private set; }

        /// <summary>
        /// Gets the filter that shows received data in the pane; the top of the receive chain.
        /// </summary>
        public Filter TerminalFilter { get; private set; }

        /// <summary>
        /// Gets or sets the command handler that takes the typed and sent characters.
        /// </summary>
        public CommandHandler Handler { get; set; }

        /// <summary>
        /// Gets or sets the encoding of the shown text.
        /// </summary>
        public Encoding TextEncoding
        {
            get { return this.Pane.Encoding; }
            set { this.Pane.Encoding = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an LF is sent after each CR.
        /// </summary>
        public bool SendLFWithCR { get; set; }

        /// <summary>
        /// Gets or sets the number of lines the pane keeps.
        /// </summary>
        public int MaxLines
        {
            get { return this.Pane.MaxLines; }
            set { this.Pane.MaxLines = value; }
        }

        /// <summary>
        /// Gets the text selected in the pane.
        /// </summary>
        public string SelectedText
        {
            get { return this.Pane.SelectedText; }
        }

        /// <summary>
        /// Sends text as if it were typed.
        /// </summary>
        /// <param name="text">The text.</param>
        public void SendText(string text)
        {
            foreach (char ch in text)
            {
                this.Send(ch);
            }
        }

        /// <summary>
        /// Sends pasted text as if it were typed.
        /// </summary>
        /// <param name="text">The text.</param>
        public void Paste(string text)
        {
            this.SendText(text);
        }

        /// <summary>
        /// Passes the focus on to the pane.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            this.Pane.Focus();
        }

        /// <summary>
        /// Gives the pane the terminal's background colour.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            this.Pane.BackColor = this.BackColor;
        }

        /// <summary>
        /// Gives one character to the command handler, followed by an LF after a CR when
        /// <see cref="SendLFWithCR"/> is set and the handler does not add one itself
        /// (<see cref="OperationFilter.CrLf"/>, on for a TCP link).
        /// </summary>
        /// <param name="ch">The character.</param>
        private void Send(char ch)
        {
            if (this.Handler == null)
            {
                return;
            }

            this.Handler.DoState(ch);
            if (ch == '\r' && this.SendLFWithCR && !OperationFilter.CrLf)
            {
                this.Handler.DoState('\n');
            }
        }

        /// <summary>
        /// Sends the characters typed in the pane.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The typed text.</param>
        private void Pane_Input(object sender, InputEventArgs e)
        {
            this.SendText(e.InputText);
        }
    }
}
