using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// A package of files (FilePackageKit's FilePackage).
    /// </summary>
    public interface IFilePackage
    {
        Boolean DoesFileExist(IUrl url);
        Stream GetStream(IUrl url);
        void SetStream(IUrl url, Stream from);
        void AddFile(IUrl url, Stream mem);
    }

    /// <summary>
    /// The info document (_Meta.xml) of a package.
    /// </summary>
    public interface IFilePackageInfoDocument
    {
        Dictionary<IUrl, int> ContentFiles { get; }
        UrlList BaggageFiles { get; }
        UrlList AcceptedFiles { get; }
        void Save();
    }

    /// <summary>
    /// Keeps packages open by path, each with an open count.
    /// </summary>
    public interface IFilePackageManager
    {
        IFilePackage CreatePackage(IUrl package);
        IFilePackage CreateMemoryPackage(IUrl package);
        IFilePackage OpenPackage(IUrl package);
        IFilePackage GetPackage(IUrl package);
        void ClosePackage(IUrl package);
    }

    public interface IFilePackageCreator
    {
        IUrl SourceUrl { get; set; }
        String PackageFileType { get; set; }
        String PackageExtension { get; set; }
        Boolean RunDialog(Control refw);
    }

    public interface IFilePackageUnpacker
    {
        IUrl SourceUrl { get; set; }
        Boolean RunDialog(Editor e);
    }

    public interface IFileArchiveCreator
    {
        Boolean RunDialog(Editor e, IUrl url);
    }
}
