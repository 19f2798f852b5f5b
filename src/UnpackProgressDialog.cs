/*
 * Runs a FilePackageUnpacker on a background thread while showing two progress bars and a tabbed
 * output log. When the thread ends, the Cancel button becomes a close button, the bars reset and
 * Save Log is enabled. An abort or a stored exception is logged and leaves the dialog open. A run
 * with no error entries asks whether to open the project, records the answer in OpenProject and
 * closes with OK, so callers read OpenProject after the dialog returns.
 */
using System;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.FilePackageKit{
	public class UnpackProgressDialog: Dialog{
		FilePackageUnpacker mFilePackageUnpacker;
		bool mOpenProject;

		public FilePackageUnpacker FilePackageUnpacker{
			get{
				return mFilePackageUnpacker;
			}set{
				mFilePackageUnpacker = value;
			}
		}
		public bool OpenProject{
			get{
				return mOpenProject;
			}
		}
		public override IOutputControl OutputControl{
			get{
				return mOutputBox;
			}
		}
		public override ProgressBar ProgressBar{
			get{
				return mProgress;
			}
		}
		public override ProgressBar ProgressBar2{
			get{
				return mProgress2;
			}
		}

		public UnpackProgressDialog (){
			InitializeComponent ();
			// Turns on the base dialog's background thread used for OnDoBackgroundThreadTask.
			EnableBackgroundThread = true;
		}
		public override void InitLocalizedStrings(){
			base.InitLocalizedStrings();
			mCancel.Text = SharedStrings.DialogCancel;

			mSaveLog.Text = LocalizedStrings.Get(11,"Save Log");

			Text = LocalizedStrings.Get(28,"Unpacking...");
		}
		protected override void OnBackgroundThreadFinished(EventArgs e){
			MakeCancelButtonCloseButton();
			mSaveLog.Enabled = true;
			SetProgress(0,0);
			SetProgress2(0,0);

			if(Aborted){
				Log("Output",LocalizedStrings.Get(6,"Aborted."));
				EnableCancelButton(true);
				return;
			}

			if(mFilePackageUnpacker.LastException != null){
				Failed = true;
				Log("Output",LocalizedStrings.Get(22,"Failed to unpack package."));
				return;
			}

			// If errors were logged without an exception, the dialog stays open so the user can
			// read them.
			if(mOutputBox.ErrorPage.EntryCount == 0){
				UA.Format(LocalizedStrings.Get(23,"The project was successfully unpacked.\n\nDo you want to open it?"));
				mOpenProject = UA.ConfirmYesNo();
				
				CloseDialog(DialogResult.OK);
			}
		}
		protected override bool OnControlClicked (Control c){
			if(c == mSaveLog){
				LogFile log = new LogFile();
				mOutputBox.WriteToFile(log);

				log.Date = DateTime.Now;
				log.Description = string.Format(LocalizedStrings.Get(24,"Unpack Package"));

				// The file name combines title, date and time, and colons are replaced because
				// Windows file names cannot contain them.
				string filename = string.Format("{0} - {1} [{2}].{3}",LocalizedStrings.Get(24,"Unpack Package"),DateTime.Now.ToLongDateString(),DateTime.Now.ToShortTimeString(),LogFile.Extension);
				filename = filename.Replace(":",".");
				IUrl logUrl = Url.UserDocumentsPath.AddFolder("Reports").AddFile(filename);

				if(log.TrySaveWithUI(logUrl,UA)){
					UA.Format(LocalizedStrings.Get(26,"The new log file \"{0}\" was saved to the Reports folder in your My Documents folder"),logUrl.Name);
					UA.ConfirmOK();
					// Disabled after a successful save so the same log is not written twice.
					mSaveLog.Enabled = false;
				}

				return true;
			}

			return base.OnControlClicked (c);
		}
		protected override void OnDialogInit (EventArgs e){
			base.OnDialogInit (e);
			// Stays disabled until the background run finishes.
			mSaveLog.Enabled = false;
		}
		protected override void OnDialogVisible (EventArgs e){
			base.OnDialogVisible (e);
		}
		protected override void OnDoBackgroundThreadTask (EventArgs e){
			try{
				FilePackageUnpacker.ExecContext = ExecContext;
				FilePackageUnpacker.Run();
			}catch(Exception ex){
				// The exception is stored rather than rethrown so it does not escape the
				// background thread.
				FilePackageUnpacker.ExecContext.LastException = ex;
			}
		}
		protected override void OnUpdateUI (Control c){
			base.OnUpdateUI (c);
		}
		protected override void Dispose (bool disposing){
			if(disposing && (components != null)){
				components.Dispose ();
			}
			base.Dispose (disposing);
		}
		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar mProgress;
		private System.Windows.Forms.Button mCancel;
		private AppKit.OutputTabControl mOutputBox;
		private System.Windows.Forms.ProgressBar mProgress2;
		private System.Windows.Forms.Button mSaveLog;

		private void InitializeComponent(){
			this.mProgress = new System.Windows.Forms.ProgressBar();
			this.mCancel = new System.Windows.Forms.Button();
			this.mOutputBox = new TELTATRO.AppKit.OutputTabControl();
			this.mProgress2 = new System.Windows.Forms.ProgressBar();
			this.mSaveLog = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mProgress
			// 
			this.mProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mProgress.Location = new System.Drawing.Point(12, 13);
			this.mProgress.Name = "mProgress";
			this.mProgress.Size = new System.Drawing.Size(401, 11);
			this.mProgress.TabIndex = 7;
			// 
			// mCancel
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
			// mProgress2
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
			// UnpackProgressDialog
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
			this.Name = "UnpackProgressDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Unpacking...";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
