using System;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;

namespace TELTATRO.FilePackageKit {
    /// <summary>
    /// Dialog window for progress feedback while building a package (the dialog launches a background thread to run a <see cref="FilePackageCreator"/> object).
    /// </summary>
    public partial class CreatePackageProgressDialog : Dialog {

        #region Member variables...

        private FilePackageCreator mFilePackageCreator;      

        #endregion

        #region Properties...

        /// <summary>
        /// Gets or sets a reference to the <see cref="FilePackageCreator"/> object that is used to build the package.
        /// </summary>
        public FilePackageCreator FilePackageCreator {
            get {
                return mFilePackageCreator;
            }
            set {
                mFilePackageCreator = value;
            }
        }


        /// <summary>
        /// Gets the output control to which the log messages of the dialog are written.
        /// </summary>
        public override IOutputControl OutputControl {
            get {
                return mOutputBox;
            }
        }


        /// <summary>
        /// Gets a reference to the progress bar control, which can be bound individually to a single compound operation.
        /// </summary>
        public override System.Windows.Forms.ProgressBar ProgressBar {
            get {
                return mProgress;
            }
        }


        /// <summary>
        /// Gets or a reference to the second progress bar control, which can be bound individually to a single compound operation.
        /// The primary <see cref="ProgressBar"></see> should be bound to a wider compound operation, which consists of multiple
        /// smaller sub-operations, to which the secondary <see cref="ProgressBar2"/> is bound. 
        /// </summary>
        public override System.Windows.Forms.ProgressBar ProgressBar2 {
            get {
                return mProgress2;
            }
        }
        #endregion


        #region Construction and initialization...

        /// <summary>
        /// Constructs an instance of this class.
        /// </summary>
        public CreatePackageProgressDialog() {
            InitializeComponent();
            // Makes the base dialog run OnDoBackgroundThreadTask on a background thread while the
            // package is built.
            EnableBackgroundThread = true;
        }


        /// <summary>
        /// Initializes all controls on the dialog with localized text strings.
        /// </summary>
        public override void InitLocalizedStrings() {
            base.InitLocalizedStrings();
            mCancel.Text = SharedStrings.DialogCancel;
            mSaveLog.Text = LocalizedStrings.Get(11, "Save Log");
            Text = LocalizedStrings.Get(12, "Creating Package...");
        }
        #endregion


        #region Overidables...

        /// <summary>
        /// Handles event that is fired after the task of the associated background thread has completed. 
        /// </summary>
        /// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
        protected override void OnBackgroundThreadFinished(EventArgs e) {
            // The task has ended, so the cancel button becomes a close button and both progress
            // bars are cleared before the result is logged.
            MakeCancelButtonCloseButton();
            mSaveLog.Enabled = true;
            SetProgress(0, 0);
            SetProgress2(0, 0);

            // Abort takes precedence over a recorded exception. The button is re-enabled so the
            // dialog can be closed.
            if (Aborted) {
                Log("Output", LocalizedStrings.Get(6, "Aborted."));
                EnableCancelButton(true);
                return;
            }

            // The catch in OnDoBackgroundThreadTask stores any exception from Run on the creator's
            // ExecContext. The dialog stays open to show the failure.
            if (mFilePackageCreator.LastException != null) {
                Failed = true;
                Log("Output", LocalizedStrings.Get(30, "Failed to create package."));
                return;
            }

            // The dialog closes automatically with OK only when no error entries were logged.
            if (mOutputBox.ErrorPage.EntryCount == 0)
                CloseDialog(System.Windows.Forms.DialogResult.OK);

        }


        /// <summary>
        /// Handles event that is fired when a control on the dialog has been clicked.
        /// </summary>
        /// <param name="c">A <see cref="System.Windows.Forms.Control"/> that was clicked.</param>
        /// <returns>True if the event was handled; otherwise false.</returns>
        protected override bool OnControlClicked(Control c) {

            if (c == mSaveLog) {
                LogFile logFile = new LogFile();
                mOutputBox.WriteToFile(logFile);
                logFile.Date = DateTime.Now;
                logFile.Description = string.Format(LocalizedStrings.Get(8, "Create Package"));
                string logFileName = string.Format("{0} - {1} [{2}].{3}",
                                                                LocalizedStrings.Get(8, "Create Package"),
                                                                DateTime.Now.ToLongDateString(),
                                                                DateTime.Now.ToShortTimeString(),
                                                                LogFile.Extension);
                // Colons from the time string are not allowed in Windows file names. For example,
                // "[09:05]" becomes "[09.05]".
                logFileName = logFileName.Replace(":", ".");
                IUrl url = Url.UserDocumentsPath.AddFolder("Reports").AddFile(logFileName);
                // The button is disabled only after a successful save, so a failed save can be
                // retried.
                if (logFile.TrySaveWithUI(url, UA)) {
                    UA.Format(LocalizedStrings.Get(10, "The new log file \"{0}\" was saved to the Reports folder: {1}"), url.Name, url.ToFolder().ToFileSystemPath());
                    UA.ConfirmOK();
                    mSaveLog.Enabled = false;
                }

                return true;
            }
            return base.OnControlClicked(c);
        }


        /// <summary>
        /// Handles event that is fired after the dialog has been initialized with its controls and their properties.
        /// </summary>
        /// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
        protected override void OnDialogInit(EventArgs e) {
            base.OnDialogInit(e);

            mSaveLog.Enabled = false;
        }


        /// <summary>
        /// Handles event that is fired after the dialog has been resized and set visible.
        /// </summary>
        /// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
        protected override void OnDialogVisible(EventArgs e) {
            base.OnDialogVisible(e);
        }


        /// <summary>
        /// Override this method to specify a task that will run in the background thread of the dialog. 
        /// </summary>
        /// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
        protected override void OnDoBackgroundThreadTask(EventArgs e) {
            try {
                // The creator is bound to this dialog's context, so its progress, log and abort
                // handling go to this dialog while Run executes.
                FilePackageCreator.ExecContext = ExecContext;
                FilePackageCreator.Run();
            }
            catch (Exception ex) {
                // The exception is recorded rather than rethrown, so OnBackgroundThreadFinished
                // can report the failure on the UI side.
                FilePackageCreator.ExecContext.LastException = ex;
            }
        }


        /// <summary>
        /// Handles de-activation of a control to update the state of other dependent controls on the dialog. 
        /// </summary>
        /// <param name="c">The <see cref="System.Windows.Forms.Control"/> to be updated.</param>
        protected override void OnUpdateUI(Control c) {
            base.OnUpdateUI(c);
        }
        #endregion
    }
}
