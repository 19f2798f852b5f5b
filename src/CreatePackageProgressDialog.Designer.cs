using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
namespace TELTATRO.FilePackageKit {
    public partial class CreatePackageProgressDialog : TELTATRO.AppKit.Dialog
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar mProgress;
        private System.Windows.Forms.Button mCancel;
        private OutputTabControl mOutputBox;
        private System.Windows.Forms.ProgressBar mProgress2;
        private Button mSaveLog;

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
            this.mProgress = new System.Windows.Forms.ProgressBar();
            this.mCancel = new System.Windows.Forms.Button();
            this.mOutputBox = new OutputTabControl();
            this.mProgress2 = new System.Windows.Forms.ProgressBar();
            this.mSaveLog = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progress
            // 
            this.mProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mProgress.Location = new System.Drawing.Point(12, 13);
            this.mProgress.Name = "mProgress";
            this.mProgress.Size = new System.Drawing.Size(401, 11);
            this.mProgress.TabIndex = 7;
            // 
            // cancel
            // 
            this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Location = new System.Drawing.Point(334, 175);
            this.mCancel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
            this.mCancel.Name = "mCancel";
            this.mCancel.Size = new System.Drawing.Size(79, 23);
            this.mCancel.TabIndex = 9;
            this.mCancel.Text = "Cancel";
            // 
            // mOutputBox
            // 
            this.mOutputBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mOutputBox.Location = new System.Drawing.Point(13, 49);
            this.mOutputBox.Name = "mOutputBox";
            this.mOutputBox.SelectedIndex = 0;
            this.mOutputBox.Size = new System.Drawing.Size(400, 119);
            this.mOutputBox.TabIndex = 14;
            // 
            // progress2
            // 
            this.mProgress2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mProgress2.Location = new System.Drawing.Point(12, 31);
            this.mProgress2.Name = "mProgress2";
            this.mProgress2.Size = new System.Drawing.Size(401, 11);
            this.mProgress2.TabIndex = 15;
            // 
            // mSaveLog
            // 
            this.mSaveLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mSaveLog.Location = new System.Drawing.Point(13, 175);
            this.mSaveLog.Name = "mSaveLog";
            this.mSaveLog.Size = new System.Drawing.Size(125, 23);
            this.mSaveLog.TabIndex = 18;
            this.mSaveLog.Text = "Save Log";
            this.mSaveLog.UseVisualStyleBackColor = true;
            // 
            // CreatePackageProgressDialog
            // 
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(426, 208);
            this.Controls.Add(this.mSaveLog);
            this.Controls.Add(this.mProgress2);
            this.Controls.Add(this.mOutputBox);
            this.Controls.Add(this.mCancel);
            this.Controls.Add(this.mProgress);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(260, 220);
            this.Name = "CreatePackageProgressDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Creating Package...";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
