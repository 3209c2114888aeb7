namespace Veldelor.RtuTerminal.Controls
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks for one line of text, with OK and Cancel.
    /// </summary>
    public class TextBoxDialog : Form
    {
        /// <summary>
        /// The caption of the text.
        /// </summary>
        private Label lblCaption;

        /// <summary>
        /// The text.
        /// </summary>
        private TextBox txtValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextBoxDialog"/> class.
        /// </summary>
        public TextBoxDialog()
        {
            this.ClientSize = new Size(300, 90);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;

            this.lblCaption = new Label { Location = new Point(10, 10), AutoSize = true };
            this.txtValue = new TextBox { Location = new Point(10, 30), Width = 280 };
            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(130, 60) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, 60) };
            this.Controls.AddRange(new Control[] { this.lblCaption, this.txtValue, btnOK, btnCancel });
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Gets or sets the caption of the text.
        /// </summary>
        public string Caption
        {
            get { return this.lblCaption.Text; }
            set { this.lblCaption.Text = value; }
        }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        public string Value
        {
            get { return this.txtValue.Text; }
            set { this.txtValue.Text = value; }
        }
    }
}
