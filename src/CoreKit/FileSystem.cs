using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// How far a collection walks a folder tree.
    /// </summary>
    public enum FileTreeOperation
    {
        /// <summary>The folder itself: the files directly in it.</summary>
        Level0,
        /// <summary>Every level below the folder: all its subfolders, at any depth.</summary>
        Level1
    }

    /// <summary>
    /// Files and folders of this machine, and files inside the packages that PackageManager keeps
    /// open (urls with the mczip scheme).
    /// </summary>
    public class FileSystem
    {
        private static readonly FileSystem smShared = new FileSystem();
        private List<Regex> mExcludeFilter;
        private List<Regex> mExcludeFilter2;
        private ExecContext mExecContext;

        public static FileSystem Shared
        {
            get { return smShared; }
        }

        /// <summary>
        /// The open packages by path, where urls inside a package are read and written. The
        /// package kit registers its manager here.
        /// </summary>
        public static IFilePackageManager PackageManager { get; set; }

        /// <summary>
        /// Where set, collections check it for an abort.
        /// </summary>
        public ExecContext ExecContext
        {
            get { return this.mExecContext; }
            set { this.mExecContext = value; }
        }

        #region collecting
        public void SetExcludeFilter(String wildcards)
        {
            this.mExcludeFilter = StringHelpers.GetRegexListFromWildcards(wildcards);
        }

        public void SetExcludeFilter2(String wildcards)
        {
            this.mExcludeFilter2 = StringHelpers.GetRegexListFromWildcards(wildcards);
        }

        private static Boolean AnyMatches(List<Regex> regs, String name)
        {
            return regs != null && regs.Exists(r => r.IsMatch(name));
        }

        public UrlList CollectFolders(IUrl folder, String pattern, FileTreeOperation operation)
        {
            return this.Collect(Directory.GetDirectories(folder.ToFileSystemPath(), "*", Depth(operation)), pattern, "/");
        }

        public UrlList CollectFiles(IUrl folder, String pattern, FileTreeOperation operation)
        {
            return this.Collect(Directory.GetFiles(folder.ToFileSystemPath(), "*", Depth(operation)), pattern, "");
        }

        private static SearchOption Depth(FileTreeOperation operation)
        {
            return operation == FileTreeOperation.Level0 ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
        }

        /// <summary>
        /// The paths whose names match the pattern and no exclude filter, in order, as urls (a
        /// folder's ending with suffix "/").
        /// </summary>
        private UrlList Collect(String[] paths, String pattern, String suffix)
        {
            UrlList re = new UrlList();
            List<Regex> regs = StringHelpers.GetRegexListFromWildcards(pattern);
            Array.Sort(paths, StringComparer.Ordinal);
            foreach (String path in paths)
            {
                if (this.mExecContext != null)
                    this.mExecContext.ThrowOnAborted();
                String name = Path.GetFileName(path);
                if ((regs == null || AnyMatches(regs, name)) && !AnyMatches(this.mExcludeFilter, name) && !AnyMatches(this.mExcludeFilter2, name))
                    re.Add(new Url(path + suffix));
            }
            return re;
        }

        /// <summary>
        /// The first file of the folder that matches the pattern, looking in the folder itself
        /// before its subfolders; null where none does.
        /// </summary>
        public IUrl FindFirstFile(IUrl folder, String pattern)
        {
            UrlList files = this.CollectFiles(folder, pattern, FileTreeOperation.Level0);
            if (files.Count == 0)
                files = this.CollectFiles(folder, pattern, FileTreeOperation.Level1);
            return files.Count == 0 ? null : files[0];
        }
        #endregion

        #region files
        public Boolean IsHidden(IUrl file)
        {
            return (File.GetAttributes(file.ToFileSystemPath()) & FileAttributes.Hidden) != 0;
        }

        public Boolean IsReadOnly(IUrl file)
        {
            return (File.GetAttributes(file.ToFileSystemPath()) & FileAttributes.ReadOnly) != 0;
        }

        /// <summary>
        /// A table style is a style sheet kept in a TableStyles folder.
        /// </summary>
        public static Boolean IsTableStyle(IUrl file)
        {
            return String.Equals(file.ToFolder().Name, "TableStyles", StringComparison.OrdinalIgnoreCase);
        }

        public void CreateDirectory(IUrl folder)
        {
            Directory.CreateDirectory(folder.ToFileSystemPath());
        }

        public void DeleteFile(IUrl file)
        {
            File.Delete(file.ToFileSystemPath());
        }

        public void CopyFile(IUrl from, IUrl to)
        {
            File.Copy(from.ToFileSystemPath(), to.ToFileSystemPath());
        }

        public void MoveFile(IUrl from, IUrl to)
        {
            File.Move(from.ToFileSystemPath(), to.ToFileSystemPath());
        }

        /// <summary>
        /// Opens the file for reading; a url inside a package opens that part of the open package.
        /// </summary>
        public Stream OpenFile(IUrl file)
        {
            if (file.IsZipFile)
            {
                IUrl inner;
                return this.GetOpenPackage(file, out inner).GetStream(inner);
            }
            return File.OpenRead(file.ToFileSystemPath());
        }

        /// <summary>
        /// Writes the rest of the stream to the file, replacing what it held. A url inside a
        /// package replaces that part of the open package, or adds it.
        /// </summary>
        public void WriteToDisk(Stream from, IUrl to)
        {
            if (to.IsZipFile)
            {
                IUrl inner;
                IFilePackage package = this.GetOpenPackage(to, out inner);
                if (package.DoesFileExist(inner))
                    package.SetStream(inner, from);
                else
                    package.AddFile(inner, from);
                return;
            }
            using (FileStream stream = File.Create(to.ToFileSystemPath()))
            {
                this.CopyToStream(from, stream);
            }
        }

        private IFilePackage GetOpenPackage(IUrl url, out IUrl inner)
        {
            IUrl packageUrl;
            inner = url.SplitPackageUrl(out packageUrl);
            IFilePackage package = (inner == null || PackageManager == null) ? null : PackageManager.GetPackage(packageUrl);
            if (package == null)
                throw new IOException("Package not open: " + url.ToUIString());
            return package;
        }

        public void CopyToStream(Stream from, Stream to)
        {
            from.CopyTo(to);
        }

        public void CopyToStream(IUrl from, Stream to)
        {
            using (Stream stream = this.OpenFile(from))
            {
                this.CopyToStream(stream, to);
            }
        }

        /// <summary>
        /// Hands the file or folder to the desktop ("default": its default handler). Says whether a
        /// handler could be started; the caller goes on either way.
        /// </summary>
        public Boolean SendFile(String verb, IUrl file)
        {
            ProcessStartInfo info = new ProcessStartInfo(file.ToFileSystemPath());
            info.UseShellExecute = true;
            if (verb != "default")
                info.Verb = verb;
            try
            {
                using (Process.Start(info))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }
}
