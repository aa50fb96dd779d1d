/*
 * Welcome form that drives the wizard. Next hides it, then shows the prerequisite, licence and
 * install pages as modal dialogs one after another, each only if the one before closed with the
 * expected result. Back from the licence page brings this form back and leaves it open; every
 * other path, including an exception, closes it. After a successful install it launches the
 * configuration tool from the Program Files folder. Logging goes through CTrace and never throws
 * into the form.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Welcome page and start of the wizard. Next runs the prerequisite, licence and install pages
    /// modally in turn; closing this page ends the wizard.
    /// </summary>
    public class frmDeploy01 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Stays null because InitializeComponent creates no container; Dispose checks for that.
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RichTextBox richTextBox1;

        public frmDeploy01()
        {
            InitializeComponent();
        }

        private void vLog(string s1)
        {
            try
            {
                CTrace.vLogMaster("frmDeploy01", s1);
            }
            catch (System.Exception)
            {
            }
        }

        private void frmDeploy01_Load(object sender, System.EventArgs e)
        {
            vLog("frmDeploy01_Load() Welcome page loaded.");
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            vLog("btnCancel_Click() Cancel.");
            this.Close();
        }

        /// <summary>
        /// Prerequisites must close with OK (their Finish ends the process itself). Back on the
        /// licence page (Abort) shows this page again; any other result ends the wizard.
        /// </summary>
        private void btnNext_Click(object sender, System.EventArgs e)
        {
            try
            {
                vLog("btnNext_Click() Next.");
                // Hidden rather than closed, so the Abort path below can show it again.
                this.Hide();

                if (new frmDeploy0B().ShowDialog() != DialogResult.OK)
                {
                    vLog("btnNext_Click() Prerequisites not met.");
                    this.Close();
                    return;
                }

                DialogResult drLicence = new frmDeploy0C().ShowDialog();
                if (drLicence == DialogResult.Abort)
                {
                    this.Show();
                    return;
                }

                // The install page is shown only after the licence page returned OK; Cancel or any
                // other result falls through to Close.
                if (drLicence == DialogResult.OK && new frmDeploy0D().ShowDialog() == DialogResult.OK)
                {
                    hrStartConfiguration();
                }
            }
            catch (Exception ex)
            {
                vLog("btnNext_Click() Failed to run wizard pages. Exception. " + ex);
            }
            this.Close();
        }

        /// <summary>
        /// Starts the configuration tool from the folder the install page checks. Returns 0, or 500
        /// when it cannot be started.
        /// </summary>
        private int hrStartConfiguration()
        {
            int hr = 0;
            try
            {
                // Removing " (x86)" points at the 64-bit folder even from a 32-bit process:
                // "C:\Program Files (x86)" becomes "C:\Program Files", and the rest of the path is
                // appended to that.
                string strPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") +
                    @"\Northwind Software\psIMAlert\Configure-psIMAlert-1-0-Std-x64-ENU.exe";
                vLog("hrStartConfiguration() Launch: " + strPath);
                Process.Start(strPath);
            }
            catch (Exception ex)
            {
                vLog("hrStartConfiguration() Failed to start configuration. Exception. " + ex);
                hr = 500;
            }
            return hr;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Enter presses Next and Esc presses Cancel. Equal minimum and maximum sizes with a fixed
        /// dialog border keep the window at 557 by 495.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDeploy01));
            this.btnNext = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            //
            // btnNext
            //
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNext.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnNext.Location = new System.Drawing.Point(444, 428);
            this.btnNext.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(87, 28);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "&Next>";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            //
            // btnCancel
            //
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(257, 428);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 28);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            //
            // panel1
            //
            this.panel1.Controls.Add(this.richTextBox1);
            this.panel1.Location = new System.Drawing.Point(189, 15);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(342, 404);
            this.panel1.TabIndex = 5;
            //
            // richTextBox1
            //
            this.richTextBox1.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Location = new System.Drawing.Point(16, 14);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(306, 307);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "Welcome to the psIMAlert Deployment Wizard.\n\nThis wizard checks the prerequisites of this server, shows the license terms, installs psIMAlert and records the server's topology.\n\nSelect Next to continue, or Cancel to end setup.";
            //
            // pictureBox1
            //
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, -1);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(168, 473);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            //
            // frmDeploy01
            //
            this.AcceptButton = this.btnNext;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(551, 470);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.pictureBox1);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(557, 495);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(557, 495);
            this.Name = "frmDeploy01";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "psIMAlert Deployment Wizard - Welcome";
            this.Load += new System.EventHandler(this.frmDeploy01_Load);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
