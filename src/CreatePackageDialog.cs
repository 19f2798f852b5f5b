/*
 * Lets the user choose where a new package file is saved and then builds it. On init the path box
 * is filled from the remembered "Folder" registry value, or the user documents folder, plus the
 * source name and package extension. The browse button updates that path and remembers its folder.
 * When OK is pressed, validation checks the path and any overwrite, then CreatePackage runs the
 * creator in a progress dialog, and a failed step keeps this dialog open.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit{
	public class CreatePackageDialog: Dialog{
		/// <summary>
		/// Must be set before the dialog is shown, since init, browse and create all read it.
		/// </summary>
		FilePackageCreator mFilePackageCreator;

		public FilePackageCreator FilePackageCreator{
			get{
				return mFilePackageCreator;
			}set{
				mFilePackageCreator = value;
			}
		}
		
		public CreatePackageDialog (){
			InitializeComponent ();
			HelpSystemCSHID = "Create_Package_Dialog";
		}
		public override void InitLocalizedStrings(){
			base.InitLocalizedStrings();
			mCancel.Text = SharedStrings.DialogCancel;
			mOK.Text = SharedStrings.DialogCreate;
			label2.Text = LocalizedStrings.Get(39,"Package File:");
			Text = LocalizedStrings.Get(8,"Create Package");
		}
		protected override bool OnControlClicked (Control c){
			if(c == mBrowse){
				using(SaveFileDialog d = new SaveFileDialog()){
					d.RestoreDirectory = true;

					// Seeds the save dialog's name from the typed path, or from the source name
					// when the text yields an empty url.
					IUrl u = Url.TryCreate(mTarget.Text);
					string filename = FilePackageCreator.SourceUrl.NameWithoutExtension;
					if(!u.IsEmpty)
						filename = u.NameWithoutExtension;

					d.FileName = filename;
					AddFilterExtension(d,mFilePackageCreator.PackageFileType,mFilePackageCreator.PackageExtension);
					RestoreFileDialog(d,"AddContent");

					if(d.ShowDialog(this) == DialogResult.OK){
						mTarget.Text = d.FileName;
						StoreFileDialog(d,"AddContent");

						// Saves the chosen file's folder so the next OnDialogInit starts there.
						Registry.Set("Folder",new Url(mTarget.Text).ToFolder().ToFileSystemPath());
						
						// Rechecks the OK button now that the path text has changed.
						OnUpdateUI(mTarget);
					}
				}

				return true;
			}

			return base.OnControlClicked (c);
		}
		protected override void OnDialogInit (EventArgs e){
			base.OnDialogInit (e);
			
			if(PreviewMode)
				return;

			// Only an empty box gets a default, e.g. no "Folder" value and source "Demo" give Demo
			// plus PackageExtension inside the user documents folder.
			if(mTarget.Text == ""){
				IUrl u = new Url(Registry.GetString("Folder",Url.UserDocumentsPath.ToFileSystemPath())).AddFile(mFilePackageCreator.SourceUrl.NameWithoutExtension,mFilePackageCreator.PackageExtension);
				mTarget.Text = u.ToFileSystemPath();
			}
		}
		protected override void OnDialogVisible (EventArgs e){
			base.OnDialogVisible (e);
		}
		protected override void OnSelectedIndexChanged (Control c){
			base.OnSelectedIndexChanged (c);
		}
		protected override void OnUpdateUI (Control c){
			// OK stays disabled while the path is empty, so validation never sees an empty path
			// from the button.
			mOK.Enabled = mTarget.Text != "";
			
			base.OnUpdateUI (c);
		}
		protected override void OnValidateInput (System.ComponentModel.CancelEventArgs e){
			string checkTitle = LocalizedStrings.Get(36,"Package file");

			if(!PreviewMode){
				IUrl u = new Url(mTarget.Text);
			
				if(!ValidateAbsolutePath(mTarget,checkTitle,false)){
					e.Cancel = true;
					return;
				}
				if(!ValidateOverwrite(mTarget,u,checkTitle)){
					e.Cancel = true;
					return;
				}
				// The package is built inside validation, so a false result cancels closing and
				// the user can pick another path.
				if(!CreatePackage(u)){
					e.Cancel = true;
					return;
				}
			}
			
			base.OnValidateInput (e);
		}
		protected bool CreatePackage(IUrl targetUrl){
			FilePackageCreator.TargetUrl = targetUrl;
			FilePackageCreator.ExecContext = ExecContext;
			// Copy files are preprocessed before move files, each with its own flag.
			FilePackageCreator.PreProcessFiles(FilePackageCreator.CopyFiles,true);
			FilePackageCreator.PreProcessFiles(FilePackageCreator.MoveFiles,false);
			
			using(CreatePackageProgressDialog d = new CreatePackageProgressDialog()){
				d.FilePackageCreator = FilePackageCreator;
				DialogResult r = d.Run(this);

				if(r == DialogResult.OK){
					FileSystem.Shared.SendFile("default",targetUrl.ToFolder());
				}

				// Any progress result other than Cancel counts as success and lets this dialog
				// close.
				return r != DialogResult.Cancel;
			}
		}
		protected override void Dispose (bool disposing){
			if(disposing && (components != null)){
				components.Dispose ();
			}
			base.Dispose (disposing);
		}
		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button mCancel;
		private System.Windows.Forms.Button mOK;
		private System.Windows.Forms.Button mBrowse;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox mTarget;

		private void InitializeComponent(){
			Registry registry1 = new Registry();
			Registry registry2 = new Registry();
			this.mCancel = new System.Windows.Forms.Button();
			this.mOK = new System.Windows.Forms.Button();
			this.mBrowse = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.mTarget = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(313, 67);
			this.mCancel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(75, 23);
			this.mCancel.TabIndex = 6;
			this.mCancel.Text = "Cancel";
			// 
			// mOK
			// 
			this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mOK.Location = new System.Drawing.Point(232, 67);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(75, 23);
			this.mOK.TabIndex = 5;
			this.mOK.Text = "Create";
			// 
			// mBrowse
			// 
			this.mBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mBrowse.Location = new System.Drawing.Point(358, 28);
			this.mBrowse.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
			this.mBrowse.Name = "mBrowse";
			this.mBrowse.Size = new System.Drawing.Size(30, 20);
			this.mBrowse.TabIndex = 4;
			this.mBrowse.Text = "...";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(5, 12);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Package File:";
			// 
			// mTarget
			// 
			this.mTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mTarget.Location = new System.Drawing.Point(8, 28);
			this.mTarget.Name = "mTarget";
			this.mTarget.Size = new System.Drawing.Size(344, 20);
			this.mTarget.TabIndex = 3;
			// 
			// CreatePackageDialog
			// 
			this.ClientSize = new System.Drawing.Size(400, 105);
			this.Controls.Add(this.mTarget);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.mBrowse);
			this.Controls.Add(this.mOK);
			this.Controls.Add(this.mCancel);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(416, 143);
			this.Name = "CreatePackageDialog";
			this.Registry = registry1;
			this.SharedRegistry = registry2;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Create Package";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
