/*
 * Drives the package kit from the command line. The first argument chooses create, unpack or
 * archive, and each path argument becomes a full-path URL for the matching creator, unpacker or
 * archiver, whose dialog result is printed. ExampleEditor is the editor that the unpack and
 * archive dialogs take. When its SaveToFileArchive is called, it packs its document with a
 * FilePackageCreator that runs in the editor's own ExecContext. Any other argument shape prints
 * the usage and returns 2, and every handled job returns 0.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit.Example
{
    /// <summary>
    /// Stands for the calling application's editor: its document is one file.
    /// </summary>
    public class ExampleEditor : Editor
    {
        /// <summary>
        /// Null when the editor is made for unpacking, which has no document of its own.
        /// </summary>
        private readonly IUrl mDocument;

        public ExampleEditor(IUrl document)
        {
            this.mDocument = document;
        }

        public override Editor RootEditor
        {
            get { return this; }
        }

        /// <summary>
        /// Packs the document and the folders beside it into the package at url.
        /// </summary>
        public override void SaveToFileArchive(IUrl url, PropertyBag bag)
        {
            FilePackageCreator creator = new FilePackageCreator();
            creator.SourceUrl = this.mDocument;
            creator.PackageExtension = Program.Extension;
            creator.TargetUrl = url;
            // Shares the editor's context, so the creator's progress, log and abort are the ones
            // the caller already watches.
            creator.ExecContext = this.ExecContext;
            creator.Run();
        }

        public override void OpenContainedEditor(IUrl url)
        {
            // A null url prints a placeholder instead of failing on ToUIString.
            Console.WriteLine("open: " + (url == null ? "(no project file)" : url.ToUIString()));
        }
    }

    /// <summary>
    /// Does the calling application's part: starts the kit's dialogs and prints what they give.
    /// </summary>
    public static class Program
    {
        public const String Extension = "fpk";

        private static IUrl UrlOf(String path)
        {
            // GetFullPath resolves a relative argument against the current directory, so "doc.txt"
            // becomes an absolute path before it is wrapped.
            return new Url(System.IO.Path.GetFullPath(path));
        }

        /// <summary>
        /// Windows Forms dialogs such as the folder browser need a single-threaded apartment on the
        /// UI thread.
        /// </summary>
        [STAThread]
        public static int Main(String[] args)
        {
            Application.EnableVisualStyles();
            // With no arguments, job is empty and matches no branch, so the usage is printed.
            String job = args.Length > 0 ? args[0] : "";
            if (job == "create" && args.Length == 2)
            {
                IFilePackageCreator creator = new FilePackageCreator();
                creator.SourceUrl = UrlOf(args[1]);
                creator.PackageFileType = "Example package";
                creator.PackageExtension = Extension;
                Boolean created = creator.RunDialog(null);
                // TargetUrl is read through the concrete class, and only when created is true.
                Console.WriteLine("created: " + created + (created ? " " + ((FilePackageCreator)creator).TargetUrl.ToUIString() : ""));
            }
            else if (job == "unpack" && args.Length == 2)
            {
                IFilePackageUnpacker unpacker = new FilePackageUnpacker();
                unpacker.SourceUrl = UrlOf(args[1]);
                Boolean unpacked = unpacker.RunDialog(new ExampleEditor(null));
                Console.WriteLine("unpacked: " + unpacked + (unpacked ? " " + ((FilePackageUnpacker)unpacker).TargetUrl.ToUIString() : ""));
            }
            else if (job == "archive" && args.Length == 3)
            {
                IFileArchiveCreator archiver = new FileArchiveCreator();
                Console.WriteLine("archived: " + archiver.RunDialog(new ExampleEditor(UrlOf(args[1])), UrlOf(args[2])));
            }
            else
            {
                Console.Error.WriteLine("usage: create DOCUMENT | unpack PACKAGE | archive DOCUMENT PACKAGE");
                // 2 marks wrong usage, apart from the 0 that every handled job returns.
                return 2;
            }
            return 0;
        }
    }
}
