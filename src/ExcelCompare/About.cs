namespace ExcelCompare
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class About : Form
    {
        private bool m_EvaluationVersion;
        private IContainer components;
        private LinkLabel linkAldeNor;
        private Panel panel1;
        private Panel panel2;
        private Button button1;
        private Label lblVersion;
        private Label lblCopyright;

        /// <summary>
        /// Read only once, in About_Load, so it must be set before the form is shown to change the
        /// label.
        /// </summary>
        public bool EvaluationVersion
        {
            get
            {
                return m_EvaluationVersion;
            }
            set
            {
                m_EvaluationVersion = value;
            }
        }

        public About()
        {
            InitializeComponent();
        }

        private void About_Load(object sender, EventArgs e)
        {
            this.linkAldeNor.Tag = "http://www.samplesoftware.example";
            char copyright = '©';
            // The designer text holds '@' as a placeholder, which becomes the © sign here.
            lblCopyright.Text = lblCopyright.Text.Replace('@', copyright);
            // Appends to the designer text "XLCompare version ", so this step relies on Load
            // running once per instance.
            lblVersion.Text += "1.0.017";
            if (m_EvaluationVersion)
                lblVersion.Text += " (EVALUATION VERSION)";
            else
                lblVersion.Text += " (registered)";
        }

        private void linkAldeNor_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // LinkLabel derives from Label, so the cast holds, and Tag is filled in About_Load
            // before any click.
            Label linkLbl = (Label)sender;
            followLink(linkLbl.Tag.ToString());
        }

        private void followLink(string url)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(url);
                System.Diagnostics.Process.Start(info);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error launching browser: " + ex.Message);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(About));
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            this.linkAldeNor = new LinkLabel();
            this.button1 = new Button();
            this.lblVersion = new Label();
            this.lblCopyright = new Label();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.Transparent;
            this.panel1.BackgroundImage = (Image)resources.GetObject("panel1.BackgroundImage");
            this.panel1.BackgroundImageLayout = ImageLayout.Stretch;
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(502, 86);
            this.panel1.TabIndex = 5;
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.Transparent;
            this.panel2.BackgroundImage = (Image)resources.GetObject("panel2.BackgroundImage");
            this.panel2.BackgroundImageLayout = ImageLayout.Center;
            this.panel2.Dock = DockStyle.Top;
            this.panel2.Location = new Point(0, 86);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(502, 68);
            this.panel2.TabIndex = 6;
            // 
            // linkAldeNor
            // 
            this.linkAldeNor.AutoSize = true;
            this.linkAldeNor.Location = new Point(32, 288);
            this.linkAldeNor.Name = "linkAldeNor";
            this.linkAldeNor.Size = new Size(186, 17);
            this.linkAldeNor.TabIndex = 9;
            this.linkAldeNor.TabStop = true;
            this.linkAldeNor.Text = "www.samplesoftware.example";
            this.linkAldeNor.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkAldeNor_LinkClicked);
            // 
            // button1
            // 
            this.button1.Location = new Point(396, 285);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 11;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // lblVersion
            // 
            this.lblVersion.Dock = DockStyle.Top;
            this.lblVersion.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblVersion.Location = new Point(0, 154);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(502, 60);
            this.lblVersion.TabIndex = 12;
            this.lblVersion.Text = "XLCompare version ";
            this.lblVersion.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblCopyright
            // 
            this.lblCopyright.Dock = DockStyle.Top;
            this.lblCopyright.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblCopyright.Location = new Point(0, 214);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new Size(502, 30);
            this.lblCopyright.TabIndex = 14;
            this.lblCopyright.Text = "Copyright @ 2008 Sample Software Ltd";
            this.lblCopyright.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // About
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Gainsboro;
            this.BackgroundImageLayout = ImageLayout.None;
            this.ClientSize = new Size(502, 332);
            this.ControlBox = false;
            this.Controls.Add(this.lblCopyright);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.linkAldeNor);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.About_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
