using System;
using System.ComponentModel;
using System.Windows.Forms;

using TELTATRO;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;

namespace TELTATRO.FilePackageKit {
    /// <summary>
    /// Dialog window for progress feedback while saving a copy of the document to a package file (file archive).
    /// </summary>
    public partial class SaveToFileArchiveProgressDialog : Dialog {
        private Editor mEditor;
        private IUrl mPackage;
        private PropertyBag mPropertyBag;

        #region Properties...

        /// <summary>
        /// The editor whose document is saved to the package file.
        /// </summary>
        public Editor Editor {
            get {
                return mEditor;
            }
            set {
                mEditor = value;
            }
        }


        /// <summary>
        /// The property bag that control how the function works.
        /// </summary>
        public PropertyBag PropertyBag {
            get {
                return mPropertyBag;
            }
            set {
                mPropertyBag = value;
            }
        }


        /// <summary>
        /// Persistent path or address pointing to the file in which to save this object.
        /// </summary>
        public IUrl Package {
            get {
                return mPackage;
            }
            set {
                mPackage = value;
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
        public SaveToFileArchiveProgressDialog() {
            InitializeComponent();
            // Makes the base dialog run OnDoBackgroundThreadTask on a background thread, so the
            // dialog stays responsive while the document is saved.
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
            // The background task has ended, so the cancel button turns into a close button and
            // both progress bars are cleared before the outcome is logged.
            MakeCancelButtonCloseButton();
            mSaveLog.Enabled = true;
            SetProgress(0, 0);
            SetProgress2(0, 0);

            // Abort is checked first, so an aborted save is reported as aborted even if an
            // exception was also recorded. The button is re-enabled so the user can close the
            // dialog.
            if (Aborted) {
                Log("Output", LocalizedStrings.Get(6, "Aborted."));
                EnableCancelButton(true);
                return;
            }

            // The exception was stored on the dialog's own ExecContext by
            // OnDoBackgroundThreadTask. The dialog stays open so the user can read the log.
            if (ExecContext.LastException != null) {
                Failed = true;
                Log("Output", LocalizedStrings.Get(7, "Failed to create single file archive."));
                return;
            }

            // The dialog closes with OK only after a clean run with no error entries. If errors
            // were logged, it stays open so they can be read or saved.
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
                // The collected log messages are copied into the log file before its date and
                // description are set.
                mOutputBox.WriteToFile(logFile);
                logFile.Date = DateTime.Now;
                logFile.Description = string.Format(LocalizedStrings.Get(8, "Create Package"));
                string logFileName = string.Format("{0} - {1} [{2}].{3}",
                                                                LocalizedStrings.Get(8, "Create Package"), 
                                                                DateTime.Now.ToLongDateString(),
                                                                DateTime.Now.ToShortTimeString(),
                                                                LogFile.Extension);
                // The short time string contains colons, which Windows file names do not allow.
                // For example, "[14:35]" becomes "[14.35]".
                logFileName = logFileName.Replace(":", ".");
                IUrl url = Url.UserDocumentsPath.AddFolder("Reports").AddFile(logFileName);
                // Save Log is disabled only after a successful save, so the same log is not
                // written twice. After a failed save it stays enabled for another try.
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
            // The editor's own context is kept here, and the dialog's context is swapped in so
            // that progress, log output and abort during the save go to this dialog.
            ExecContext saveContext = Editor.ExecContext;
            try {
                Editor.ExecContext = ExecContext;
                Editor.SaveToFileArchive(mPackage, mPropertyBag);
            }
            catch (Exception ex) {
                // Editor.ExecContext is still the dialog's context at this point, so
                // OnBackgroundThreadFinished finds the exception in ExecContext.LastException.
                Editor.ExecContext.LastException = ex;
            }
            finally {
                // The editor gets its own context back whether the save succeeded or threw.
                Editor.ExecContext = saveContext;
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
