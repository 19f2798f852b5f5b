using System;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// The context an operation runs in: its two progress counts, its log and its abort. This one
    /// writes the log to the console; a dialog's context shows all of it in the dialog.
    /// </summary>
    public class ExecContext
    {
        private volatile Boolean mAborted;
        private Exception mLastException;
        protected int mProgress;
        protected int mProgressMaximum;
        protected int mProgress2;
        protected int mProgress2Maximum;

        public Boolean Aborted
        {
            get { return this.mAborted; }
            set { this.mAborted = value; }
        }

        public virtual Exception LastException
        {
            get { return this.mLastException; }
            set { this.mLastException = value; }
        }

        public virtual void SetProgress(int value, int maximum)
        {
            this.mProgress = value;
            this.mProgressMaximum = maximum;
        }

        public virtual void IncProgress(int step)
        {
            this.mProgress += step;
        }

        public virtual void SetProgress2(int value, int maximum)
        {
            this.mProgress2 = value;
            this.mProgress2Maximum = maximum;
        }

        public virtual void IncProgress2(int step)
        {
            this.mProgress2 += step;
        }

        public virtual void LogStandard(String format, params Object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : String.Format(format, args));
        }

        /// <summary>
        /// Ends the operation by an exception once it has been aborted.
        /// </summary>
        public void ThrowOnAborted()
        {
            if (this.mAborted)
                throw new OperationCanceledException("Aborted.");
        }
    }

    /// <summary>
    /// An object that runs operations in an ExecContext; it starts with one of its own.
    /// </summary>
    public class Controller
    {
        private ExecContext mExecContext = new ExecContext();

        public ExecContext ExecContext
        {
            get { return this.mExecContext; }
            set { this.mExecContext = value; }
        }

        /// <summary>
        /// The exception that ended the last operation in this controller's context.
        /// </summary>
        public Exception LastException
        {
            get { return this.mExecContext == null ? null : this.mExecContext.LastException; }
        }
    }
}
