/*
 * Shows a registration dialog that reports the remaining evaluation period and accepts a license
 * key. The caller assigns License before showing it, and Register_Shown reads the days left from
 * it to fill the expiry labels. The dialog closes with DialogResult.OK once a key passes
 * TestLicenseKey and is stored with SetLicenseKey. It closes with Cancel when the user continues
 * evaluating or exits. Buy now and the link open the addresses kept in their Tag values.
 */
namespace ExcelCompare
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class Register : Form
    {
        private IContainer components;
        private Panel panel1;
        private FlowLayoutPanel flowLayoutPanel1;
        private Label label1;
        private LinkLabel linkAldeNor;
        private Label lblVersion;
        private Label lblEvalExpire;
        private Label label4;
        private TextBox tbLK;
        private Button btnRegister;
        private Button btnBuy;
        private Button btnEval;
        private Label lblInvalidLicenseKey;
        private Panel panel2;
        /// <summary>
        /// Must be set before the form is shown, because Register_Shown dereferences it and would
        /// throw NullReferenceException if it were null.
        /// </summary>
        private License m_License;

        public Register()
        {
            InitializeComponent();
        }

        public License License
        {
            get { return m_License; }
            set { m_License = value; }
        }

        private void Register_Load(object sender, EventArgs e)
        {
            linkAldeNor.Tag = "http://www.samplesoftware.example";
            btnBuy.Tag = "http://www.samplesoftware.example/purchase.html";
            // Hidden until a key is rejected, and it is not hidden again by later attempts.
            lblInvalidLicenseKey.Visible = false;
        }

        private void linkAldeNor_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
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

        private void btnRegister_Click(object sender, EventArgs e)
        {
            string lk = tbLK.Text;
            // The key is tested and stored through a fresh License instance, not through the one
            // in m_License.
            License license = new License();
            if (!license.TestLicenseKey(lk))
            {
                // The form stays open so the user can enter another key.
                lblInvalidLicenseKey.Visible = true;
                return;
            }
            license.SetLicenseKey(lk);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnEval_Click(object sender, EventArgs e)
        {
            // Cancel is returned both for continued evaluation and, after expiry, for the
            // relabelled exit button, so the form itself does not distinguish the two.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void btnBuy_Click(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            followLink(btn.Tag.ToString());
        }

        private void Register_Shown(object sender, EventArgs e)
        {
            int days = m_License.QLMLicense.DaysLeft;
            // Zero or any negative value takes the expired branch. For example, 5 gives "This
            // evaluation version expires in 5 days", while 1 uses the singular "1 day".
            if (days > 0)
            {
                string strEvaluationVersion = "This evaluation version expires in";
                if (days == 1)
                    lblEvalExpire.Text = strEvaluationVersion + " 1 day";
                else
                    lblEvalExpire.Text = string.Format("{0} {1} days", strEvaluationVersion, days);
            }
            else
            {
                lblVersion.Text = "This evaluation version has expired.";
                lblVersion.ForeColor = Color.Red;
                lblEvalExpire.Text = "Please purchase a license for continued use.";
                lblEvalExpire.ForeColor = Color.Red;
                btnEval.Text = "Exit application";
            }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Register));
            this.panel1 = new Panel();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.label1 = new Label();
            this.linkAldeNor = new LinkLabel();
            this.lblVersion = new Label();
            this.lblEvalExpire = new Label();
            this.label4 = new Label();
            this.tbLK = new TextBox();
            this.btnRegister = new Button();
            this.btnBuy = new Button();
            this.btnEval = new Button();
            this.lblInvalidLicenseKey = new Label();
            this.panel2 = new Panel();
            this.flowLayoutPanel1.SuspendLayout();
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
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.label1);
            this.flowLayoutPanel1.Controls.Add(this.linkAldeNor);
            this.flowLayoutPanel1.Controls.Add(this.lblVersion);
            this.flowLayoutPanel1.Controls.Add(this.lblEvalExpire);
            this.flowLayoutPanel1.Font = new Font("Microsoft Sans Serif", 9F);
            this.flowLayoutPanel1.Location = new Point(22, 175);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new Size(468, 80);
            this.flowLayoutPanel1.TabIndex = 8;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(291, 18);
            this.label1.TabIndex = 0;
            this.label1.Text = "Thank you for evaluating XL Compare from";
            // 
            // linkAldeNor
            // 
            this.linkAldeNor.AutoSize = true;
            this.flowLayoutPanel1.SetFlowBreak(this.linkAldeNor, true);
            this.linkAldeNor.Location = new Point(300, 0);
            this.linkAldeNor.Name = "linkAldeNor";
            this.linkAldeNor.Size = new Size(129, 18);
            this.linkAldeNor.TabIndex = 1;
            this.linkAldeNor.TabStop = true;
            this.linkAldeNor.Text = "Sample Software";
            this.linkAldeNor.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkAldeNor_LinkClicked);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.flowLayoutPanel1.SetFlowBreak(this.lblVersion, true);
            this.lblVersion.Location = new Point(3, 18);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(404, 18);
            this.lblVersion.TabIndex = 2;
            this.lblVersion.Text = "This is a fully functional version for evaluation purposes only.";
            // 
            // lblEvalExpire
            // 
            this.lblEvalExpire.AutoSize = true;
            this.lblEvalExpire.Location = new Point(3, 36);
            this.lblEvalExpire.Name = "lblEvalExpire";
            this.lblEvalExpire.Size = new Size(279, 18);
            this.lblEvalExpire.TabIndex = 3;
            this.lblEvalExpire.Text = "This evaluation version expires in nn days";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Microsoft Sans Serif", 9F);
            this.label4.Location = new Point(22, 258);
            this.label4.Name = "label4";
            this.label4.Size = new Size(278, 18);
            this.label4.TabIndex = 9;
            this.label4.Text = "Enter license key below and click register";
            // 
            // tbLK
            // 
            this.tbLK.BorderStyle = BorderStyle.FixedSingle;
            this.tbLK.Location = new Point(22, 279);
            this.tbLK.Name = "tbLK";
            this.tbLK.Size = new Size(354, 22);
            this.tbLK.TabIndex = 10;
            // 
            // btnRegister
            // 
            this.btnRegister.AutoSize = true;
            this.btnRegister.Location = new Point(391, 276);
            this.btnRegister.Name = "btnRegister";
            this.btnRegister.Size = new Size(99, 27);
            this.btnRegister.TabIndex = 11;
            this.btnRegister.Text = "Register";
            this.btnRegister.UseVisualStyleBackColor = true;
            this.btnRegister.Click += new EventHandler(this.btnRegister_Click);
            // 
            // btnBuy
            // 
            this.btnBuy.AutoSize = true;
            this.btnBuy.Font = new Font("Microsoft Sans Serif", 11F);
            this.btnBuy.Location = new Point(82, 333);
            this.btnBuy.Name = "btnBuy";
            this.btnBuy.Size = new Size(117, 34);
            this.btnBuy.TabIndex = 12;
            this.btnBuy.Text = "Buy now";
            this.btnBuy.UseVisualStyleBackColor = true;
            this.btnBuy.Click += new EventHandler(this.btnBuy_Click);
            // 
            // btnEval
            // 
            this.btnEval.AutoSize = true;
            this.btnEval.Location = new Point(323, 339);
            this.btnEval.Name = "btnEval";
            this.btnEval.Size = new Size(167, 27);
            this.btnEval.TabIndex = 13;
            this.btnEval.Text = "Continue evaluation";
            this.btnEval.UseVisualStyleBackColor = true;
            this.btnEval.Click += new EventHandler(this.btnEval_Click);
            // 
            // lblInvalidLicenseKey
            // 
            this.lblInvalidLicenseKey.AutoSize = true;
            this.lblInvalidLicenseKey.ForeColor = Color.Red;
            this.lblInvalidLicenseKey.Location = new Point(22, 308);
            this.lblInvalidLicenseKey.Name = "lblInvalidLicenseKey";
            this.lblInvalidLicenseKey.Size = new Size(227, 17);
            this.lblInvalidLicenseKey.TabIndex = 15;
            this.lblInvalidLicenseKey.Text = "Invalid license key, please re-enter";
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.Transparent;
            this.panel2.BackgroundImage = (Image)resources.GetObject("panel2.BackgroundImage");
            this.panel2.BackgroundImageLayout = ImageLayout.Center;
            this.panel2.Dock = DockStyle.Top;
            this.panel2.Location = new Point(0, 86);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(502, 67);
            this.panel2.TabIndex = 6;
            // 
            // Register
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Gainsboro;
            this.BackgroundImageLayout = ImageLayout.None;
            this.ClientSize = new Size(502, 382);
            this.ControlBox = false;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.lblInvalidLicenseKey);
            this.Controls.Add(this.btnEval);
            this.Controls.Add(this.btnBuy);
            this.Controls.Add(this.btnRegister);
            this.Controls.Add(this.tbLK);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Register";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Shown += new EventHandler(this.Register_Shown);
            this.Load += new EventHandler(this.Register_Load);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
