/*
 * Tracks open packages in two maps keyed by url, one for packages backed by a file path and one
 * for in-memory packages, and exposes a single shared instance that is registered with FileSystem.
 * Open and create calls reduce the url to its path with ToPathOnly, pick the package class through
 * AllocPackage, mark the package Global and raise its OpenCount. ClosePackage lowers the count,
 * and only when it reaches zero does it unregister and dispose the package, so every open or
 * create needs exactly one matching close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit
{
    public sealed class FilePackageManager : IFilePackageManager
    {
        private Dictionary<IUrl, FilePackage> mPackages = new Dictionary<IUrl, FilePackage>();
        private Dictionary<IUrl, FilePackage> mMemoryPackages = new Dictionary<IUrl, FilePackage>();

        internal static FilePackageManager Shared
        {
            get { return smShared; }
        }
        public static IFilePackageManager GetShared()
        {
            return FilePackageManager.smShared;
        }
        private static FilePackageManager smShared = new FilePackageManager();

        /// <summary>
        /// Urls inside an open package, such as its info document's, are read and written through
        /// the shared instance.
        /// </summary>
        static FilePackageManager()
        {
            // Static field initializers run before the static constructor body, so smShared is
            // already built when it is handed to FileSystem.
            FileSystem.PackageManager = smShared;
        }

        #region Package Management
        public FilePackageManager()
        {
        }
        /// <summary>
        /// Registers the new package by indexer assignment, so an entry already held under the same
        /// path is replaced in the map; the new package starts with OpenCount 1.
        /// </summary>
        public IFilePackage CreatePackage(IUrl package)
        {
            package = package.ToPathOnly();

            FilePackage p = this.AllocPackage(package);
            p.Create(package);

            this.mPackages[package] = p;
            p.Global = true;
            p.OpenCount++;

            return p;
        }

        /// <summary>
        /// Urls with the epub or epubt extension get their class from the EpubKit assembly, loaded
        /// by reflection from the app: url and built with its parameterless constructor. When that
        /// assembly file is absent, or for any other extension, a plain FilePackage is returned.
        /// The package is neither registered nor loaded here.
        /// </summary>
        public FilePackage AllocPackage(IUrl package)
        {
            package = package.ToPathOnly();

            FilePackage p = null;

            if (package.HasExtensionIn("epub;epubt"))
            {
                Url url = new Url("app:TELTATRO.EpubKit.dll");
                if (url.DoesFileExist())
                {
                    Assembly assembly = Assembly.LoadFrom(url.ToFileSystemPath());
                    p = (FilePackage)assembly.GetType("TELTATRO.EpubKit.EpubPackage").GetConstructor(new Type[0]).Invoke(new object[0]);
                }
            }

            if (p == null)
                p = new FilePackage();

            return p;
        }

        public IFilePackage CreateMemoryPackage(IUrl package)
        {
            package = package.ToPathOnly();

            FilePackage p = this.AllocPackage(package);
            p.CreateMemory(package);

            // Checked after CreateMemory, so the package already created is disposed before the
            // duplicate exception is thrown.
            if (this.mMemoryPackages.ContainsKey(p.SourceUrl))
            {
                p.Dispose();
                throw new Exception(String.Format(LocalizedStrings.Get(1, "Memory Package already open: {0}"), p.SourceUrl.ToString()));
            }
            this.mMemoryPackages[p.SourceUrl] = p;
            p.Global = true;
            p.OpenCount++;

            return p;
        }
        public void OpenMemoryPackage(IFilePackage p)
        {
            FilePackage tPackage = (FilePackage)p;

            // Registers a package the caller has already built, keyed by its SourceUrl; the same
            // duplicate check applies, but nothing is disposed when it fails.
            if (this.mMemoryPackages.ContainsKey(tPackage.SourceUrl))
                throw new Exception(String.Format(LocalizedStrings.Get(1, "Memory Package already open: {0}"), tPackage.SourceUrl.ToString()));
            this.mMemoryPackages[tPackage.SourceUrl] = tPackage;
            tPackage.Global = true;
            tPackage.OpenCount++;
        }

        public IFilePackage OpenPackage(IUrl package)
        {
            package = package.ToPathOnly();

            // A read-only location is opened for reading with shared reads; otherwise the package
            // is opened read-write with no sharing.
            if (FileSystem.Shared.IsReadOnly(package))
            {
                return this.OpenPackage(package, FileAccess.Read, FileShare.Read);
            }
            else
            {
                return this.OpenPackage(package, FileAccess.ReadWrite, FileShare.None);
            }
        }
        public IFilePackage OpenPackage(IUrl package, FileAccess access, FileShare share)
        {
            package = package.ToPathOnly();

            FilePackage p;
            // An already open package is returned as it is, whatever access is asked for now, and
            // only its count goes up; for example, opening twice gives OpenCount 2 and needs two
            // closes.
            if (this.mPackages.TryGetValue(package, out p))
            {
                p.OpenCount++;
                return p;
            }

            p = this.AllocPackage(package);
            p.Load(package, access, share);

            this.mPackages[package] = p;
            p.Global = true;
            p.OpenCount++;

            return p;
        }

        /// <summary>
        /// Looks only in the file-backed map and leaves OpenCount unchanged, so it returns null for
        /// memory packages.
        /// </summary>
        public IFilePackage GetPackage(IUrl package)
        {
            package = package.ToPathOnly();

            FilePackage p;
            if (this.mPackages.TryGetValue(package, out p))
                return p;
            return null;
        }

        /// <summary>
        /// Removal looks up SourceUrl and checks the memory map first, so a file package is found
        /// only if its SourceUrl equals the path it was registered under. If neither map holds it,
        /// the exception is thrown after Global and OpenCount have already been changed.
        /// </summary>
        public void ClosePackage(FilePackage package)
        {
            package.OpenCount--;
            if (package.OpenCount > 0)
                return;

            package.Global = false;
            if (this.mMemoryPackages.ContainsKey(package.SourceUrl))
                this.mMemoryPackages.Remove(package.SourceUrl);
            else if (this.mPackages.ContainsKey(package.SourceUrl))
                this.mPackages.Remove(package.SourceUrl);
            else
                throw new Exception(LocalizedStrings.Get(44, "Close Package: Missing Package"));
            package.Dispose();
        }
        public void ClosePackage(IUrl package)
        {
            package = package.ToPathOnly();

            FilePackage p;
            if (!this.mPackages.TryGetValue(package, out p) && !this.mMemoryPackages.TryGetValue(package, out p))
                throw new ArgumentException(LocalizedStrings.Get(3, "Package not open: ") + package.ToFileSystemPath());
            this.ClosePackage(p);
        }
        #endregion
    }
}
