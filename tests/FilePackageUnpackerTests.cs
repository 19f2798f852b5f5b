/*
 * Tests FilePackageUnpacker on a package that Unpacker first builds from a project file and a
 * folder with a space in its name. Run unpacks straight into TargetUrl and logs each file.
 * RunDialog asks for a target folder, unpacks below it into a folder named site, applies copies
 * and moves, and has the editor open the project. A file that isn't a package makes Run throw and
 * the progress dialog end in failure.
 */
using System;
using System.IO;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using Xunit;

namespace TELTATRO.FilePackageKit.Tests
{
    public class FilePackageUnpackerTests : FolderTests
    {

        private FilePackageUnpacker Unpacker()
        {
            FilePackageCreator creator = new FilePackageCreator();
            creator.SourceUrl = this.mDir.Write("src/site.flprj", "<project/>");
            this.mDir.Write("src/my images/a b.png", "png");
            creator.PackageExtension = "fpk";
            Assert.True(creator.CreatePackage(this.mDir.Url("site.fpk"), new CountingContext()));
            FilePackageUnpacker unpacker = new FilePackageUnpacker();
            unpacker.SourceUrl = this.mDir.Url("site.fpk");
            return unpacker;
        }

        [Fact]
        public void RunUnpacksEveryFileWithItsPath()
        {
            FilePackageUnpacker unpacker = this.Unpacker();
            CountingContext context = new CountingContext();
            unpacker.ExecContext = context;
            unpacker.TargetUrl = this.mDir.Url("out/site");
            // Files land directly in TargetUrl with their relative paths, spaces kept.
            unpacker.Run();
            Assert.Equal("png", File.ReadAllText(this.mDir.Path("out/site/my images/a b.png")));
            Assert.Equal(new String[] { "my images", "site.flprj" },
                Directory.GetFileSystemEntries(this.mDir.Path("out/site")).Select(System.IO.Path.GetFileName).OrderBy(n => n).ToArray());
            // The log opens with Opening package..., has one Unpacking line per file naming the
            // full target path, and ends with Done.
            Assert.Equal("Opening package...", context.Lines.First());
            Assert.Equal(2, context.Lines.Count(l => l.StartsWith("Unpacking " + this.mDir.Path("out/site"))));
            Assert.Equal("Done", context.Lines.Last());
            Assert.Equal(context.Maximum2, context.Progress2);
        }

        [Fact]
        public void RunDialogUnpacksPostProcessesAndOpensTheProject()
        {
            FilePackageUnpacker unpacker = this.Unpacker();
            // Copy and move paths are relative to the unpacked folder and are applied to the
            // unpacked files.
            unpacker.CopyFiles[new Url("site.flprj")] = new Url("backup/site.flprj");
            unpacker.MoveFiles[new Url("my images/a b.png")] = new Url("moved.png");
            TestEditor editor = new TestEditor();
            // The target folder is typed into the dialog, OK is pressed, and the message box that
            // follows is answered Yes; the editor is then expected to have opened the unpacked
            // project file.
            Boolean unpacked = User.Drive(() => unpacker.RunDialog(editor),
                f => f is UnpackDialog ? (Action)(() => f.Controls.Find("mTarget", true)[0].Text = this.mDir.Path("projects")) : null,
                User.Click<UnpackDialog>("mOK"),
                User.Answer("Yes"));
            Assert.True(unpacked);
            Assert.Equal(this.mDir.Path("projects/site/site.flprj"), editor.Opened.ToFileSystemPath());
            Assert.True(File.Exists(this.mDir.Path("projects/site/backup/site.flprj")));
            Assert.True(File.Exists(this.mDir.Path("projects/site/moved.png")));
            Assert.False(File.Exists(this.mDir.Path("projects/site/my images/a b.png")));

            String restored = null;
            // A second dialog shows the last target folder in its box again; the box is read, then
            // the dialog is cancelled, which returns false.
            Assert.False(User.Drive(() => this.Unpacker().RunDialog(editor),
                f => f is UnpackDialog ? (Action)(() => restored = f.Controls.Find("mTarget", true)[0].Text) : null,
                User.Click<UnpackDialog>("mCancel")));
            Assert.Equal(this.mDir.Path("projects"), restored);
        }

        [Fact]
        public void FileThatIsNoPackageFailsAndCloseCancels()
        {
            FilePackageUnpacker unpacker = new FilePackageUnpacker();
            unpacker.SourceUrl = this.mDir.Write("not.fpk", "text");
            unpacker.TargetUrl = this.mDir.Url("out/not");
            // Plain text isn't a package, so Run throws.
            Assert.ThrowsAny<Exception>(() => unpacker.Run());

            User.Finish finish = new User.Finish();
            // After the failed unpack the progress dialog waits for Cancel, then the unpack dialog
            // appears again and must be cancelled too.
            Boolean unpacked = User.Drive(() => unpacker.RunDialog(new TestEditor()),
                f => f is UnpackDialog ? (Action)(() => f.Controls.Find("mTarget", true)[0].Text = this.mDir.Path("out2")) : null,
                User.Click<UnpackDialog>("mOK"),
                User.Finished<UnpackProgressDialog>(finish),
                User.Click<UnpackProgressDialog>("mCancel"),
                User.Click<UnpackDialog>("mCancel"));
            Assert.False(unpacked);
            Assert.Equal("Failed to unpack package.", finish.Log.Last());
            Assert.True(finish.SaveLog);
        }
    }
}
