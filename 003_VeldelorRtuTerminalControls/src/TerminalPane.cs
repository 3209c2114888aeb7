namespace Veldelor.RtuTerminal.Controls
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// The text display of the terminal. Received text is written to it, and the keys typed in it
    /// are raised as <see cref="Input"/> instead of being put in the text.
    /// </summary>
    public class TerminalPane : TextBox
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalPane"/> class.
        /// </summary>
        public TerminalPane()
        {
            this.Multiline = true;
            this.ReadOnly = true;
            this.ScrollBars = ScrollBars.Vertical;
        }

        /// <summary>
        /// Raised with each typed character.
        /// </summary>
        public event EventHandler<InputEventArgs> Input;

        /// <summary>
        /// Gets or sets the encoding the received bytes are decoded with.
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Gets or sets the number of lines kept; older lines are dropped. Zero keeps all.
        /// </summary>
        public int MaxLines { get; set; }

        /// <summary>
        /// Appends received text: LF starts a new line, CR is dropped and backspace takes back the
        /// last character of the line.
        /// </summary>
        /// <param name="chars">The characters.</param>
        public void Write(char[] chars)
        {
            var text = new StringBuilder(this.Text);
            foreach (char ch in chars)
            {
                switch (ch)
                {
                    case '\n':
                        text.Append("\r\n");
                        break;
                    case '\r':
                        break;
                    case '\b':
                        if (text.Length > 0 && text[text.Length - 1] != '\n')
                        {
                            text.Length--;
                        }

                        break;
                    default:
                        text.Append(ch);
                        break;
                }
            }

            string[] lines = text.ToString().Split('\n');
            if (this.MaxLines > 0 && lines.Length > this.MaxLines)
            {
                text = new StringBuilder(string.Join("\n", lines.Skip(lines.Length - this.MaxLines)));
            }

            this.Text = text.ToString();
            this.SelectionStart = this.TextLength;
            this.ScrollToCaret();
        }

        /// <summary>
        /// Raises the typed character as <see cref="Input"/>; it is not put in the text.
        /// </summary>
        /// <param name="e">The key data.</param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            EventHandler<InputEventArgs> handler = this.Input;
            if (handler != null)
            {
                handler(this, new InputEventArgs(e.KeyChar.ToString()));
            }

            e.Handled = true;
            base.OnKeyPress(e);
        }
    }
}
