/*
 * Wraps a System.IO.Packaging zip package that is opened from a file, created on disk or created
 * in a memory stream, and lets callers add, read, replace, delete, list, unpack and extract the
 * files stored in it. Create, CreateMemory or Load must run first, because every later call works
 * on mPackage and mSourceUrl. Written files become parts of content type "data/data" with a
 * package relationship, and ExtractTo and the non-zip path of CollectFiles look only at parts of
 * that type. For sources with a zip, epub, zipt or epubt extension, reads, existence checks,
 * deletes and listings fall back on the archive held inside ZipPackage when no matching part
 * exists. Load and Create store the access and share modes that ReopenInternal uses later. Write
 * times of changed files and the locations of added resources are kept in maps that last for the
 * life of the object.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows.Forms;

using System.IO.Packaging;

using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit
{
    /// <summary>
    /// A Controller that implements IFilePackage over one open Package, closed through Close or
    /// Dispose; for a package marked Global, closing goes through FilePackageManager and depends on
    /// the open count.
    /// </summary>
    public class FilePackage : Controller, IDisposable, IFilePackage
    {
        /// <summary>
        /// Flag indicating whether or not this object has been disposed.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// True only after a Dispose call that found the open count at zero.
        /// </summary>
        public bool IsDisposed
        {
            get { return mDisposed; }
        }

        /// <summary>
        /// Dispose reaches Close through this method, so an override that does not call the base
        /// version stops Dispose from closing the package.
        /// </summary>
        protected virtual void Clear()
        {
            this.Close();
        }

        /// <summary>
        /// Releases resources.
        /// Public interface to the system-defined Dispose() method.
        /// </summary>
        public void Dispose()
        {
            // Release owned objects (if parameter is true), release unmanaged
            // memory only (if parameter is false).
            Dispose( true );
            
            // The flag stays false while the package is still counted as open, so finalization is
            // then left in place and a later Dispose runs Clear again.
            if (this.mDisposed)
            {
                // Since we've cleaned up fully we don't need to
                // waste cycles letting the system call the destructor.
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Protected implementation of system-defined Dispose() method.
        /// </summary>
        /// <param name="disposing"></param>
        /// <remarks>
        /// Never called explicitly by user code, only by the public Dispose() method
        /// or the system-defined base class destructor.
        /// </remarks>

        private void Dispose(bool disposing)
        {
            // Repeated calls after full disposal do nothing.
            if (this.mDisposed) return; // already did this, no need to do it twice

            if (disposing)
            {
                this.Clear();
            }

            // The flag is set only when no open count remains after Clear, so a global package
            // still held elsewhere can be disposed again later.
            if (this.mOpenCount == 0)
            {
                this.mDisposed = true; // only once we really dispose everything
            }
        }

        /// <summary>
        /// Create base url.
        /// </summary>
        public IUrl BaseUrl
        {
            get
            { 
                // Null until Create, CreateMemory or Load has set the source url.
                if (this.mSourceUrl == null) return null;
                return this.mSourceUrl.ToFolder();
            }
        }

        /// <summary>
        /// Access info document.
        /// </summary>
        public IFilePackageInfoDocument InfoDocument
        {
            get
            {
                // Returns null when the package has no "_Meta.xml" part, even if GetInfoDocument
                // has already built an empty document in memory.
                if (this.DoesFileExist(new Url("_Meta.xml")))
                    return this.GetInfoDocument();
                return null;
            }
        }

        /// <summary>
        /// Keyed by the relative path inside the package and stamped with DateTime.Now by AddFile1
        /// and SetStream; GetLastWriteTime reads it before falling back to the source file's time.
        /// </summary>
        internal Dictionary<IUrl, DateTime> mChangeTimeMap = new Dictionary<IUrl, DateTime>();
        /// <summary>
        /// Maps the key computed in AddResourceFile to the relative location chosen for it, so
        /// adding the same resource again returns the first location without writing a second part.
        /// </summary>
        private Dictionary<IUrl, IUrl> mResourceMap = new Dictionary<IUrl, IUrl>();
        /// <summary>
        /// Searched in AddResourceFile for the first folder that contains a resource, to keep its
        /// path relative to that folder.
        /// </summary>
        internal UrlList mReferenceFolders = new UrlList();

        /// <summary>
        /// Base folder for the part paths that AddFile1 builds and the default folder for keeping
        /// relative layout in AddResourceFile.
        /// </summary>
        internal IUrl mReferenceFolder;
        internal IUrl mSourceUrl;        
        /// <summary>
        /// Last write time of the source file when it was loaded or created; IsUpToDate compares it
        /// with the file's current time.
        /// </summary>
        internal DateTime mLoadTime;

        internal bool mGlobal = false;
        /// <summary>
        /// Read by Close1 for global packages: the underlying package and memory stream are
        /// released only when this is zero.
        /// </summary>
        internal int mOpenCount = 0;

        internal int OpenCount
        {
            get { return mOpenCount; }
            // The value is assigned before the check, so after the exception the field holds the
            // negative count.
            set 
            { 
                mOpenCount = value;
                if (value < 0)
                {
                    throw new Exception("FilePackage Open Count < 0 : + " + value);
                }
            }
        }

        /// <summary>
        /// Info document property.
        /// </summary>
        internal FilePackageInfoDocument mInfoDocument;
        /// <summary>
        /// Underlying .Net zip archive package.
        /// </summary>
        internal System.IO.Packaging.Package mPackage;
        /// <summary>
        /// Direct access to the memory stream being used as this package is created/loaded
        /// </summary>
        internal System.IO.MemoryStream mMemory = null;
        /// <summary>
        /// Relationship constant helper.
        /// </summary>
        private const String cmPackageRelationshipType = "http://schemas.torbetra.com/simplepackage";
        /// <summary>
        /// Set by Load and Create and reused by ReopenInternal; CreateMemory leaves them unchanged.
        /// </summary>
        private FileAccess mFileAccess;
        private FileShare mFileShare;

		/// <summary>
		/// Non-null only between CreateMemory and the Close that disposes it.
		/// </summary>
		public System.IO.MemoryStream MemoryStream
		{
			get { return this.mMemory; }
		}

        internal bool Global
        {
            get { return this.mGlobal; }
            set { this.mGlobal = value; }
        }        

        public System.DateTime LoadTime
        {
            get { return this.mLoadTime; }
            set { this.mLoadTime = value; }
        }

        public IUrl ReferenceFolder
        {
            get { return this.mReferenceFolder; }
            set { this.mReferenceFolder = value; }
        }

        public UrlList ReferenceFolders
        {
            get { return this.mReferenceFolders; }
            set { this.mReferenceFolders = value; }
        }

        public IUrl SourceUrl
        {
            get { return this.mSourceUrl; }
            set { this.mSourceUrl = value; }
        }

        /// <summary>
        /// Opens nothing; one of Create, CreateMemory or Load must run before any part is touched.
        /// </summary>
        public FilePackage()
        {
        }

        public void AutoReload()
        {
            // Reloading always uses the read-write, exclusive Load overload, whatever mode was
            // used before.
            if (!this.IsUpToDate())
            {
                this.Load(this.mSourceUrl);
            }                
        }

        public void Create(
            IUrl url)
        {
            // An existing file is deleted first because FileMode.CreateNew fails when the file
            // already exists.
            if (url.DoesFileExist())
                FileSystem.Shared.DeleteFile(url);

            FileSystem.Shared.CreateDirectory(url.ToFolder());
            this.mPackage = Package.Open(url.ToFileSystemPath(), FileMode.CreateNew);
            // The modes that Package.Open used, kept for ReopenInternal as Load keeps its own.
            this.mFileAccess = FileAccess.ReadWrite;
            this.mFileShare = FileShare.None;
            this.mSourceUrl = url;
            // Recording the new file's write time makes IsUpToDate return true right after
            // creation.
            if (this.mSourceUrl.DoesFileExist())
                this.mLoadTime = this.mSourceUrl.GetLastWriteTime();   
            // Subclasses add their own setup here, after the package and source url are in place.
            this.Create1();
        }

        protected virtual void Create1()
        {
        }

        /// <summary>
        /// Creates a new file package in memory
        /// </summary>
        /// <param name="url"></param>
        public void CreateMemory(
            IUrl url)
        {
            // The package lives only in this stream; mSourceUrl names it, but no file is written,
            // so IsUpToDate stays true while no file exists at that url.
            this.mMemory = new MemoryStream();
            this.mPackage = System.IO.Packaging.Package.Open( this.mMemory, FileMode.CreateNew, System.IO.FileAccess.ReadWrite);
            this.mSourceUrl = url;
        }

        public Boolean IsUpToDate()
        {
            // A package without a source, or whose file is missing, counts as current.
            if (this.mSourceUrl == null) return true;
            if (!this.mSourceUrl.DoesFileExist()) return true;
            // Exact equality is required: if another process saves the file after Load, its write
            // time differs from mLoadTime and the result is false.
            return (Url.GetLastWriteTime(
                this.mSourceUrl.ToFileSystemPath()) == this.mLoadTime);
        }

        public void Load(
            IUrl url)
        {
            // Exclusive read-write access; other processes cannot open the file while it is
            // loaded.
            this.Load(url, FileAccess.ReadWrite, FileShare.None);
        }

        public void LoadReadOnly(
            IUrl url)
        {
            // Read access that still lets other readers open the file.
            this.Load(url, FileAccess.Read, FileShare.Read);
        }

        public void BeginWriteMode()
        {
            // With no open package this skips the close and opens the file directly.
            if (this.mPackage != null)
            {
                // Already writable, so the package is left as it is and pending changes are kept.
                if (((this.mPackage.FileOpenAccess & FileAccess.Write) != 0))
                    return;
                this.CloseInternal();
            }

            // This opens without an explicit FileShare, so the default for Package.Open applies.
            // It also ignores the access mode stored by Load or Create, so ReopenInternal
            // afterwards still uses the mode from the last Load or Create.
            this.mPackage = System.IO.Packaging.Package.Open(
                this.mSourceUrl.ToFileSystemPath(),
                FileMode.Open,
                FileAccess.ReadWrite);
        }

        public void EndWriteMode()
        {
            if (this.mPackage != null)
            {
                // Already read-only, so nothing is reopened.
                if (((this.mPackage.FileOpenAccess & FileAccess.Write) == 0))
                    return;
                // Package.Close writes pending changes to the file before it is reopened read-only
                // with shared reads.
                this.CloseInternal();
            }

            this.mPackage = System.IO.Packaging.Package.Open(
                this.mSourceUrl.ToFileSystemPath(),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
        }

        public void Load(
            IUrl url,
            FileAccess access,
            FileShare share)
        {
            // The modes are stored before Open runs, so when Open throws they have changed while
            // mSourceUrl keeps its previous value.
            this.mFileAccess = access;
            this.mFileShare = share;
            this.mPackage = System.IO.Packaging.Package.Open(
                url.ToFileSystemPath(),
                FileMode.Open,
                access,
                share);
            this.mSourceUrl = url;
            // The write time is taken after opening, so IsUpToDate compares against the file as
            // loaded.
            if (this.mSourceUrl.DoesFileExist())
                this.mLoadTime = this.mSourceUrl.GetLastWriteTime();
            // Subclass hook that runs once the package, source url and load time are set.
            this.Load1();
        }

        public void CloseInternal()
        {
            // Package.Close writes pending changes to a writable package; setting the field to
            // null makes DoesFileExist return false and lets CollectFiles reopen.
            if (this.mPackage != null)
            {
                this.mPackage.Close();
                this.mPackage = null;
            }
        }

        /// <summary>
        /// Requires an earlier Load or Create so that the source url and the stored access and
        /// share modes are set.
        /// </summary>
        public void ReopenInternal()
        {
            // Does not close an existing package; callers run CloseInternal first or call this
            // only when mPackage is null.
            this.mPackage = System.IO.Packaging.Package.Open(
                this.mSourceUrl.ToFileSystemPath(),
                FileMode.Open,
                this.mFileAccess,
                this.mFileShare);
        }

        protected virtual void Load1()
        {
        }

        public Boolean TryCreate(
            IUrl url)
        {
            // Any exception from Create, including one thrown by Create1, turns into false; a file
            // deleted before the failure stays deleted.
            try
            {
                this.Create(url);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Boolean TryLoad(
            IUrl url)
        {
            // Any exception from Load or Load1 turns into false.
            try
            {
                this.Load(url);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Unpack(
            IUrl folder)
        {
            // By default, parts whose content type starts with "application/vnd" are left out.
            this.Unpack(
                folder,
                true);
        }

        public void Unpack(
            IUrl folder,
            Boolean skipVnd)
        {
            // The part collection is walked twice: once to count it for the progress range and
            // once to write the files.
            var parts = this.mPackage.GetParts();

            ExecContext.LogStandard(LocalizedStrings.Get(42, "Counting parts..."), new Object[]{});

            int count = 0;
            foreach (var part in parts)
            {
                ++count;
            }

            ExecContext.SetProgress2(0, count);

            int index = 0;

            foreach (var part in parts)
            {
                // Lets a cancel request stop the unpacking between two parts by throwing.
                ExecContext.ThrowOnAborted();
                if (skipVnd)
                {
                    // In OPC packages this includes the relationship parts that CreateRelationship
                    // produces, whose content type starts with "application/vnd".
                    if (part.ContentType.StartsWith("application/vnd"))
                    {
                        // Skipped parts still advance the progress, so the bar reaches the counted
                        // total, and count toward the batch, since ContinueUnpack skips by position.
                        ExecContext.IncProgress2(1); // for app packages...
                        ++index;
                        continue;
                    }
                }
                // The part URI begins with a slash, as System.IO.Packaging part URIs do, and is
                // given to the folder url unchanged.
                IUrl file = folder.AddFile(part.Uri.ToString());
                ExecContext.LogStandard(LocalizedStrings.Get(43, "Unpacking {0}"), new Object[]{file.ToFileSystemPath()});
                FileSystem.Shared.CreateDirectory(file.ToFolder());

                FileSystem.Shared.WriteToDisk(part.GetStream(), file);
                ExecContext.IncProgress2(1);

                ++index;
                // After 5000 parts the rest is handed to ContinueUnpack, which closes and reopens
                // the package before going on at that position.
                if (index >= 5000)
                {
                    // Example with 12000 parts: this loop handles positions 0 to 4999, then
                    // ContinueUnpack starts at 5000 and handles up to 9999, and a nested call
                    // handles 10000 to 11999 before the collection ends.
                    ContinueUnpack(folder, skipVnd, index);
                    break;
                }
            }
        }

        private void ContinueUnpack(
            IUrl folder,
            Boolean skipVnd,
            Int32 startIndex)
        {
            // Closing writes any pending changes of a writable package before it is reopened with
            // the modes from the last Load or Create.
            this.CloseInternal();
            this.ReopenInternal();

            // Resuming by position relies on the reopened package listing its parts in the same
            // order as in the earlier pass.
            var parts = this.mPackage.GetParts();
            int index = 0;
            // Each call handles at most 5000 parts and hands the rest to a nested call, so the
            // depth of nesting grows with the number of parts divided by 5000.
            int stopper = startIndex + 5000;
            foreach (var part in parts)
            {
                // Positions already handled are passed over without progress, since they were
                // counted earlier.
                if (index < startIndex)
                {
                    ++index;
                    continue;
                }

                ExecContext.ThrowOnAborted();
                if (skipVnd)
                {
                    if (part.ContentType.StartsWith("application/vnd"))
                    {
                        ExecContext.IncProgress2(1); // for app packages...
                        ++index;
                        continue;
                    }
                }
                IUrl file = folder.AddFile(part.Uri.ToString());
                ExecContext.LogStandard(LocalizedStrings.Get(43, "Unpacking {0}"), new Object[]{file.ToFileSystemPath()});
                FileSystem.Shared.CreateDirectory(file.ToFolder());

                FileSystem.Shared.WriteToDisk(part.GetStream(), file);
                ExecContext.IncProgress2(1);

                ++index;
                if (index >= stopper)
                {
                    ContinueUnpack(folder, skipVnd, index);
                    break;
                }
            }
        }

        public void AddFile(
            IUrl url)
        {
            // Reads the file from its own location; the part path comes from the url relative to
            // ReferenceFolder in AddFile1.
            using (var mem = FileSystem.Shared.OpenFile(url))
            {
                this.AddFile(
                    url,
                    mem);
            }
        }

        public void AddFile(
            IUrl url,
            Byte[] bytes)
        {
            // The byte array is copied into the part from its start.
            using (MemoryStream mem = new MemoryStream(bytes))
            {
                this.AddFile(
                    url,
                    mem);
            }
        }

        public void AddFile(
            IUrl url,
            String text)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                // StreamWriter without an encoding writes UTF-8 without a byte order mark.
                StreamWriter sw = new StreamWriter(mem);
                sw.Write(text);
                sw.Flush();
                mem.Flush();
                // Rewinds so AddFile1 copies from the first byte rather than from the end of the
                // written text.
                mem.Position = 0;
                this.AddFile(
                    url,
                    mem);
            }
        }

        public void AddFile(
            IUrl url,
            String text,
            Encoding encoding)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                // Disposing the writer flushes it with the given encoding and leaves mem open. The
                // buffer size of 1024 only affects buffering.
                using (StreamWriter sw = new StreamWriter(mem, encoding, 1024, true))
                {
                    sw.Write(text);
                }

                // An encoding with a preamble, such as Encoding.UTF8, writes it at the start of
                // the part; the stream is rewound so AddFile1 copies it as well.
                mem.Position = 0;
                this.AddFile(
                    url,
                    mem);
            }
        }

        public void AddFile(
            IUrl url,
            Stream mem)
        {
            // "data/data" is the content type that ExtractTo and the non-zip listing in
            // CollectFiles look for.
            this.AddFile1(
                url,
                mem,
                "data/data");
        }

        public void AddFile(
            IUrl url,
            Stream mem,
            String type)
        {
            // With a content type other than "data/data", ExtractTo skips the part and the non-zip
            // listing in CollectFiles leaves it out.
            this.AddFile1(
                url,
                mem,
                type);
        }

        protected virtual void AddFile1(
            IUrl url,
            Stream mem,
            String type)
        {
            url = url.ToPathOnly();
            // Part names are relative to ReferenceFolder; PackUriHelper.CreatePartUri then adds
            // the leading slash, so a relative path "Pages/a.htm" becomes the part "/Pages/a.htm".
            IUrl rel = url.ToRelative(this.ReferenceFolder);
            
            var partUri = PackUriHelper.CreatePartUri(new System.Uri(rel.ToString(), System.UriKind.Relative));
            PackagePart part = null;            

            // An existing part is deleted and created again, so new content replaces the old
            // instead of mixing with it.
            if (this.mPackage.PartExists(partUri))
            {
                this.mPackage.DeletePart(partUri);
            }
            if (part == null)
            {
                // Each new part is compressed as far as possible and gets a package relationship
                // of the class's relationship type.
                part = this.mPackage.CreatePart(partUri, type, CompressionOption.Maximum);
                this.mPackage.CreateRelationship(part.Uri, TargetMode.Internal, cmPackageRelationshipType);
            }

            using (System.IO.Stream s = part.GetStream())
            {
                // The source stream is copied from its current position, which callers in this
                // class have set to zero.
                FileSystem.Shared.CopyToStream(mem, s);
            }

            // GetLastWriteTime reports this time for the path instead of the package file's time.
            this.mChangeTimeMap[rel] = System.DateTime.Now;
        }

		public void Close()
		{
			this.Close1();
		}

        protected virtual void Close1()
		{
            // A global package is first handed to FilePackageManager; the underlying package is
            // closed only when its open count has reached zero.
            if (this.mGlobal)
            {
                FilePackageManager.Shared.ClosePackage(this);
                if (this.mOpenCount == 0)
                {
                    this.CloseInternal();
                    if (this.mMemory != null)
                    {
                        // The memory stream is disposed after Package.Close, so the package can
                        // write its final state into it first.
                        this.mMemory.Dispose();
                        this.mMemory = null;
                    }
                }
            }
            else
            {
                // A package that is not global is always closed here.
                this.CloseInternal();
                if (this.mMemory != null)
                {
                    this.mMemory.Dispose();
                    this.mMemory = null;
                }
            }
		}

        public void CopyBaggageFrom(
            IFilePackage source)
        {
            // The cast needs the source to be a FilePackage; another IFilePackage implementation
            // throws InvalidCastException.
            FilePackage fsource = (FilePackage)source;
            // A source without "_Meta.xml" has no baggage list, so nothing is copied.
            if (fsource.InfoDocument == null) return;
            foreach (var file in fsource.InfoDocument.BaggageFiles)
            {
                using (Stream stream = source.GetStream(file))
                {
                    // The file's content comes from the source package's stream, while its name
                    // and location decide where AddResourceFile places it here.
                    this.AddBaggageFile(file, stream);
                }
            }
        }

        public void AddBaggageFiles(
            UrlList files)
        {
            foreach (Url file in files)
            {
                // A null stream makes AddResourceFile copy each file from its own location; each
                // list entry must be a Url.
                this.AddBaggageFile(file, null);
            }
        }

        public IUrl AddBaggageFile(
            IUrl url,
            Stream urlstream )
        {
            // A null result means a different file already occupies the chosen relative path, and
            // then nothing is recorded in the info document.
            IUrl re = this.AddResourceFile(url, urlstream, null);
            if ( re != null )
                ((FilePackageInfoDocument)this.GetInfoDocument()).AddBaggageFile(re);
            return re;
        }

        public IUrl AddResourceFile(
            IUrl url)
        {
            IUrl re = this.AddResourceFile(
                url, null, null);
            // A repeated resource returns its stored location from the map and is still passed to
            // the info document again.
            if (re != null)
                ((FilePackageInfoDocument)this.GetInfoDocument()).AddResourceFile(re);
            return re;
        }

        public IUrl AddResourceFile(
            IUrl url,
            Stream urlstream,
            IUrl relFolder = null)
        {
            url = url.ToPathOnly();

            // A file system path containing any of these characters is rejected with a localized
            // ArgumentException before anything is written.
            String illchars = "?*\"<>|%#";
            String fsPath = url.ToFileSystemPath();
            if (fsPath.IndexOfAny(illchars.ToCharArray()) >= 0)
            {
                throw new ArgumentException(String.Format(
                    LocalizedStrings.Get(9, "Illegal filename: {0}\n\nFilenames cannot contain any of these characters: {1}"),
                    fsPath,
                    illchars));
            }

            // targetUrl is the given url resolved against the folder of the archive root of the
            // source url.
            var sourceUrl = this.SourceUrl.TryGetFileArchiveRootUrl().ToFolder();
            var targetUrl = new Url(sourceUrl, url);
            IUrl saveRel = null;

            // When no folder is given and the file lies under ReferenceFolder, its folder relative
            // to ReferenceFolder is kept, so the resource keeps its layout inside the package.
            if (relFolder == null && this.ReferenceFolder != null && this.ReferenceFolder.IsPrefixOf(url))
            {
                relFolder = url.ToFolder().ToRelative(this.ReferenceFolder);
            }

            // A file inside the package's own folder is later stored at its path relative to that
            // folder, which overrides every other choice made below.
            Boolean isIn = sourceUrl.IsPrefixOf(targetUrl);
            IUrl key = targetUrl;

            // Zip-style urls are keyed by the inner path that SplitPackageUrl returns, relative
            // urls by themselves, and all others by the resolved target url.
            if (url.IsZipFile)
            {
                IUrl zipFolder;
                key = url.SplitPackageUrl(
                    out zipFolder);
            }
            else if (url.IsRelative)
            {
                key = url;
            }

            // A resource added earlier returns its first location without a new part.
            if (this.mResourceMap.TryGetValue(key, out saveRel))
            {
                return saveRel;
            }

            if (relFolder != null)
            {
                saveRel = relFolder.AddFile(url.Name);
            }

            Boolean newRelFolder = false;

            // A fallback location is needed when no folder was found or the computed path is not
            // relative and equals the url itself.
            if (saveRel == null || (!saveRel.IsRelative && saveRel.EqualsPlain(url)))
            {
                Boolean useReference = true;
                if (this.ReferenceFolders.Count > 0)
                {
                    foreach (Url file in this.ReferenceFolders)
                    {
                        if (file.IsPrefixOf(url))
                        {
                            Url relTemp = url.ToFolder().ToRelative(file);
                            relTemp = relTemp.AddFile(url.Name).ToUrl();
                            // The first reference folder that yields a relative path different
                            // from the url wins, and the folder search stops there.
                            if (relTemp.IsRelative && !relTemp.EqualsPlain(url))
                            {
                                saveRel = relTemp;
                                relFolder = saveRel.ToFolder();
                                useReference = false;
                                break;
                            }
                        }
                    }
                }

                // Example: an image added to a source with a ReviewPackage extension goes to
                // Content/Resources/Images/<name>, and to Resources/Images/<name> for other
                // sources; an extension in none of the lists stays directly under Resources.
                if (useReference)
                {
                    Url folder = null;
                    if (this.SourceUrl.HasExtensionIn(FileExtensions.ReviewPackage))
                    {
                        folder = new Url("Content");
                        folder.AppendFolder("Resources");
                    }
                    else
                    {
                        folder = new Url("Resources");
                    }

                    // Lists are tested in this order, so an extension found in more than one list
                    // gets the folder of the first match.
                    if (url.HasExtensionIn(FileExtensions.Multimedia))
                    {
                        folder.AppendFolder("Multimedia");
                    }
                    else if (url.HasExtensionIn(FileExtensions.Image))
                    {
                        folder.AppendFolder("Images");
                    }
                    else if (url.HasExtensionIn(FileExtensions.StyleSheet))
                    {
                        // FileSystem.IsTableStyle sorts style sheets into the TableStyles or
                        // Stylesheets folder.
                        if (FileSystem.IsTableStyle(url))
                            folder.AppendFolder("TableStyles");
                        else
                            folder.AppendFolder("Stylesheets");
                    }
                    else if (url.HasExtensionIn(FileExtensions.PageLayout))
                    {
                        folder.AppendFolder("PageLayouts");
                    }
                    else if (url.HasExtensionIn(FileExtensions.Snippet))
                    {
                        folder.AppendFolder("Snippets");
                    }
                    else if (url.HasExtensionIn(FileExtensions.Audio))
                    {
                        folder.AppendFolder("Sounds");
                    }

                    saveRel = folder.AddFile(url.Name);
                    relFolder = saveRel.ToFolder();
                    // Only a generated location may be renamed on a name clash below.
                    newRelFolder = true;
                }
            }

            if (isIn)
            {
                saveRel = url.ToRelative(sourceUrl);
            }

            var partUri = PackUriHelper.CreatePartUri(new System.Uri(saveRel.ToString(), System.UriKind.Relative));

            // For mczip urls and files inside the source folder, an existing part is the file
            // itself, so its location is returned without copying.
            if ((url.Scheme == "mczip" || isIn) && this.mPackage.PartExists(partUri))
            {
                return saveRel;
            }

            if (newRelFolder)
            {
                // Example: when Resources/Images/logo.png exists, the loop tries the name logo1
                // with the same extension, then logo2, until the part URI is free.
                int minindex = 1;
                while (this.mPackage.PartExists(partUri))
                {
                    saveRel = relFolder.AddFile(url.NameWithoutExtension + minindex, url.Extension);
                    partUri = PackUriHelper.CreatePartUri(new System.Uri(saveRel.ToString(), System.UriKind.Relative));
                    ++minindex;
                }
            }
            else if (this.mPackage.PartExists(partUri))
            {
                // A kept relative path that is already taken is not renamed; null tells the caller
                // that nothing was written.
                return null;
            }

            // The "data/data" type lets ExtractTo and CollectFiles find the resource later.
            var part = this.mPackage.CreatePart(partUri, "data/data", CompressionOption.Maximum);

            using (System.IO.Stream s = part.GetStream())
            {
                // A given stream is copied from its current position; without one, the file is
                // read from its url.
                if (urlstream != null)
                {
                    FileSystem.Shared.CopyToStream(urlstream, s);
                }
                else
                {
                    FileSystem.Shared.CopyToStream(url, s);
                }
            }
            this.mPackage.CreateRelationship(part.Uri, TargetMode.Internal, cmPackageRelationshipType);

            // The key is stored only after the part is written, so a failed copy leaves no map
            // entry.
            this.mResourceMap[key] = saveRel;

            return saveRel;
        }

        public IFilePackageInfoDocument GetInfoDocument()
        {
            // The document is created once and cached; later calls return the same object even
            // after the part changes.
            if (this.mInfoDocument != null) return this.mInfoDocument;

            this.mInfoDocument = new FilePackageInfoDocument();
            // The document's source url points at "_Meta.xml" inside this package, and it is
            // loaded only when that part exists, so otherwise it starts empty.
            IUrl u = this.mSourceUrl.AddZipFile("_Meta.xml");
            this.mInfoDocument.SourceUrl = u;
            if (this.DoesFileExist(u))
                this.mInfoDocument.Load(this.GetStream(u));


            return this.mInfoDocument;
        }

        public void SetStream(
            IUrl url,
            Stream from)
        {
            url = url.ToPathOnly();
            IUrl rel = url;

            if (url.IsZipFile)
            {
                // The change time is keyed by the inner path, the same key GetLastWriteTime looks
                // up.
                rel = url.SplitPackageUrl(
                    out IUrl zipfolder);
            }

            // The source is always read from its start, whatever its current position. The part
            // must already exist; FileMode.Create truncates it, so the new content replaces all of
            // the old.
            from.Position = 0;

            // The stream comes from GetStream, so zip entries that are not parts are also written
            // through the archive fallback.
            using (System.IO.Stream to = this.GetStream(url, FileMode.Create, FileAccess.ReadWrite))
            {
                FileSystem.Shared.CopyToStream(from, to);
                // Recorded before the target stream is disposed, once the copy has finished.
                this.mChangeTimeMap[rel] = System.DateTime.Now;
            }
        }

        public void DeleteFile(
            IUrl url)
        {
            url = url.ToPathOnly();
            IUrl rel = url;

            // Zip-style urls are reduced to their inner path before the part URI is built.
            if (url.IsZipFile)
            {
                rel = url.SplitPackageUrl(
                    out IUrl zipFolder);
            }

            this.DeleteFile1(rel);
        }

        protected virtual void DeleteFile1(
            IUrl rel)
        {
            var uri = PackUriHelper.CreatePartUri(new System.Uri(rel.ToString(), System.UriKind.Relative));
            // An entry that is not a package part in a zip-type source is deleted from the archive
            // inside ZipPackage, reached through its non-public "_zipArchive" field and DeleteFile
            // method; any failure reaches the caller.
            if (!this.mPackage.PartExists(uri) && this.mSourceUrl.HasExtensionIn("zip;epub;zipt;epubt"))
            {
                var binding = BindingFlags.NonPublic | BindingFlags.Instance;
                try
                {
                    var archive = typeof(ZipPackage).GetField("_zipArchive", binding).GetValue(this.mPackage);
                    archive.GetType().GetMethod("DeleteFile", binding).Invoke(archive, new Object[]{rel.ToString()});
                }
                catch (Exception) // old zip file
                {
                    throw;
                }
            }
            // Package.DeletePart throws no exception when the part does not exist, so this also
            // runs after the archive fallback.
            this.mPackage.DeletePart(
                uri);
            // The path is also removed from the info document's content list, which is saved right
            // away.
            if (this.InfoDocument != null && this.InfoDocument.ContentFiles.ContainsKey(rel))
            {
                this.InfoDocument.ContentFiles.Remove(rel);
                this.InfoDocument.Save();
            }
        }

        public MemoryStream MapFile(
            IUrl file)
        {
            // The returned stream holds a full copy of the file and is rewound to its start.
            // Callers must dispose it.
            MemoryStream re = new MemoryStream();
            using (var fileStream = this.GetStream(file))
            {
                FileSystem.Shared.CopyToStream(fileStream, re);
            }
            re.Position = 0;
            return re;
        }

        public Int64 GetByteSize(
            IUrl file)
        {
            // The size is found by copying the whole file into memory, so the cost grows with the
            // file's size.
            using (MemoryStream ms = this.MapFile(file))
            {
                return ms.Length;
            }
        }

        public Stream GetStream(
            IUrl url)
        {
            // Read-only access to an existing file; the caller disposes the returned stream.
            return this.GetStream(url, FileMode.Open, FileAccess.Read);
        }

        public Stream GetStream(
            IUrl url,
            FileMode mode,
            FileAccess access)
        {
            url = url.ToPathOnly();
            IUrl rel = url;

            if (url.IsZipFile)
            {
                rel = url.SplitPackageUrl(
                    out IUrl zipFolder);
            }

            var uri = PackUriHelper.CreatePartUri(new System.Uri(rel.ToString(), System.UriKind.Relative));
            // Entries that are not package parts in a zip, epub, zipt or epubt source are opened
            // through the non-public GetFile and GetStream members of the archive inside
            // ZipPackage, with the given mode and access.
            if (!this.mPackage.PartExists(uri) && this.mSourceUrl.HasExtensionIn("zip;epub;zipt;epubt"))
            {
                var binding = BindingFlags.NonPublic | BindingFlags.Instance;
                try
                {
                    var archive = typeof(ZipPackage).GetField("_zipArchive", binding).GetValue(this.mPackage);
                    // The lookup uses the same split relative path as the part lookup.
                    var zipFile = archive.GetType().GetMethod("GetFile", binding).Invoke(archive, new Object[]{rel.ToString()});
                    Stream s = (Stream)zipFile.GetType().GetMethod("GetStream", binding).Invoke(zipFile, new Object[]{mode, access});
                    // Rewound so callers always read from the start; this needs a seekable stream.
                    s.Position = 0;
                    return s;
                }
                catch (Exception) // old zip package
                {
                    throw;
                }
            }
            else
            {
                // Package.GetPart throws when no part has this URI, so a missing file ends here
                // with an exception.
                Stream s = this.mPackage.GetPart(uri).GetStream(mode, access);
                s.Position = 0;
                return s;
            }
        }

        public Boolean DoesFileExist(
            IUrl url)
        {
            IUrl path = url.ToPathOnly();
            IUrl rel = path;

            // Empty paths, paths that split to null and a package with no open Package all give
            // false rather than an exception.
            if (path == null || path.IsEmpty) return false;
            if (path.IsZipFile)
            {
                rel = path.SplitPackageUrl(
                    out IUrl zipFolder);
            }

            if (rel == null) return false;

            var uri = PackUriHelper.CreatePartUri(new System.Uri(rel.ToString(), System.UriKind.Relative));

            if (this.mPackage == null) return false;

            // For zip-type sources, entries that are not parts are looked up in the inner archive;
            // any failure there counts as not existing.
            if (!this.mPackage.PartExists(uri) && this.mSourceUrl.HasExtensionIn("zip;epub;zipt;epubt"))
            {
                var binding = BindingFlags.NonPublic | BindingFlags.Instance;
                try
                {
                    var archive = typeof(ZipPackage).GetField("_zipArchive", binding).GetValue(this.mPackage);
                    var ret = archive.GetType().GetMethod("FileExists", binding).Invoke(archive, new Object[] { rel.ToString() });
                    // Value.GetBooleanValue turns the result into a Boolean, with false as its
                    // default.
                    return Value.GetBooleanValue(ret, false);
                }
                catch (Exception) // old zip package
                {
                    return false;
                }
            }
            else
            {
                return this.mPackage.PartExists(uri);
            }
        }

        public DateTime GetLastWriteTime(
            IUrl url)
        {
            url = url.ToPathOnly();
            IUrl rel = url;

            if (url.IsZipFile)
            {
                rel = url.SplitPackageUrl(
                    out IUrl zipFolder);
            }

            // An unusable zip path reports DateTime.MinValue.
            if (rel == null) return DateTime.MinValue;

            // Example: a file written by AddFile1 at 10:00 in this session reports 10:00, while an
            // untouched file reports the package file's write time.
            if (this.mChangeTimeMap.ContainsKey(rel))
            {
                return this.mChangeTimeMap[rel];
            }

            return this.mSourceUrl.TryGetLastWriteTime();
        }

        public void AcceptFile(
            IUrl url)
        {
            url = url.ToPathOnly();
            IUrl rel = url;

            if (url.IsZipFile)
            {
                rel = url.SplitPackageUrl(
                    out IUrl zipFolder);
            }

            // Paths are accepted in the same split form that DeleteFile and SetStream use as keys.
            this.AcceptRelativeFile(rel);
        }

        private void AcceptRelativeFile(
            IUrl rel)
        {
            // Only packages with a "_Meta.xml" part record accepted files; the info document is
            // saved after each addition.
            if (this.InfoDocument != null)
            {
                this.InfoDocument.AcceptedFiles.AddUnique(rel as Url);
                this.InfoDocument.Save();
            }
        }

        public void ExtractTo(
            IUrl url,
            DeleteOldAction resourceAction)
        {
            // With no start file given, "_Root.htm" from the package is written to the target.
            this.ExtractTo(
                new Url("_Root.htm"),
                url,
                resourceAction);
        }

        public void ExtractTo(
            IUrl from,
            IUrl to,
            DeleteOldAction resourceAction)
        {
            // The start file replaces any existing file at the target, whatever resourceAction
            // says.
            FileSystem.Shared.CreateDirectory(to.ToFolder());
            using (Stream s = this.GetStream(from))
            {
                if (to.DoesFileExist())
                    FileSystem.Shared.DeleteFile(to);
                FileSystem.Shared.WriteToDisk(s, to);
            }

            foreach (var part in this.mPackage.GetParts())
            {
                // Only "data/data" parts are extracted, which leaves out relationship parts and
                // parts added with their own content type.
                if (part.ContentType != "data/data")
                {
                    continue;
                }
                Url s = new Url(part.Uri.ToString());
                // Each part URI is resolved against the target's folder, so the package layout is
                // rebuilt beside the extracted start file.
                s.Resolve(to.ToFolder(), to, null);

                if (s.DoesFileExist())
                {
                    // Skip keeps the existing file, Overwrite deletes it first, and any other
                    // value goes to WriteToDisk without the deletion.
                    if (resourceAction == DeleteOldAction.Skip)
                    {
                        continue;
                    }
                    if (resourceAction == DeleteOldAction.Overwrite)
                    {
                        FileSystem.Shared.DeleteFile(s);
                    }
                }
                FileSystem.Shared.CreateDirectory(s.ToFolder());
                using (Stream pstream = part.GetStream())
                {
                    FileSystem.Shared.WriteToDisk(pstream, s);
                }
            }
        }

        public void ExtractFile(IUrl from, IUrl to)
        {
            // Unlike ExtractTo, only the one file is written and no resources follow it.
            FileSystem.Shared.CreateDirectory(to.ToFolder());
            using (Stream s = this.GetStream(from))
            {
                if (to.DoesFileExist())
                    FileSystem.Shared.DeleteFile(to);
                FileSystem.Shared.WriteToDisk(s, to);
            }
        }

        public UrlList CollectFiles(
            IUrl argfolder,
            String patterns)
        {
            UrlList re = new UrlList();
            // The wildcard patterns become regular expressions matched against file names only,
            // not against folders.
            var regs = StringHelpers.GetRegexListFromWildcards(patterns);
            this.CollectFiles(
                argfolder,
                re,
                regs);
            return re;
        }

        protected virtual void CollectFiles(
            IUrl argfolder,
            UrlList urls,
            List<System.Text.RegularExpressions.Regex> regs)
        {
            // A package closed by CloseInternal is reopened with the last Load or Create settings
            // before it is listed.
            if (this.mPackage == null)
                this.ReopenInternal();

            var parts = this.mPackage.GetParts();

            // Zip-type sources are listed from the inner archive's ZipFileInfoDictionary, so every
            // entry is seen whatever its content type; if the reflection fails, nothing is added.
            if (this.mSourceUrl.HasExtensionIn("zip;epub;zipt;epubt"))
            {
                var binding = BindingFlags.NonPublic | BindingFlags.Instance;
                try
                {
                    var archive = typeof(ZipPackage).GetField("_zipArchive", binding).GetValue(this.mPackage);
                    var hash = (Hashtable)archive.GetType().GetProperty("ZipFileInfoDictionary", binding).GetValue(archive, null);
                    foreach (var key in hash.Keys)
                    {
                        Url fileurl = new Url((String)key);
                        // An empty or null folder lists everything; otherwise the folder must be a
                        // prefix of the entry's path.
                        if (argfolder != null && !argfolder.IsEmpty && !argfolder.IsPrefixOf(fileurl))
                            continue;
                        if (!this.Matches(fileurl.Name, regs))
                            continue;
                        Url url = new Url(this.SourceUrl, fileurl);
                        // Returned urls use the "mczip" scheme, which AddResourceFile treats as
                        // already stored when the part exists.
                        url.Scheme = "mczip";
                        urls.Add(url);
                    }
                }
                catch (Exception) // old zip file
                {
                }
            }
            else
            {
                foreach (var part in parts)
                {
                    if (part.ContentType != "data/data")
                    {
                        continue;
                    }
                    Url fileurl = new Url(part.Uri.ToString());
                    // Part URIs are resolved against the package's folder and made relative to it
                    // again before the folder filter and name match.
                    fileurl.Resolve(this.BaseUrl, this.SourceUrl, null);
                    fileurl = fileurl.ToRelative(this.BaseUrl);
                    if (argfolder != null && !argfolder.IsEmpty && !argfolder.IsPrefixOf(fileurl))
                        continue;
                    if (!this.Matches(fileurl.Name, regs))
                        continue;
                    Url url = new Url(this.SourceUrl, fileurl);
                    url.Scheme = "mczip";
                    urls.Add(url);
                }
            }
        }

        private Boolean Matches(
            String src,
            List<System.Text.RegularExpressions.Regex> regs)
        {
            // A null list matches every name, while an empty list matches none.
            if (regs == null)
                return true;
            foreach (var reg in regs)
            {
                if (reg.IsMatch(src))
                    return true;
            }
            return false;
        }
    }
}
