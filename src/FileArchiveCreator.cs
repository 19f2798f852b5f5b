using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit
{
    public class FileArchiveCreator : Controller, IFileArchiveCreator
    {
        #region constructor
        public FileArchiveCreator()
        {
        }
        #endregion

        #region FileArchiveCreator
        public bool RunDialog(Editor e, IUrl url)
        {
            using (SaveToFileArchiveProgressDialog tDialog = new SaveToFileArchiveProgressDialog())
            {
                tDialog.Editor = e;
                tDialog.Package = url;
                // Only OK counts as success; Cancel, or any result the dialog sets on error,
                // reports failure.
                return tDialog.Run(e) == System.Windows.Forms.DialogResult.OK;
            }
        }
        #endregion
    }
}
