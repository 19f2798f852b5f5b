/*
 * Tests FilePackage and the shared IFilePackageManager, which opens, counts and closes packages by
 * URL. Most tests create a package in the test's own folder, add files, close it and reopen it, so
 * each check reads what was written to disk. Covered are the forms files can be added in, resource
 * files sorted into type folders, baggage, and the info document kept as _Meta.xml. Also covered
 * are searching, extracting and unpacking, reloading after a change on disk, and write mode on a
 * read-only package.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using Xunit;

namespace TELTATRO.FilePackageKit.Tests
{
    public class FilePackageTests : FolderTests
    {
        /// <summary>
        /// One manager serves all tests; URLs stay distinct because each test has a new folder, and
        /// the memory label below is built from a Guid.
        /// </summary>
        private readonly IFilePackageManager mManager = FilePackageManager.GetShared();

        private FilePackage Create(String name)
        {
            return (FilePackage)this.mManager.CreatePackage(this.mDir.Url(name));
        }

        private static String Read(IFilePackage p, String name)
        {
            using (StreamReader r = new StreamReader(p.GetStream(new Url(name))))
                return r.ReadToEnd();
        }

        [Fact]
        public void FilesAddedInEachFormReadBack()
        {
            IUrl url = this.mDir.Url("a.fpk");
            FilePackage p = this.Create("a.fpk");
            DateTime before = DateTime.Now;
            // One file per AddFile form: bytes, text, text in a given encoding, and a stream with
            // a content type.
            p.AddFile(new Url("bytes.bin"), new Byte[] { 1, 2, 3 });
            p.AddFile(new Url("docs/text.txt"), "text");
            p.AddFile(new Url("latin.txt"), "äö", Encoding.GetEncoding("iso-8859-1"));
            p.AddFile(new Url("stream.xml"), new MemoryStream(Encoding.UTF8.GetBytes("<a/>")), "text/xml");
            // A file just added is expected to carry a write time between the start of this test
            // and now.
            Assert.InRange(p.GetLastWriteTime(new Url("docs/text.txt")), before, DateTime.Now);
            p.Close();

            p = (FilePackage)this.mManager.OpenPackage(url);
            Assert.Equal(1, p.MapFile(new Url("bytes.bin")).ReadByte());
            Assert.Equal("text", Read(p, "docs/text.txt"));
            // ISO-8859-1 stores each of the two umlauts in one byte, so the part is 2 bytes; in
            // UTF-8 it would be 4.
            Assert.Equal(2, p.GetByteSize(new Url("latin.txt")));
            Assert.Equal("<a/>", Read(p, "stream.xml"));
            Assert.True(p.DoesFileExist(new Url("docs/text.txt")));
            Assert.False(p.DoesFileExist(new Url("docs/other.txt")));
            p.Close();
        }

        [Fact]
        public void FileFromDiskIsStoredRelativeToTheReferenceFolder()
        {
            IUrl file = this.mDir.Write("src/sub/page.htm", "<p/>");
            FilePackage p = this.Create("b.fpk");
            p.ReferenceFolder = this.mDir.Url("src/").ToFolder();
            // With the reference folder set to src/, the file at src/sub/page.htm is stored under
            // sub/page.htm.
            p.AddFile(file);
            Assert.Equal("<p/>", Read(p, "sub/page.htm"));
            p.Close();
        }

        [Fact]
        public void OpenCountsDecideWhenAPackageCloses()
        {
            IUrl url = this.mDir.Url("c.fpk");
            this.Create("c.fpk").Close();
            // Opening twice returns the same object and brings the count to two. The first close
            // leaves the package open, the second disposes it and drops it from the manager, and a
            // third close throws.
            FilePackage p = (FilePackage)this.mManager.OpenPackage(url);
            Assert.Same(p, this.mManager.OpenPackage(url));
            this.mManager.ClosePackage(url);
            Assert.Same(p, this.mManager.GetPackage(url));
            this.mManager.ClosePackage(url);
            Assert.True(p.IsDisposed);
            Assert.Null(this.mManager.GetPackage(url));
            Exception x = Assert.Throws<ArgumentException>(() => this.mManager.ClosePackage(url));
            Assert.StartsWith("Package not open", x.Message);
        }

        [Fact]
        public void ReadOnlyPackageOpensForReading()
        {
            IUrl url = this.mDir.Url("ro.fpk");
            FilePackage p = this.Create("ro.fpk");
            p.AddFile(new Url("a.txt"), "a");
            p.Close();
            // The read-only attribute still lets the manager open the package for reading but
            // makes adding fail; Folder.Dispose clears the attribute so the folder can be deleted.
            File.SetAttributes(url.ToFileSystemPath(), FileAttributes.ReadOnly);
            p = (FilePackage)this.mManager.OpenPackage(url);
            Assert.Equal("a", Read(p, "a.txt"));
            Assert.ThrowsAny<Exception>(() => p.AddFile(new Url("b.txt"), "b"));
            p.Close();
        }

        [Fact]
        public void MemoryPackageLabelsAreUniqueAndItsZipIsKept()
        {
            IUrl label = new Url("memory:" + Guid.NewGuid());
            FilePackage p = (FilePackage)this.mManager.CreateMemoryPackage(label);
            // A second memory package under a label that is already open is refused with a plain
            // Exception.
            Exception x = Assert.Throws<Exception>(() => this.mManager.CreateMemoryPackage(label));
            Assert.StartsWith("Memory Package already open", x.Message);
            p.AddFile(new Url("a.txt"), "a");
            // After CloseInternal, MemoryStream is expected to hold the zip data, whose first byte
            // is the 'P' of the zip signature; the manager then releases the label.
            p.CloseInternal();
            Assert.Equal((Byte)'P', p.MemoryStream.ToArray()[0]);
            this.mManager.ClosePackage(label);
        }

        [Fact]
        public void ResourcesAreSortedIntoTypeFolders()
        {
            FilePackage p = this.Create("pkg/d.fpk");
            IUrl[] outside = new IUrl[] {
                this.mDir.Write("res/logo.png", "png"), this.mDir.Write("res/main.css", "css"),
                this.mDir.Write("res/beep.wav", "wav"), this.mDir.Write("res/data.dat", "dat"),
                this.mDir.Write("res2/logo.png", "png2"), this.mDir.Write("pkg/img/own.png", "own") };
            // Files from outside the package folder go under Resources: into Images, Stylesheets
            // or Sounds by extension, or straight into Resources otherwise. A second logo.png
            // becomes logo1.png, and a file already inside the package folder keeps its relative
            // path.
            String[] names = outside.Select(u => p.AddResourceFile(u).ToString()).ToArray();
            Assert.Equal(new String[] { "Resources/Images/logo.png", "Resources/Stylesheets/main.css",
                "Resources/Sounds/beep.wav", "Resources/data.dat", "Resources/Images/logo1.png", "img/own.png" }, names);
            Assert.Equal("png2", Read(p, "Resources/Images/logo1.png"));
            FilePackageInfoDocument info = (FilePackageInfoDocument)p.GetInfoDocument();
            Assert.Equal(names, info.ResourceFiles.Select(u => u.ToString()).ToArray());
            // A file name containing '#' throws ArgumentException.
            Exception x = Assert.Throws<ArgumentException>(() => p.AddResourceFile(this.mDir.Url("res/a#b.png")));
            Assert.StartsWith("Illegal filename", x.Message);
            p.Close();

            // A package named with the first extension in FileExtensions.ReviewPackage puts
            // resources under Content/ instead.
            FilePackage review = this.Create("rev/e." + FileExtensions.ReviewPackage.Split(';')[0]);
            Assert.Equal("Content/Resources/Images/logo.png", review.AddResourceFile(outside[0]).ToString());
            review.Close();
        }

        [Fact]
        public void BaggageIsListedAndCopiedToAnotherPackage()
        {
            FilePackage source = this.Create("f.fpk");
            UrlList files = new UrlList();
            // The list first holds a relative URL, which is then replaced by the absolute URL of
            // the file on disk.
            files.Add(new Url("notes/read me.txt"));
            this.mDir.Write("notes/read me.txt", "bag");
            // Baggage names are taken relative to the reference folder, so the file is listed as
            // notes/read me.txt with its space kept.
            source.ReferenceFolder = this.mDir.Url("").ToFolder();
            files[0] = this.mDir.Url("notes/read me.txt").ToUrl();
            source.AddBaggageFiles(files);
            source.GetInfoDocument().Save();
            Assert.Equal("notes/read me.txt", source.InfoDocument.BaggageFiles.Single().ToString());

            FilePackage target = this.Create("g.fpk");
            // Copying baggage is expected to bring both the file contents and the listing into the
            // target's info document.
            target.CopyBaggageFrom(source);
            Assert.Equal("bag", Read(target, "notes/read me.txt"));
            Assert.Equal("notes/read me.txt", target.GetInfoDocument().BaggageFiles.Single().ToString());
            source.Close();
            target.Close();
        }

        [Fact]
        public void InfoDocumentKeepsItsValuesAndListsInThePackage()
        {
            IUrl url = this.mDir.Url("h.fpk");
            FilePackage p = this.Create("h.fpk");
            p.AddFile(new Url("topic.htm"), "<p/>");
            p.AddFile(new Url("other.htm"), "<p/>");
            FilePackageInfoDocument info = (FilePackageInfoDocument)p.GetInfoDocument();
            DateTime returnDate = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            info.Author = "Ann";
            info.Message = "Please review";
            info.ReturnDate = returnDate;
            info.Language = "de-CH";
            info.Category2 = "Manuals";
            // Each content file is stored with the number given here; the reopened document must
            // return 3 for topic.htm.
            info.AddContentFile(new Url("topic.htm"), 3);
            info.AddContentFile(new Url("other.htm"), 1);
            info.Save();
            // Accepting adds topic.htm to AcceptedFiles; deleting other.htm removes both the part
            // and its ContentFiles entry.
            p.AcceptFile(new Url("topic.htm"));
            p.DeleteFile(new Url("other.htm"));
            p.Close();

            p = (FilePackage)this.mManager.OpenPackage(url);
            FilePackageInfoDocument back = (FilePackageInfoDocument)p.InfoDocument;
            Assert.Equal(new String[] { "Ann", "Please review", "de-CH", "Manuals" },
                new String[] { back.Author, back.Message, back.Language, back.Category2 });
            Assert.Equal(returnDate, back.ReturnDate);
            Assert.Equal(3, back.ContentFiles[new Url("topic.htm")]);
            Assert.False(back.ContentFiles.ContainsKey(new Url("other.htm")));
            Assert.False(p.DoesFileExist(new Url("other.htm")));
            Assert.Equal("topic.htm", back.AcceptedFiles.Single().ToString());

            // _Meta.xml is loaded on its own through a URL into the zip; saving it writes into the
            // package, which p, still open, reads back.
            FilePackageInfoDocument loaded = new FilePackageInfoDocument();
            loaded.Load(url.AddZipFile("_Meta.xml"));
            loaded.Author = "Bob";
            loaded.Save();
            Assert.Contains("Author=\"Bob\"", Read(p, "_Meta.xml"));
            p.Close();
        }

        [Fact]
        public void CollectedFilesAreUrlsThatThePackageAccepts()
        {
            FilePackage p = this.Create("i.fpk");
            p.AddFile(new Url("img/a.png"), "a");
            p.AddFile(new Url("img/b.css"), "b");
            p.AddFile(new Url("img/c.txt"), "c");
            p.AddFile(new Url("d.png"), "d");
            // Patterns are separated by ';' and apply under img only, so c.txt and the root-level
            // d.png are left out.
            UrlList found = p.CollectFiles(new Url("img"), "*.png;*.css");
            Assert.Equal(new String[] { "a.png", "b.css" }, found.Select(u => u.Name).OrderBy(n => n).ToArray());
            IUrl a = found.First(u => u.Name == "a.png");
            Assert.True(p.DoesFileExist(a));
            Assert.Equal("a", new StreamReader(p.GetStream(a)).ReadToEnd());
            p.ExtractFile(a, this.mDir.Url("out/a.png"));
            Assert.Equal("a", File.ReadAllText(this.mDir.Path("out/a.png")));
            p.Close();
        }

        [Fact]
        public void ExtractToSkipsOrOverwritesFilesBesideTheTarget()
        {
            FilePackage p = this.Create("j.fpk");
            p.AddFile(new Url("_Root.htm"), "root");
            p.AddFile(new Url("img/a.png"), "new");
            p.AddFile(new Url("a/b/two.txt"), "two");
            this.mDir.Write("out/img/a.png", "old");
            // _Root.htm is written as the target main.htm, and the other parts go beside it with
            // their paths. Skip keeps the existing img/a.png; Overwrite below replaces it.
            p.ExtractTo(this.mDir.Url("out/main.htm"), DeleteOldAction.Skip);
            Assert.Equal("root", File.ReadAllText(this.mDir.Path("out/main.htm")));
            Assert.Equal("old", File.ReadAllText(this.mDir.Path("out/img/a.png")));
            Assert.Equal("two", File.ReadAllText(this.mDir.Path("out/a/b/two.txt")));
            p.ExtractTo(this.mDir.Url("out/main.htm"), DeleteOldAction.Overwrite);
            Assert.Equal("new", File.ReadAllText(this.mDir.Path("out/img/a.png")));
            p.Close();
        }

        [Fact]
        public void WindowsDrivePathIsFullAndPartNamesResolveInsideIt()
        {
            IUrl folder = new Url(@"C:\proj\");
            Assert.False(new Url(@"C:\proj\Guide.fpk").IsRelative);
            // The .. step is removed and separators become '/', giving Content/a.htm relative to
            // C:\proj\.
            Assert.Equal("Content/a.htm", new Url(@"C:\proj\img\..\Content\a.htm").ToRelative(folder).ToString());
            Url part = new Url("/docs/a.txt");
            // A part name starting with '/' resolves against the given folder, not the drive root.
            part.Resolve(folder, new Url(@"C:\proj\main.htm"), null);
            Assert.Equal("C:/proj/docs/a.txt", part.ToString());
        }

        [Fact]
        public void UnpackWritesEachDataPartButNoRelationshipPart()
        {
            FilePackage p = this.Create("k.fpk");
            p.AddFile(new Url("my docs/a b.txt"), "spaces");
            p.AddFile(new Url("c.txt"), "c");
            p.Close();
            CountingContext context = new CountingContext();
            p = new FilePackage();
            p.ExecContext = context;
            p.LoadReadOnly(this.mDir.Url("k.fpk"));
            p.Unpack(this.mDir.Url("unpacked/").ToFolder());
            p.Close();
            Assert.Equal("spaces", File.ReadAllText(this.mDir.Path("unpacked/my docs/a b.txt")));
            // Only the two data parts appear, names with spaces kept; no package bookkeeping files
            // are written beside them.
            Assert.Equal(new String[] { "c.txt", "my docs" },
                Directory.GetFileSystemEntries(this.mDir.Path("unpacked")).Select(System.IO.Path.GetFileName).OrderBy(n => n).ToArray());
            // One Unpacking log line per part, and the second progress bar ends at its maximum.
            Assert.Equal(2, context.Lines.Count(l => l.StartsWith("Unpacking")));
            Assert.Equal(context.Maximum2, context.Progress2);
        }

        [Fact]
        public void SetStreamReplacesTheWholePart()
        {
            FilePackage p = this.Create("l.fpk");
            p.AddFile(new Url("a.txt"), "a long text");
            // The new content is shorter, so any leftover of the old one would show after 'short'.
            p.SetStream(new Url("a.txt"), new MemoryStream(Encoding.UTF8.GetBytes("short")));
            Assert.Equal("short", Read(p, "a.txt"));
            p.Close();
        }

        [Fact]
        public void PackageChangedOnDiskIsReloaded()
        {
            IUrl url = this.mDir.Url("m.fpk");
            FilePackage p = this.Create("m.fpk");
            p.AddFile(new Url("a.txt"), "1");
            p.Close();
            p = (FilePackage)this.mManager.OpenPackage(url);
            Assert.True(p.IsUpToDate());
            // p is closed internally while the file on disk is copied and replaced, then the same
            // object is checked and reloaded.
            p.CloseInternal();
            File.Copy(url.ToFileSystemPath(), this.mDir.Path("copy.fpk"));
            FilePackage other = new FilePackage();
            other.Load(this.mDir.Url("copy.fpk"));
            other.SetStream(new Url("a.txt"), new MemoryStream(Encoding.UTF8.GetBytes("2")));
            other.Close();
            File.Copy(this.mDir.Path("copy.fpk"), url.ToFileSystemPath(), true);
            // changed within the same second as the load
            File.SetLastWriteTime(url.ToFileSystemPath(), p.LoadTime.AddMilliseconds(p.LoadTime.Millisecond < 500 ? 200 : -200));
            // The shift keeps the time within LoadTime's second: a load at 300 ms gets 500 ms, and
            // one at 700 ms gets 500 ms. IsUpToDate must still see the change.
            Assert.False(p.IsUpToDate());
            // AutoReload picks up the replaced file, so a.txt now reads 2.
            p.AutoReload();
            Assert.Equal("2", Read(p, "a.txt"));
            p.Close();
        }

        [Fact]
        public void WriteModeReopensAReadOnlyPackageForWriting()
        {
            IUrl url = this.mDir.Url("n.fpk");
            this.Create("n.fpk").Close();
            FilePackage p = new FilePackage();
            p.LoadReadOnly(url);
            // BeginWriteMode lets a package loaded read-only take new files; after EndWriteMode
            // the file reads back.
            p.BeginWriteMode();
            p.AddFile(new Url("new.txt"), "new");
            p.EndWriteMode();
            Assert.Equal("new", Read(p, "new.txt"));
            p.Close();
        }
    }
}
