using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Permissions;

using TELTATRO.AppKit;

namespace TELTATRO.FilePackageKit {
    public partial class UnpackDialog : Dialog
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button mCancel;
        private System.Windows.Forms.Button mOK;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox mSource;
        private System.Windows.Forms.Button mBrowse;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox mTarget;
        private System.Windows.Forms.TextBox mName;
        private System.Windows.Forms.Label label1;

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Designer support - don't change the content of this method with the code edditor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mCancel = new System.Windows.Forms.Button();
            this.mOK = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.mSource = new System.Windows.Forms.TextBox();
            this.mBrowse = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.mTarget = new System.Windows.Forms.TextBox();
            this.mName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Cancel
            // 
            this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Location = new System.Drawing.Point(313, 179);
            this.mCancel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
            this.mCancel.Name = "mCancel";
            this.mCancel.Size = new System.Drawing.Size(75, 23);
            this.mCancel.TabIndex = 8;
            this.mCancel.Text = "Cancel";
            // 
            // OK
            // 
            this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mOK.Location = new System.Drawing.Point(232, 179);
            this.mOK.Name = "mOK";
            this.mOK.Size = new System.Drawing.Size(75, 23);
            this.mOK.TabIndex = 7;
            this.mOK.Text = "Unpack";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(5, 12);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(106, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Package to Unpack:";
            // 
            // mSource
            // 
            this.mSource.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mSource.Location = new System.Drawing.Point(8, 28);
            this.mSource.Name = "mSource";
            this.mSource.ReadOnly = true;
            this.mSource.Size = new System.Drawing.Size(380, 20);
            this.mSource.TabIndex = 1;
            // 
            // mBrowse
            // 
            this.mBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mBrowse.Location = new System.Drawing.Point(358, 128);
            this.mBrowse.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
            this.mBrowse.Name = "mBrowse";
            this.mBrowse.Size = new System.Drawing.Size(30, 20);
            this.mBrowse.TabIndex = 6;
            this.mBrowse.Text = "...";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(5, 111);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Unpack To Folder:";
            // 
            // mTarget
            // 
            this.mTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mTarget.Location = new System.Drawing.Point(8, 128);
            this.mTarget.Name = "mTarget";
            this.mTarget.Size = new System.Drawing.Size(344, 20);
            this.mTarget.TabIndex = 5;
            // 
            // mName
            // 
            this.mName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mName.Location = new System.Drawing.Point(8, 79);
            this.mName.Name = "mName";
            this.mName.Size = new System.Drawing.Size(380, 20);
            this.mName.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(5, 62);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Project Name:";
            // 
            // UnpackDialog
            // 
            this.AcceptButton = this.mOK;
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(400, 212);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.mName);
            this.Controls.Add(this.mTarget);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.mBrowse);
            this.Controls.Add(this.mSource);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.mOK);
            this.Controls.Add(this.mCancel);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(312, 250);
            this.Name = "UnpackDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Unpack";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
