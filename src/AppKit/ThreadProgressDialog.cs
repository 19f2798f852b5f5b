using System;
using System.Windows.Forms;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// Runs BackgroundJob on a worker thread while it shows a running bar and Cancel. It closes
    /// with OK when the job ends well, otherwise with Cancel. With DelayVisibility, it shows only
    /// when the job takes longer than a moment.
    /// </summary>
    public class ThreadProgressDialog : Dialog
    {
        private readonly ProgressBar mProgress = new ProgressBar();
        private readonly Button mCancel = new Button();
        private readonly Timer mShowTimer = new Timer();

        public event EventHandler BackgroundJob;

        public ThreadProgressDialog()
        {
            this.mProgress.Style = ProgressBarStyle.Marquee;
            this.mProgress.SetBounds(12, 12, 300, 16);
            this.mCancel.Name = "mCancel";
            this.mCancel.SetBounds(237, 40, 75, 23);
            this.Controls.Add(this.mProgress);
            this.Controls.Add(this.mCancel);
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(324, 75);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.EnableBackgroundThread = true;
            this.mShowTimer.Interval = 500;
            this.mShowTimer.Tick += delegate (Object sender, EventArgs e)
            {
                this.mShowTimer.Stop();
                this.Opacity = 1;
            };
        }

        public Boolean DelayVisibility { get; set; }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
            if (this.DelayVisibility)
            {
                this.Opacity = 0;
                this.mShowTimer.Start();
            }
        }

        protected override void OnDoBackgroundThreadTask(EventArgs e)
        {
            if (this.BackgroundJob != null)
                this.BackgroundJob(this, e);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
                this.mShowTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
