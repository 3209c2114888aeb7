/*
 * Builds a small fixed-size dialog in code that shows the product title and the version of the
 * assembly holding this class. Its OK button closes the dialog and also answers the Enter key.
 */
namespace Veldelor.RtuTerminal.Controls
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the name and version of the terminal.
    /// </summary>
    public class AboutBoxMain : Form
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AboutBoxMain"/> class.
        /// </summary>
        public AboutBoxMain()
        {
            this.Text = "About RTU Terminal";
            this.ClientSize = new Size(280, 100);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;

            var lblText = new Label { Location = new Point(10, 10), AutoSize = true };
            lblText.Text = string.Format(
                "RTU Terminal{0}Version {1}", "\r\n", typeof(AboutBoxMain).Assembly.GetName().Version);
            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(195, 65) };
            // Close is called explicitly because DialogResult alone closes only a form shown with
            // ShowDialog, and this also covers Show.
            btnOK.Click += (sender, e) => this.Close();
            this.Controls.AddRange(new Control[] { lblText, btnOK });
            this.AcceptButton = btnOK;
        }
    }
}
