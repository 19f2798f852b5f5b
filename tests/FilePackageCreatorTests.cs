/*
 * Tests FilePackageCreator, which packs a document together with the folders found beside it into
 * one package. Creator writes the document and sets the extension, and Parts lists what landed in
 * the result. The tests cover which files are picked, copies and moves, an unwritable target, and
 * the progress and create dialogs.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using Xunit;

namespace TELTATRO.FilePackageKit.Tests
{
    public class FilePackageCreatorTests : FolderTests
    {

        /// <summary>
        /// Lists the data parts by URI, sorted so arrays compare without regard to pack order;
        /// parts of other content types, such as relationships, are left out.
        /// </summary>
        private static String[] Parts(IUrl package)
        {
            using (Package p = Package.Open(package.ToFileSystemPath(), FileMode.Open, FileAccess.Read))
                return p.GetParts().Where(x => x.ContentType == "data/data").Select(x => x.Uri.ToString()).OrderBy(n => n).ToArray();
        }

        private FilePackageCreator Creator(String document)
        {
            FilePackageCreator creator = new FilePackageCreator();
            creator.SourceUrl = this.mDir.Write(document, "<doc/>");
            creator.PackageExtension = "fpk";
            return creator;
        }

        [Fact]
        public void PackagesTheDocumentAndTheFoldersBesideIt()
        {
            this.mDir.Write("p/images/logo.png", "png");
            this.mDir.Write("p/images/.hidden", "h");
            this.mDir.Write("p/images/logo.scc", "scc");
            this.mDir.Write("p/images/old.bak", "bak");
            this.mDir.Write("p/styles/deep/main.css", "css");
            this.mDir.Write("p/notes.txt", "notes");
            Func<Action<FilePackageCreator>, String[]> pack = delegate (Action<FilePackageCreator> setUp)
            {
                FilePackageCreator creator = this.Creator("p/doc.htm");
                creator.ExcludeFilesPattern = "*.bak";
                setUp(creator);
                IUrl target = this.mDir.Url("out/" + Guid.NewGuid() + ".fpk");
                CountingContext context = new CountingContext();
                Assert.True(creator.CreatePackage(target, context));
                // One Packaging log line is expected per data part.
                Assert.Equal(Parts(target).Length, context.Lines.Count(l => l.StartsWith("Packaging")));
                return Parts(target);
            };
            // With defaults the test expects the folders beside the document, subfolders included.
            // It does not expect notes.txt lying loose beside the document, the hidden file, the
            // .scc file, or the .bak file matched by ExcludeFilesPattern.
            Assert.Equal(new String[] { "/doc.htm", "/images/logo.png", "/styles/deep/main.css" }, pack(c => { }));
            Assert.Contains("/images/.hidden", pack(c => c.IncludeHiddenFiles = true));
            // Naming a root folder limits the packed folders to that one.
            Assert.Equal(new String[] { "/doc.htm", "/images/logo.png" }, pack(c => c.RootFolders.Add("images")));
            // With the extension arp, the loose notes.txt is expected in the package too.
            Assert.Equal(new String[] { "/doc.htm", "/images/logo.png", "/notes.txt", "/styles/deep/main.css" }, pack(c => c.PackageExtension = "arp"));
        }

        [Fact]
        public void PackagesADocumentAloneInItsFolder()
        {
            FilePackageCreator creator = this.Creator("alone/doc.htm");
            IUrl target = this.mDir.Url("alone.fpk");
            Assert.True(creator.CreatePackage(target, new CountingContext()));
            Assert.Equal(new String[] { "/doc.htm" }, Parts(target));
        }

        [Fact]
        public void TargetThatCannotBeWrittenGivesFalseAndTheReason()
        {
            FilePackageCreator creator = this.Creator("x/doc.htm");
            CountingContext context = new CountingContext();
            // The target lies beneath doc.htm, which is a file, so its folder can't be made;
            // CreatePackage returns false and keeps the IOException in LastException.
            Assert.False(creator.CreatePackage(this.mDir.Url("x/doc.htm/sub/a.fpk"), context));
            Assert.IsAssignableFrom<IOException>(creator.LastException);
        }

        [Fact]
        public void CopiesAndMovesFilesBeforePacking()
        {
            FilePackageCreator creator = this.Creator("c/doc.htm");
            this.mDir.Write("c/a.txt", "a");
            this.mDir.Write("c/b.txt", "b");
            this.mDir.Write("c/kept/b.txt", "kept");
            creator.CopyFiles[new Url("a.txt")] = new Url("copies/a.txt");
            creator.MoveFiles[new Url("b.txt")] = new Url("kept/b.txt");
            IUrl target = this.mDir.Url("c.fpk");
            Assert.True(creator.CreatePackage(target, new CountingContext()));
            // The package shows the copy and the move, yet the checks below expect the source
            // folder untouched: both originals remain and kept/b.txt still holds its old text.
            Assert.Equal(new String[] { "/copies/a.txt", "/doc.htm", "/kept/b.txt" }, Parts(target));
            Assert.True(File.Exists(this.mDir.Path("c/a.txt")));
            Assert.Equal("kept", File.ReadAllText(this.mDir.Path("c/kept/b.txt")));
            Assert.True(File.Exists(this.mDir.Path("c/b.txt")));
        }

        [Fact]
        public void ProgressDialogsPackAndCloseByThemselves()
        {
            String name = Guid.NewGuid().ToString("N");
            FilePackageCreator creator = this.Creator("d/" + name + ".htm");
            this.mDir.Write("d/a.txt", "a");
            creator.CopyFiles[new Url("a.txt")] = new Url("sub/a.txt");
            IUrl target = this.mDir.Url("d.fpk");
            // A null Control selects the overload that runs a progress dialog; no User.Drive steps
            // are given, so the dialog must close by itself for the call to return.
            Assert.True(creator.CreatePackage(target, (System.Windows.Forms.Control)null));
            Assert.Equal(new String[] { "/" + name + ".htm", "/sub/a.txt" }, Parts(target));

            IUrl temporary = creator.CreateTemporaryPackage(null);
            // The temporary package takes the document's name plus the package extension inside
            // the temp folder, which is why the document was given a unique name.
            Assert.Equal(System.IO.Path.Combine(System.IO.Path.GetTempPath(), name + ".fpk"), temporary.ToFileSystemPath());
            Assert.Equal(Parts(target), Parts(temporary));
            File.Delete(temporary.ToFileSystemPath());
        }

        [Fact]
        public void CreateDialogRefusesARelativePathAndAsksBeforeReplacing()
        {
            FilePackageCreator creator = this.Creator("g/doc.htm");
            IUrl target = this.mDir.Write("g.fpk", "old");
            this.mDir.Write("g/b.txt", "b");
            creator.MoveFiles[new Url("b.txt")] = new Url("kept/b.txt");
            // Cancelling the create dialog returns false, and b.txt has not been moved.
            Assert.False(User.Drive(() => creator.RunDialog(null), User.Click<CreatePackageDialog>("mCancel")));
            Assert.True(File.Exists(this.mDir.Path("g/b.txt")));
            // Builds a step that types text into the target box of the create dialog and skips any
            // other window.
            Func<String, Func<System.Windows.Forms.Form, Action>> type = text =>
                f => f is CreatePackageDialog ? (Action)(() => f.Controls.Find("mTarget", true)[0].Text = text) : null;
            // A relative path is refused with a message box. The existing target then raises a
            // question; answering No keeps the dialog open, and a second OK answered Yes replaces
            // the old file.
            Assert.True(User.Drive(() => creator.RunDialog(null),
                type("relative.fpk"), User.Click<CreatePackageDialog>("mOK"), User.Answer("OK"),
                type(target.ToFileSystemPath()), User.Click<CreatePackageDialog>("mOK"), User.Answer("No"),
                User.Click<CreatePackageDialog>("mOK"), User.Answer("Yes")));
            Assert.Equal(new String[] { "/doc.htm", "/kept/b.txt" }, Parts(target));
        }

        [Fact]
        public void FailedPackingKeepsTheProgressDialogOpenAndCloseCancels()
        {
            FilePackageCreator creator = this.Creator("e/doc.htm");
            User.Finish finish = new User.Finish();
            // Same kind of unwritable target, but the progress dialog stays open after the
            // failure. Its log and Save Log button are read once Cancel reads Close, and then
            // Cancel closes it.
            Boolean created = User.Drive(() => creator.CreatePackage(this.mDir.Url("e/doc.htm/e.fpk"), (System.Windows.Forms.Control)null),
                User.Finished<CreatePackageProgressDialog>(finish),
                User.Click<CreatePackageProgressDialog>("mCancel"));
            Assert.False(created);
            Assert.Equal("Failed to create package.", finish.Log.Last());
            Assert.True(finish.SaveLog);
        }
    }
}
