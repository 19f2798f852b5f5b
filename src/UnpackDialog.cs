/*
 * Collects a project name and a target folder for a package held by a FilePackageUnpacker, then
 * does the unpacking itself as part of input validation. OnDialogInit fills the source and name
 * boxes from the unpacker's SourceUrl unless in preview mode, and OnUpdateUI keeps the Unpack
 * button disabled while the folder box is empty. OnValidateInput combines folder and name, refuses
 * relative or existing paths, and calls Unpack, which runs an UnpackProgressDialog on the same
 * unpacker. ResultFile and OpenProject are set only after a run that is not cancelled, so callers
 * read them once this dialog has been accepted.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using TELTATRO;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;

namespace TELTATRO.FilePackageKit {
    #region Class UnpackDialog...


    /// <summary>
    /// Dialog for choosing the project name and target folder when unpacking a package.
    /// </summary>
    public partial class UnpackDialog : Dialog {
        /// <summary>
        /// Must be assigned before the dialog opens outside preview mode, because OnDialogInit
        /// reads its SourceUrl.
        /// </summary>
        FilePackageUnpacker mFilePackageUnpacker;
        bool mOpenProject;
        IUrl mResultFile;

        #region Properties...

        public FilePackageUnpacker FilePackageUnpacker {
            get {
                return mFilePackageUnpacker;
            }
            set {
                mFilePackageUnpacker = value;
            }
        }


        public bool OpenProject {
            get {
                return mOpenProject;
            }
        }


        /// <summary>
        /// Stays null unless Unpack has completed without the progress dialog returning Cancel.
        /// </summary>
        public IUrl ResultFile {
            get {
                return mResultFile;
            }
        }
        #endregion


        #region Cunstruction and initialization...

        public UnpackDialog() {
            InitializeComponent();
            SetControlProperty(mTarget, "savevalue", true);
        }


        public override void InitLocalizedStrings() {
            base.InitLocalizedStrings();
            mCancel.Text = SharedStrings.DialogCancel;
            mOK.Text = LocalizedStrings.Get(15, "Unpack");
            label6.Text = LocalizedStrings.Get(16, "Package to Unpack:");
            label2.Text = LocalizedStrings.Get(18, "Unpack To Folder:");
            label1.Text = LocalizedStrings.Get(19, "Project Name:");
            Text = LocalizedStrings.Get(15, "Unpack");
        }
        #endregion


        #region Overidables...


        protected override bool OnControlClicked(Control c) {

            if (c == mBrowse) {
                IUrl url = SelectFolder(this, LocalizedStrings.Get(48, "Select a folder for the unpacked project"));
                if (url != null) {
                    mTarget.Text = url.ToFileSystemPath();
                }

                return true;
            }

            return base.OnControlClicked(c);
        }


        protected override void OnDialogInit(EventArgs e) {

            base.OnDialogInit(e);

            // In preview mode there may be no unpacker, so both boxes are left empty instead of
            // reading SourceUrl.
            mSource.Text = PreviewMode ? string.Empty : mFilePackageUnpacker.SourceUrl.ToUIString();
            mName.Text = PreviewMode ? string.Empty : mFilePackageUnpacker.SourceUrl.GetFileName();
        }


        protected override void OnDialogVisible(EventArgs e) {
            base.OnDialogVisible(e);
        }


        protected override void OnSelectedIndexChanged(Control c) {
            base.OnSelectedIndexChanged(c);
        }


        protected override void OnUpdateUI(Control c) {
            // An empty folder box disables Unpack, so validation is never reached without at least
            // some folder text.
            mOK.Enabled = mTarget.Text != "";
            base.OnUpdateUI(c);
        }


        protected override void OnValidateInput(CancelEventArgs e) {
            if (!PreviewMode) {
                // Validate folder
                IUrl targetFolder = new Url(mTarget.Text, mName.Text);
                if (targetFolder.IsRelative) {
                    UA.Format(LocalizedStrings.Get(13, "The folder \"{0}\" is not a valid full path.\n\nClick Browse or enter a full path."), targetFolder.ToFileSystemPath());
                    UA.ReportException();
                    mTarget.Focus();
                    e.Cancel = true;
                    return;
                }

                // An existing folder is refused rather than unpacked into, and the name box is
                // flagged because changing the name gives a different target.
                if (targetFolder.DoesDirectoryExist()) {
                    UA.Format(LocalizedStrings.Get(14, "The folder \"{0}\" already exists."), targetFolder.ToFileSystemPath());
                    UA.ReportException();
                    ShowValidationError(mName);
                    e.Cancel = true;
                    return;
                }

                // Unpacking happens here, so a cancelled progress dialog also cancels closing and
                // leaves this dialog open for another try.
                if (!Unpack(targetFolder)) {
                    e.Cancel = true;
                    return;
                }
            }

            base.OnValidateInput(e);
        }
        #endregion


        /// <summary>
        /// Returns false only when the progress dialog ends with Cancel; TargetUrl is set first
        /// because the progress dialog shares this unpacker object.
        /// </summary>
        protected bool Unpack(IUrl folder) {
            // Unpack the package
            this.FilePackageUnpacker.TargetUrl = folder;
            using (UnpackProgressDialog uppd = new UnpackProgressDialog()) {
                uppd.FilePackageUnpacker = this.FilePackageUnpacker;
                if (uppd.Run(this) == DialogResult.Cancel) {
                    return false;
                }
                // Searches the freshly unpacked folder for the first file matching the unpacker's
                // ProjectPattern, and takes the open-project choice from the progress dialog.
                mResultFile = FileSystem.Shared.FindFirstFile(uppd.FilePackageUnpacker.TargetUrl, uppd.FilePackageUnpacker.ProjectPattern);
                mOpenProject = uppd.OpenProject;
                return true;
            }
        }
    }
    #endregion
}
