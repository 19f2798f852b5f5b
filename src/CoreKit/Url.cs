using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// A path or address: an absolute path of this machine, a relative path, a url with a scheme
    /// ("app:" for the program's folder, "mczip" for a file inside a package), or the empty url.
    /// </summary>
    public interface IUrl
    {
        String Scheme { get; set; }
        Boolean IsEmpty { get; }
        Boolean IsRelative { get; }
        Boolean IsZipFile { get; }
        String Name { get; }
        String NameWithoutExtension { get; }
        String Extension { get; }

        IUrl ToPathOnly();
        IUrl ToFolder();
        Url ToUrl();
        Url ToRelative(IUrl folder);
        IUrl AddFile(String name);
        IUrl AddFile(String name, String extension);
        IUrl AddFolder(String name);
        IUrl AddZipFile(String name);
        IUrl SplitPackageUrl(out IUrl packageUrl);
        IUrl TryGetFileArchiveRootUrl();
        Boolean IsPrefixOf(IUrl url);
        Boolean EqualsPlain(IUrl url);
        Boolean HasExtensionIn(String extensions);
        Boolean DoesFileExist();
        Boolean DoesDirectoryExist();
        String GetFileName();
        DateTime GetLastWriteTime();
        DateTime TryGetLastWriteTime();
        String ToFileSystemPath();
        String ToUIString();
    }

    /// <summary>
    /// Urls compare by value (scheme and path), so they serve as dictionary keys. Paths are kept
    /// with '/' separators; a folder url ends with '/'.
    /// </summary>
    public class Url : IUrl
    {
        private static readonly Regex smSchemePattern = new Regex("^([A-Za-z][A-Za-z0-9+.-]+):(.*)$");
        // The root of an absolute path, on every machine: "/" or a drive.
        private static readonly Regex smRootPattern = new Regex("^(/|[A-Za-z]:/)");

        private String mScheme = "";
        private String mPath = "";
        // The package's path when this url was made inside a file (see Url(IUrl, IUrl)); it is
        // where SplitPackageUrl cuts an mczip url.
        private String mPackagePath;

        #region constructors
        public Url(String url)
        {
            String s = (url ?? "").Replace('\\', '/');
            Match m = smSchemePattern.Match(s);
            if (m.Success)
            {
                this.mScheme = m.Groups[1].Value.ToLowerInvariant();
                s = m.Groups[2].Value;
                if (this.mScheme == "file")
                {
                    this.mScheme = "";
                    s = Uri.UnescapeDataString(s.StartsWith("//") ? s.Substring(2) : s);
                }
            }
            Match root = smRootPattern.Match(s);
            if (this.mScheme == "" && root.Success)
            {
                // By string rules alone, so that a part name such as "/docs/a.txt" gets no drive.
                List<String> names = new List<String>();
                foreach (String name in s.Substring(root.Length).Split('/'))
                {
                    if (name == "..")
                    {
                        if (names.Count > 0)
                            names.RemoveAt(names.Count - 1);
                    }
                    else if (name != "." && name != "")
                        names.Add(name);
                }
                s = root.Value + String.Join("/", names) + (s.EndsWith("/") && names.Count > 0 ? "/" : "");
            }
            this.mPath = s;
        }

        /// <summary>
        /// A relative url is taken from baseFolder (a file such as a package counts as a folder);
        /// an absolute one stands as it is.
        /// </summary>
        public Url(IUrl baseFolder, IUrl rel)
        {
            Url b = baseFolder.ToUrl();
            Url r = rel.ToUrl();
            if (!r.IsRelative)
            {
                this.CopyFrom(r);
                return;
            }
            this.mScheme = b.mScheme;
            this.mPath = new Url(b.FolderPath + r.mPath).mPath;
            this.mPackagePath = b.IsFolder ? b.mPackagePath : b.mPath;
        }

        public Url(String folder, String name)
            : this(new Url(folder).AddFile(name).ToString())
        {
        }

        public static Url TryCreate(String url)
        {
            // Text that can't be a path gives the empty url.
            if (url == null || url.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return new Url("");
            return new Url(url);
        }
        #endregion

        #region statics
        public static IUrl UserDocumentsPath
        {
            get { return new Url(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/"); }
        }

        public static IUrl GenerateTemporary(String extension)
        {
            String name = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            return new Url(Path.GetTempPath()).AddFile(name, extension);
        }

        public static DateTime GetLastWriteTime(String path)
        {
            return File.GetLastWriteTime(path);
        }
        #endregion

        #region properties
        public String Scheme
        {
            get { return this.mScheme; }
            set { this.mScheme = (value ?? "").ToLowerInvariant(); }
        }

        public Boolean IsEmpty
        {
            get { return this.mScheme == "" && this.mPath == ""; }
        }

        public Boolean IsRelative
        {
            get { return this.mScheme == "" && !smRootPattern.IsMatch(this.mPath); }
        }

        public Boolean IsZipFile
        {
            get { return this.mScheme == "mczip"; }
        }

        private Boolean IsFolder
        {
            get { return this.mPath == "" || this.mPath.EndsWith("/"); }
        }

        private String FolderPath
        {
            get { return this.IsFolder ? this.mPath : this.mPath + "/"; }
        }

        public String Name
        {
            get
            {
                String p = this.mPath.TrimEnd('/');
                return p.Substring(p.LastIndexOf('/') + 1);
            }
        }

        public String NameWithoutExtension
        {
            get
            {
                String name = this.Name;
                int dot = name.LastIndexOf('.');
                return dot > 0 ? name.Substring(0, dot) : name;
            }
        }

        public String Extension
        {
            get
            {
                String name = this.Name;
                int dot = name.LastIndexOf('.');
                return dot > 0 ? name.Substring(dot + 1) : "";
            }
        }
        #endregion

        #region conversions
        private void CopyFrom(Url url)
        {
            this.mScheme = url.mScheme;
            this.mPath = url.mPath;
            this.mPackagePath = url.mPackagePath;
        }

        private Url WithPath(String path)
        {
            Url re = this.ToUrl();
            re.mPath = path;
            return re;
        }

        public Url ToUrl()
        {
            Url re = new Url("");
            re.CopyFrom(this);
            return re;
        }

        public IUrl ToPathOnly()
        {
            // Only addresses of the web carry a query or a fragment; a file name may hold '#'.
            if (this.mScheme != "http" && this.mScheme != "https")
                return this.ToUrl();
            int cut = this.mPath.IndexOfAny(new Char[] { '?', '#' });
            return cut < 0 ? this.ToUrl() : this.WithPath(this.mPath.Substring(0, cut));
        }

        public IUrl ToFolder()
        {
            if (this.IsFolder)
                return this.ToUrl();
            return this.WithPath(this.mPath.Substring(0, this.mPath.LastIndexOf('/') + 1));
        }

        /// <summary>
        /// A name that starts with '/' is a package part name: it stays inside this folder, and
        /// its escaped characters (a space as %20) are read back.
        /// </summary>
        public IUrl AddFile(String name)
        {
            if (name.StartsWith("/"))
                name = Uri.UnescapeDataString(name.TrimStart('/'));
            return this.WithPath(this.FolderPath + name.Replace('\\', '/'));
        }

        public IUrl AddFile(String name, String extension)
        {
            if (String.IsNullOrEmpty(extension))
                return this.AddFile(name);
            return this.AddFile(name + "." + extension.TrimStart('.'));
        }

        public IUrl AddFolder(String name)
        {
            return this.AddFile(name.TrimEnd('/') + "/");
        }

        public void AppendFolder(String name)
        {
            this.mPath = this.FolderPath + name.TrimEnd('/') + "/";
        }

        public void SetFileName(String name)
        {
            String ext = this.Extension;
            this.mPath = this.ToFolder().ToUrl().mPath + (ext == "" ? name : name + "." + ext);
        }

        public String GetFileName()
        {
            return this.NameWithoutExtension;
        }

        public Url ToRelative(IUrl folder)
        {
            Url f = folder == null ? null : folder.ToUrl();
            if (f == null || this.IsRelative || f.IsRelative || !f.IsPrefixOf(this))
                return this.ToUrl();
            return new Url(this.mPath.Length > f.FolderPath.Length ? this.mPath.Substring(f.FolderPath.Length) : "");
        }

        public Boolean IsPrefixOf(IUrl url)
        {
            Url u = url.ToUrl();
            return u.mScheme == this.mScheme && (u.mPath == this.mPath || u.mPath.StartsWith(this.FolderPath));
        }

        /// <summary>
        /// Makes a relative url (or a part name) a url in baseFolder; the empty url becomes the
        /// document itself.
        /// </summary>
        public void Resolve(IUrl baseFolder, IUrl document, UrlList searchFolders)
        {
            if (this.IsEmpty)
            {
                this.CopyFrom(document.ToUrl());
                return;
            }
            if (this.mScheme != "")
                return;
            this.CopyFrom(baseFolder.AddFile(this.mPath).ToUrl());
        }
        #endregion

        #region packages
        public IUrl AddZipFile(String name)
        {
            Url re = this.WithPath(this.mPath.TrimEnd('/') + "/" + name.TrimStart('/'));
            re.mScheme = "mczip";
            re.mPackagePath = this.mPath.TrimEnd('/');
            return re;
        }

        /// <summary>
        /// Returns the path inside the package and hands out the package's url; null where no
        /// package file is found along the path.
        /// </summary>
        public IUrl SplitPackageUrl(out IUrl packageUrl)
        {
            packageUrl = null;
            String package = this.mPackagePath;
            if (package == null)
            {
                int slash = 0;
                while ((slash = this.mPath.IndexOf('/', slash + 1)) > 0 && package == null)
                {
                    if (File.Exists(this.mPath.Substring(0, slash)))
                        package = this.mPath.Substring(0, slash);
                }
            }
            if (package == null || !this.mPath.StartsWith(package + "/"))
                return null;
            packageUrl = new Url(package);
            return new Url(this.mPath.Substring(package.Length + 1));
        }

        /// <summary>
        /// For a url inside a package: the package's root folder; any other url stands for itself.
        /// </summary>
        public IUrl TryGetFileArchiveRootUrl()
        {
            if (!this.IsZipFile)
                return this.ToUrl();
            this.SplitPackageUrl(out IUrl package);
            return package == null ? this.ToUrl() : package.AddZipFile("");
        }
        #endregion

        #region file system
        public String ToFileSystemPath()
        {
            String p = this.mPath;
            if (this.mScheme == "app")
                p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
            else if (this.mScheme != "" && !this.IsZipFile)
                return this.ToString();
            if (p.Length > 1)
                p = p.TrimEnd('/');
            return p.Replace('/', Path.DirectorySeparatorChar);
        }

        public String ToUIString()
        {
            return this.mScheme == "" || this.mScheme == "app" ? this.ToFileSystemPath() : this.ToString();
        }

        public Boolean HasExtensionIn(String extensions)
        {
            String ext = this.Extension;
            foreach (String e in extensions.Split(';'))
            {
                if (ext != "" && String.Equals(ext, e.Trim().TrimStart('*', '.'), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public Boolean DoesFileExist()
        {
            return !this.IsEmpty && File.Exists(this.ToFileSystemPath());
        }

        public Boolean DoesDirectoryExist()
        {
            return !this.IsEmpty && Directory.Exists(this.ToFileSystemPath());
        }

        public DateTime GetLastWriteTime()
        {
            return Url.GetLastWriteTime(this.ToFileSystemPath());
        }

        public DateTime TryGetLastWriteTime()
        {
            return this.DoesFileExist() ? this.GetLastWriteTime() : DateTime.MinValue;
        }
        #endregion

        #region equality
        /// <summary>
        /// The paths alone, whatever their schemes, as this machine's file system spells them.
        /// </summary>
        public Boolean EqualsPlain(IUrl url)
        {
            return url != null && this.ToFileSystemPath() == url.ToFileSystemPath();
        }

        public override Boolean Equals(Object obj)
        {
            Url u = obj as Url;
            return u != null && u.mScheme == this.mScheme && u.mPath == this.mPath;
        }

        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public override String ToString()
        {
            return this.mScheme == "" ? this.mPath : this.mScheme + ":" + this.mPath;
        }
        #endregion
    }
}
