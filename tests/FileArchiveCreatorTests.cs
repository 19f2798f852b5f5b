/*
 * Tests FileArchiveCreator.RunDialog, which has the editor save its document into a single file
 * archive under a progress dialog. On success the dialog is expected to close by itself and return
 * true. On failure it stays open with its log until Cancel, by then labelled Close, is pressed,
 * and RunDialog then returns false.
 */
using System;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using Xunit;

namespace TELTATRO.FilePackageKit.Tests
{
    public class FileArchiveCreatorTests : FolderTests
    {

        [Fact]
        public void ProgressDialogSavesTheArchiveAndClosesByItself()
        {
            TestEditor editor = new TestEditor();
            editor.Document = this.mDir.Write("doc.htm", "<doc/>");
            ExecContext own = editor.ExecContext;
            IUrl archive = this.mDir.Url("out/doc.fpk");
            Assert.True(new FileArchiveCreator().RunDialog(editor, archive));
            // The save runs under a context other than the editor's own, and the editor's own
            // context is expected back afterwards.
            Assert.Same(own, editor.ExecContext);
            Assert.NotSame(own, editor.SavedWith);
            FilePackage p = new FilePackage();
            p.LoadReadOnly(archive);
            Assert.Equal("<doc/>", new StreamReader(p.GetStream(new Url("doc.htm"))).ReadToEnd());
            p.Close();
        }

        [Fact]
        public void FailedSaveKeepsTheDialogOpenAndCloseGivesFalse()
        {
            TestEditor editor = new TestEditor();
            editor.Document = this.mDir.Write("doc.htm", "<doc/>");
            User.Finish finish = new User.Finish();
            // doc.htm is a file, so no folder can be made beneath it and the save fails.
            Boolean archived = User.Drive(() => new FileArchiveCreator().RunDialog(editor, this.mDir.Url("doc.htm/doc.fpk")),
                User.Finished<SaveToFileArchiveProgressDialog>(finish),
                User.Click<SaveToFileArchiveProgressDialog>("mCancel"));
            Assert.False(archived);
            Assert.Equal("Failed to create single file archive.", finish.Log.Last());
            Assert.True(finish.SaveLog);
        }
    }
}
