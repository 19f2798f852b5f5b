/*
 * Unpacks a package file into a target folder and then tidies up the result. RunDialog shows the
 * unpack dialog with this object attached. Unless that dialog is cancelled, it applies the
 * CopyFiles map and then the MoveFiles map inside TargetUrl, and may open the project file the
 * dialog reports. Run opens the source package read-only, unpacks it into TargetUrl and closes it,
 * reporting two progress steps.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using System;
using System.Collections.Generic;

namespace TELTATRO.FilePackageKit
{
    public class FilePackageUnpacker : Controller, IFilePackageUnpacker
    {
        internal IUrl mSourceUrl = null;
        internal IUrl mTargetUrl = null;
        internal FilePackage mFilePackage;
        private String mProjectPattern = "*.flprj";
        /// <summary>
        /// Both maps hold paths relative to TargetUrl, each from an old location to a new one;
        /// CopyFiles is applied before MoveFiles.
        /// </summary>
        private Dictionary<IUrl, IUrl> mCopyFiles = new Dictionary<IUrl, IUrl>();
        private Dictionary<IUrl, IUrl> mMoveFiles = new Dictionary<IUrl, IUrl>();
        private FilePackage mPackage;

        #region Properties
        public IUrl BaseUrl
        {
            get
            {
                if (this.mSourceUrl == null)
                    return null;
                else
                    return this.mSourceUrl.ToFolder();
            }
        }

        public FilePackage FilePackage
        {
            get { return this.mFilePackage; }
            set { this.mFilePackage = value; }
        }

        public FilePackage Package
        {
            get { return this.mPackage; }
        }
        
        public IUrl SourceUrl
        {
            get { return this.mSourceUrl; }
            set { this.mSourceUrl = value; }
        }

        public IUrl TargetUrl
        {
            get { return this.mTargetUrl; }
            set { this.mTargetUrl = value; }
        }

        public String ProjectPattern
        {
            get { return this.mProjectPattern; }
            set { this.mProjectPattern = value; }
        }
        public Dictionary<IUrl, IUrl> CopyFiles
        {
            get { return this.mCopyFiles; }
        }
        public Dictionary<IUrl, IUrl> MoveFiles
        {
            get { return this.mMoveFiles; }
        }
        #endregion

        #region constructor
        public FilePackageUnpacker()
        {
        }
        #endregion

        #region FilePackageUnpacker
        public bool RunDialog(Editor e)
        {
            using (UnpackDialog tDialog = new UnpackDialog())
            {
                tDialog.FilePackageUnpacker = this;
                // Only Cancel aborts; any other result goes on to post-processing and returns
                // true.
                if (tDialog.Run(e) == System.Windows.Forms.DialogResult.Cancel)
                    return false;

                this.PostProcessFiles(this.mCopyFiles, true);
                this.PostProcessFiles(this.mMoveFiles, false);

                // post-processing
                if (tDialog.OpenProject)
                {
                    IUrl tProjectFile = tDialog.ResultFile;
                    e.RootEditor.OpenContainedEditor(tProjectFile);
                }

            }
            return true;
        }

        /// <summary>
        /// Resolves each pair against TargetUrl and acts only when the old file exists and the new
        /// one does not, so existing files are never overwritten and missing sources are skipped
        /// without an error. For example, a pair from a/x.txt to b/x.txt creates folder b and then
        /// copies or moves the file.
        /// </summary>
        protected void PostProcessFiles(Dictionary<IUrl, IUrl> files, bool copying)
        {
            foreach (KeyValuePair<IUrl, IUrl> pair in files)
            {
                IUrl baseurl = this.TargetUrl;
                Url oldurl = new Url(baseurl, pair.Key);
                Url newurl = new Url(baseurl, pair.Value);

                if (oldurl.DoesFileExist() && !newurl.DoesFileExist())
                {
                    FileSystem.Shared.CreateDirectory(newurl.ToFolder());
                    if (copying)
                        FileSystem.Shared.CopyFile(oldurl, newurl);
                    else
                        FileSystem.Shared.MoveFile(oldurl, newurl);
                }
            }
        }

        public void Run()
        {
            this.mPackage = new FilePackage();
            this.mPackage.ExecContext = this.ExecContext;

            // Two steps in total: one for opening the package and one for unpacking it.
            this.ExecContext.SetProgress(0, 2);

            // open package
            this.ExecContext.LogStandard(LocalizedStrings.Get(4, "Opening package..."));
            // The open sits outside the try block, so if it throws there is nothing to close and
            // Close is not called.
            this.mPackage.LoadReadOnly(this.mSourceUrl);
            this.ExecContext.IncProgress(1);

            try
            {
                this.mPackage.Unpack(this.mTargetUrl);

                this.ExecContext.IncProgress(1);
            }
            finally
            {
                // closed after a failure or an abort too, so the package file is not held open
                this.mPackage.Close();
            }

            this.ExecContext.LogStandard(LocalizedStrings.Get(5, "Done"));
        }
        #endregion
    }
}
