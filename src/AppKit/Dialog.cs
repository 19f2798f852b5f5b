using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// The base of the application's dialogs. It routes the controls' events to the On... hooks:
    /// the button named mOK closes with OK once OnValidateInput passes, the one named mCancel
    /// closes with Cancel. With EnableBackgroundThread, OnDoBackgroundThreadTask runs on a worker
    /// thread once the dialog shows, with the dialog's ExecContext (its progress bars, log and
    /// abort), and OnBackgroundThreadFinished follows on the UI thread. Cancel while the task runs
    /// aborts it; after the task, Cancel closes the dialog, with Cancel after a failure or an
    /// abort.
    /// </summary>
    public class Dialog : Form
    {
        private readonly DialogExecContext mExecContext;
        private readonly UA mUA;
        private readonly Dictionary<Control, Dictionary<String, Object>> mControlProperties = new Dictionary<Control, Dictionary<String, Object>>();
        private Registry mRegistry;
        private Registry mSharedRegistry;
        private Boolean mEnableBackgroundThread;
        private Boolean mPreviewMode;
        private Boolean mFailed;
        private volatile Boolean mTaskRunning;
        private Boolean mTaskEnded;

        public Dialog()
        {
            this.mExecContext = new DialogExecContext(this);
            this.mUA = new UA(this);
            this.StartPosition = FormStartPosition.CenterParent;
        }

        #region properties
        /// <summary>
        /// This dialog's stored settings.
        /// </summary>
        public Registry Registry
        {
            get { return this.mRegistry ?? (this.Registry = new Registry()); }
            set { this.mRegistry = value; value.Section = this.GetType().Name; }
        }

        /// <summary>
        /// The settings that all dialogs share, such as the folders of file dialogs.
        /// </summary>
        public Registry SharedRegistry
        {
            get { return this.mSharedRegistry ?? (this.SharedRegistry = new Registry()); }
            set { this.mSharedRegistry = value; value.Section = "Shared"; }
        }

        public UA UA
        {
            get { return this.mUA; }
        }

        public ExecContext ExecContext
        {
            get { return this.mExecContext; }
        }

        public virtual IOutputControl OutputControl
        {
            get { return null; }
        }

        public virtual ProgressBar ProgressBar
        {
            get { return null; }
        }

        public virtual ProgressBar ProgressBar2
        {
            get { return null; }
        }

        public Boolean EnableBackgroundThread
        {
            get { return this.mEnableBackgroundThread; }
            set { this.mEnableBackgroundThread = value; }
        }

        /// <summary>
        /// A dialog shown only to be looked at: it reads no data and does nothing.
        /// </summary>
        public Boolean PreviewMode
        {
            get { return this.mPreviewMode; }
            set { this.mPreviewMode = value; }
        }

        /// <summary>
        /// The topic that the application's help system shows for this dialog.
        /// </summary>
        public String HelpSystemCSHID { get; set; }

        public Boolean Aborted
        {
            get { return this.mExecContext.Aborted; }
        }

        public Boolean Failed
        {
            get { return this.mFailed; }
            set { this.mFailed = value; }
        }
        #endregion

        #region running
        public DialogResult Run(Control owner)
        {
            this.InitLocalizedStrings();
            Form form = owner == null ? null : owner.FindForm();
            return form == null ? this.ShowDialog() : this.ShowDialog(form);
        }

        /// <summary>
        /// An editor is no window of its own: the dialog shows without an owner.
        /// </summary>
        public DialogResult Run(Editor editor)
        {
            return this.Run((Control)null);
        }

        public virtual void InitLocalizedStrings()
        {
            foreach (Control c in this.Controls.Find("mOK", true))
                c.Text = SharedStrings.DialogOK;
            foreach (Control c in this.CancelButtons)
                c.Text = SharedStrings.DialogCancel;
        }

        public void CloseDialog(DialogResult result)
        {
            this.DialogResult = result;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The buttons close the dialog through OnControlClicked, not by themselves.
            foreach (Control c in this.CancelButtons)
                ((Button)c).DialogResult = DialogResult.None;
            this.HookControls(this.Controls);
            this.OnDialogInit(e);
            this.OnUpdateUI(null);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.OnDialogVisible(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window while the task runs aborts it, as Cancel does.
            if (this.mTaskRunning)
            {
                e.Cancel = true;
                this.OnControlClicked(this.CancelButtons[0]);
            }
            base.OnFormClosing(e);
        }

        private void HookControls(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                if (c is Button)
                    c.Click += delegate (Object sender, EventArgs e) { this.OnControlClicked((Control)sender); };
                else if (c is TextBoxBase)
                    c.TextChanged += delegate (Object sender, EventArgs e) { this.OnUpdateUI((Control)sender); };
                else if (c is ComboBox)
                    ((ComboBox)c).SelectedIndexChanged += delegate (Object sender, EventArgs e) { this.OnSelectedIndexChanged((Control)sender); };
                this.HookControls(c.Controls);
            }
        }

        private void RunBackgroundThread()
        {
            this.mTaskRunning = true;
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    this.OnDoBackgroundThreadTask(EventArgs.Empty);
                }
                catch (Exception x)
                {
                    this.mExecContext.LastException = x;
                }
                this.BeginInvoke((MethodInvoker)delegate ()
                {
                    this.mTaskRunning = false;
                    this.mTaskEnded = true;
                    this.OnBackgroundThreadFinished(EventArgs.Empty);
                });
            });
            thread.IsBackground = true;
            thread.Start();
        }
        #endregion

        #region hooks
        /// <summary>
        /// Fills the controls whose value is stored ("savevalue") from the Registry.
        /// </summary>
        protected virtual void OnDialogInit(EventArgs e)
        {
            if (!this.PreviewMode)
            {
                foreach (Control c in this.SavedControls)
                    c.Text = this.Registry.GetString(c.Name, c.Text);
            }
        }

        /// <summary>
        /// Starts the background task, where the dialog has one.
        /// </summary>
        protected virtual void OnDialogVisible(EventArgs e)
        {
            if (this.EnableBackgroundThread && !this.PreviewMode)
                this.RunBackgroundThread();
        }

        /// <summary>
        /// Brings dependent controls up to date after the control c changed (null: all of them).
        /// The base dialog has no dependent controls.
        /// </summary>
        protected virtual void OnUpdateUI(Control c)
        {
        }

        protected virtual void OnSelectedIndexChanged(Control c)
        {
            this.OnUpdateUI(c);
        }

        protected virtual Boolean OnControlClicked(Control c)
        {
            if (c.Name == "mOK")
            {
                CancelEventArgs e = new CancelEventArgs();
                this.OnValidateInput(e);
                if (!e.Cancel)
                    this.CloseDialog(DialogResult.OK);
                return true;
            }
            if (c.Name == "mCancel")
            {
                if (this.mTaskRunning)
                {
                    this.mExecContext.Aborted = true;
                    this.EnableCancelButton(false);
                }
                else
                {
                    this.CloseDialog(this.mTaskEnded && !this.Failed && !this.Aborted ? DialogResult.OK : DialogResult.Cancel);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The input has passed: the values of the controls marked "savevalue" are stored.
        /// </summary>
        protected virtual void OnValidateInput(CancelEventArgs e)
        {
            foreach (Control c in this.SavedControls)
                this.Registry.Set(c.Name, c.Text);
        }

        /// <summary>
        /// The dialog's task, run on the worker thread.
        /// </summary>
        protected virtual void OnDoBackgroundThreadTask(EventArgs e)
        {
        }

        /// <summary>
        /// Closes the dialog: with OK after a task that ended well, otherwise with Cancel, showing
        /// the exception that ended the task.
        /// </summary>
        protected virtual void OnBackgroundThreadFinished(EventArgs e)
        {
            if (!this.Aborted && this.ExecContext.LastException != null)
            {
                this.UA.Format(this.ExecContext.LastException.Message);
                this.UA.ReportException();
            }
            this.CloseDialog(this.Aborted || this.ExecContext.LastException != null ? DialogResult.Cancel : DialogResult.OK);
        }
        #endregion

        #region controls
        /// <summary>
        /// The controls whose value is stored (control property "savevalue").
        /// </summary>
        private IEnumerable<Control> SavedControls
        {
            get
            {
                foreach (KeyValuePair<Control, Dictionary<String, Object>> pair in this.mControlProperties)
                {
                    Object save;
                    if (pair.Value.TryGetValue("savevalue", out save) && Value.GetBooleanValue(save, false))
                        yield return pair.Key;
                }
            }
        }

        /// <summary>
        /// The button named mCancel, where the dialog has one.
        /// </summary>
        private Control[] CancelButtons
        {
            get { return this.Controls.Find("mCancel", true); }
        }

        public void SetControlProperty(Control c, String name, Object value)
        {
            if (!this.mControlProperties.ContainsKey(c))
                this.mControlProperties[c] = new Dictionary<String, Object>();
            this.mControlProperties[c][name] = value;
        }

        public void SetProgress(int value, int maximum)
        {
            SetBar(this.ProgressBar, value, maximum);
        }

        public void SetProgress2(int value, int maximum)
        {
            SetBar(this.ProgressBar2, value, maximum);
        }

        internal static void SetBar(ProgressBar bar, int value, int maximum)
        {
            if (bar == null)
                return;
            bar.Maximum = Math.Max(maximum, 0);
            bar.Value = Math.Max(0, Math.Min(value, bar.Maximum));
        }

        public void Log(String page, String text)
        {
            if (this.OutputControl != null)
                this.OutputControl.Log(page, text);
        }

        public void MakeCancelButtonCloseButton()
        {
            foreach (Control c in this.CancelButtons)
                c.Text = SharedStrings.DialogClose;
        }

        public void EnableCancelButton(Boolean enable)
        {
            foreach (Control c in this.CancelButtons)
                c.Enabled = enable;
        }

        public void ShowValidationError(Control c)
        {
            c.Focus();
            if (c is TextBox)
                ((TextBox)c).SelectAll();
        }

        /// <summary>
        /// The box must hold a full path (or nothing, where allowEmpty); otherwise the user is told
        /// so and the box is shown.
        /// </summary>
        public Boolean ValidateAbsolutePath(TextBox c, String title, Boolean allowEmpty)
        {
            if (allowEmpty && c.Text == "")
                return true;
            Url u = Url.TryCreate(c.Text);
            if (!u.IsEmpty && !u.IsRelative)
                return true;
            this.UA.Format(SharedStrings.NotAFullPath, title, c.Text);
            this.UA.ReportException();
            this.ShowValidationError(c);
            return false;
        }

        /// <summary>
        /// Where the file exists, the user is asked before it is replaced; No shows the box.
        /// </summary>
        public Boolean ValidateOverwrite(TextBox c, IUrl u, String title)
        {
            if (!u.DoesFileExist())
                return true;
            this.UA.Format(SharedStrings.ReplaceFile, title, u.ToUIString());
            if (this.UA.ConfirmYesNo())
                return true;
            this.ShowValidationError(c);
            return false;
        }

        public IUrl SelectFolder(Control owner, String description)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = description;
                return d.ShowDialog(owner) == DialogResult.OK ? new Url(d.SelectedPath + "/") : null;
            }
        }

        public void AddFilterExtension(FileDialog d, String fileType, String extension)
        {
            String filter = String.Format("{0} (*.{1})|*.{1}", fileType, extension);
            d.Filter = String.IsNullOrEmpty(d.Filter) ? filter : d.Filter + "|" + filter;
            d.DefaultExt = extension;
        }

        /// <summary>
        /// File dialogs of the same name open in the folder where the last one was left.
        /// </summary>
        public void RestoreFileDialog(FileDialog d, String name)
        {
            String folder = this.SharedRegistry.GetString(name, null);
            if (folder != null)
                d.InitialDirectory = folder;
        }

        public void StoreFileDialog(FileDialog d, String name)
        {
            this.SharedRegistry.Set(name, new Url(d.FileName).ToFolder().ToFileSystemPath());
        }
        #endregion
    }

    /// <summary>
    /// A dialog's context: progress and log go to the dialog's bars and log (on the UI thread),
    /// the exception that ends the task to its error page, and the Cancel button aborts.
    /// </summary>
    internal class DialogExecContext : ExecContext
    {
        private readonly Dialog mDialog;

        public DialogExecContext(Dialog dialog)
        {
            this.mDialog = dialog;
        }

        private void Post(MethodInvoker action)
        {
            if (this.mDialog.IsHandleCreated)
                this.mDialog.BeginInvoke(action);
        }

        private void ShowProgress()
        {
            int value = this.mProgress, maximum = this.mProgressMaximum;
            int value2 = this.mProgress2, maximum2 = this.mProgress2Maximum;
            this.Post(delegate ()
            {
                Dialog.SetBar(this.mDialog.ProgressBar, value, maximum);
                Dialog.SetBar(this.mDialog.ProgressBar2, value2, maximum2);
            });
        }

        public override Exception LastException
        {
            get { return base.LastException; }
            set
            {
                base.LastException = value;
                if (value != null)
                    this.Post(delegate () { this.mDialog.Log("Errors", value.Message); });
            }
        }

        public override void SetProgress(int value, int maximum)
        {
            base.SetProgress(value, maximum);
            this.ShowProgress();
        }

        public override void IncProgress(int step)
        {
            base.IncProgress(step);
            this.ShowProgress();
        }

        public override void SetProgress2(int value, int maximum)
        {
            base.SetProgress2(value, maximum);
            this.ShowProgress();
        }

        public override void IncProgress2(int step)
        {
            base.IncProgress2(step);
            this.ShowProgress();
        }

        public override void LogStandard(String format, params Object[] args)
        {
            String text = args.Length == 0 ? format : String.Format(format, args);
            this.Post(delegate () { this.mDialog.Log("Output", text); });
        }
    }
}
