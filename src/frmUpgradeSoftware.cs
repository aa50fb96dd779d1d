/*
 * Fixed dialog whose buttons set its result: Upgrade returns OK and Cancel returns Cancel, also on
 * Enter and Esc. The two version boxes are public and read-only, so the caller fills them before
 * showing it.
 */
using System;
using System.Windows.Forms;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Asked by the install page when an earlier version is installed. Upgrade (OK) removes it and
    /// then installs this version; Cancel ends setup.
    /// </summary>
    public class frmUpgradeSoftware : Form
    {
        private System.Windows.Forms.Label lbMessage;
        private System.Windows.Forms.Label lbCurrentVersion;
        private System.Windows.Forms.Label lbThisVersion;
        /// <summary>
        /// Left empty here; the install page puts both versions in.
        /// </summary>
        public System.Windows.Forms.TextBox txtCurrentVersion;
        public System.Windows.Forms.TextBox txtThisVersion;
        private System.Windows.Forms.Button btnUpgrade;
        private System.Windows.Forms.Button btnCancel;

        public frmUpgradeSoftware()
        {
            InitializeComponent();
        }

        # region | Windows Form Designer generated code |

        private void InitializeComponent()
        {
            this.lbMessage = new System.Windows.Forms.Label();
            this.lbCurrentVersion = new System.Windows.Forms.Label();
            this.lbThisVersion = new System.Windows.Forms.Label();
            this.txtCurrentVersion = new System.Windows.Forms.TextBox();
            this.txtThisVersion = new System.Windows.Forms.TextBox();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbMessage
            // 
            this.lbMessage.Location = new System.Drawing.Point(12, 12);
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Size = new System.Drawing.Size(356, 40);
            this.lbMessage.TabIndex = 0;
            this.lbMessage.Text = "An earlier version of psIMAlert is installed. It will be removed before this version is installed.";
            // 
            // lbCurrentVersion
            // 
            this.lbCurrentVersion.AutoSize = true;
            this.lbCurrentVersion.Location = new System.Drawing.Point(12, 65);
            this.lbCurrentVersion.Name = "lbCurrentVersion";
            this.lbCurrentVersion.Size = new System.Drawing.Size(110, 16);
            this.lbCurrentVersion.TabIndex = 1;
            this.lbCurrentVersion.Text = "Installed version:";
            // 
            // txtCurrentVersion
            // 
            this.txtCurrentVersion.Location = new System.Drawing.Point(140, 62);
            this.txtCurrentVersion.Name = "txtCurrentVersion";
            this.txtCurrentVersion.ReadOnly = true;
            this.txtCurrentVersion.Size = new System.Drawing.Size(228, 22);
            this.txtCurrentVersion.TabIndex = 2;
            // 
            // lbThisVersion
            // 
            this.lbThisVersion.AutoSize = true;
            this.lbThisVersion.Location = new System.Drawing.Point(12, 97);
            this.lbThisVersion.Name = "lbThisVersion";
            this.lbThisVersion.Size = new System.Drawing.Size(86, 16);
            this.lbThisVersion.TabIndex = 3;
            this.lbThisVersion.Text = "This version:";
            // 
            // txtThisVersion
            // 
            this.txtThisVersion.Location = new System.Drawing.Point(140, 94);
            this.txtThisVersion.Name = "txtThisVersion";
            this.txtThisVersion.ReadOnly = true;
            this.txtThisVersion.Size = new System.Drawing.Size(228, 22);
            this.txtThisVersion.TabIndex = 4;
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnUpgrade.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnUpgrade.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnUpgrade.Location = new System.Drawing.Point(281, 136);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(87, 28);
            this.btnUpgrade.TabIndex = 5;
            this.btnUpgrade.Text = "&Upgrade";
            this.btnUpgrade.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(188, 136);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 28);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // frmUpgradeSoftware
            // 
            this.AcceptButton = this.btnUpgrade;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(380, 176);
            this.ControlBox = false;
            this.Controls.Add(this.lbMessage);
            this.Controls.Add(this.lbCurrentVersion);
            this.Controls.Add(this.txtCurrentVersion);
            this.Controls.Add(this.lbThisVersion);
            this.Controls.Add(this.txtThisVersion);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnUpgrade);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmUpgradeSoftware";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "psIMAlert Deployment Wizard - Upgrade";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        # endregion
    }
}
