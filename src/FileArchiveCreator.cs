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
                // Only an explicit Cancel counts as failure; any other dialog result, including
                // one the dialog itself sets on error, reports success.
                return tDialog.Run(e) != System.Windows.Forms.DialogResult.Cancel;
            }
        }
        #endregion
    }
}
