namespace Veldelor.Technology.UI
{
    partial class TabPanel
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlTop;
        /// <summary>
        /// Its visibility is the TabControls property.
        /// </summary>
        private System.Windows.Forms.Panel pnlControls;
        /// <summary>
        /// pnlPages is added to Controls before pnlTop. pnlTop therefore docks first and pnlPages
        /// fills the remaining area.
        /// </summary>
        internal System.Windows.Forms.Panel pnlPages;
        internal TabLayoutPanel pnlTabs;
        /// <summary>
        /// Its visibility is the DisplayMove property.
        /// </summary>
        private System.Windows.Forms.Label lblMove;
        private System.Windows.Forms.Label lblClose;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTop = new System.Windows.Forms.Panel();
            this.pnlTabs = new Veldelor.Technology.UI.TabLayoutPanel();
            this.pnlControls = new System.Windows.Forms.Panel();
            this.lblMove = new System.Windows.Forms.Label();
            this.lblClose = new System.Windows.Forms.Label();
            this.pnlPages = new System.Windows.Forms.Panel();
            this.pnlTop.SuspendLayout();
            this.pnlControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.AutoSize = true;
            this.pnlTop.Controls.Add(this.pnlTabs);
            this.pnlTop.Controls.Add(this.pnlControls);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(503, 15);
            this.pnlTop.TabIndex = 4;
            // 
            // pnlTabs
            // 
            this.pnlTabs.AutoSize = true;
            this.pnlTabs.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.pnlTabs.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTabs.Location = new System.Drawing.Point(0, 0);
            this.pnlTabs.MinimumSize = new System.Drawing.Size(2, 15);
            this.pnlTabs.Name = "pnlTabs";
            this.pnlTabs.Size = new System.Drawing.Size(467, 15);
            this.pnlTabs.TabIndex = 3;
            // 
            // pnlControls
            // 
            this.pnlControls.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlControls.Controls.Add(this.lblMove);
            this.pnlControls.Controls.Add(this.lblClose);
            this.pnlControls.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlControls.Location = new System.Drawing.Point(467, 0);
            this.pnlControls.Name = "pnlControls";
            this.pnlControls.Size = new System.Drawing.Size(36, 15);
            this.pnlControls.TabIndex = 2;
            // 
            // lblMove
            // 
            this.lblMove.AutoSize = true;
            this.lblMove.Location = new System.Drawing.Point(7, 3);
            this.lblMove.Margin = new System.Windows.Forms.Padding(0);
            this.lblMove.Name = "lblMove";
            this.lblMove.Size = new System.Drawing.Size(13, 13);
            this.lblMove.TabIndex = 4;
            this.lblMove.Text = ">";
            this.lblMove.Click += new System.EventHandler(this.btnMove_Click);
            // 
            // lblClose
            // 
            this.lblClose.AutoSize = true;
            this.lblClose.Location = new System.Drawing.Point(20, 4);
            this.lblClose.Margin = new System.Windows.Forms.Padding(0);
            this.lblClose.Name = "lblClose";
            this.lblClose.Size = new System.Drawing.Size(14, 13);
            this.lblClose.TabIndex = 3;
            this.lblClose.Text = "X";
            this.lblClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // pnlPages
            // 
            this.pnlPages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPages.Location = new System.Drawing.Point(0, 15);
            this.pnlPages.Name = "pnlPages";
            this.pnlPages.Size = new System.Drawing.Size(503, 457);
            this.pnlPages.TabIndex = 5;
            // 
            // TabPanel
            // 
            this.Controls.Add(this.pnlPages);
            this.Controls.Add(this.pnlTop);
            this.Name = "TabPanel";
            this.Size = new System.Drawing.Size(503, 472);
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.pnlControls.ResumeLayout(false);
            this.pnlControls.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
