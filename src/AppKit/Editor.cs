using System;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// An editor of the calling application, which hands one in: its document, and the editors
    /// that it contains.
    /// </summary>
    public abstract class Editor : Controller
    {
        /// <summary>
        /// The editor that contains all others.
        /// </summary>
        public abstract Editor RootEditor { get; }

        /// <summary>
        /// Saves a copy of the document to a package file (a single-file archive), logging on
        /// ExecContext.
        /// </summary>
        public abstract void SaveToFileArchive(IUrl url, PropertyBag bag);

        /// <summary>
        /// Opens the file in an editor that this one contains.
        /// </summary>
        public abstract void OpenContainedEditor(IUrl url);
    }
}
