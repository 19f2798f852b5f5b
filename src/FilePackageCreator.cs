/*
 * Builds a package file from a source document's folder. Callers set SourceUrl, PackageExtension,
 * and optionally RootFolders, the exclude pattern and the CopyFiles/MoveFiles maps. They then call
 * a CreatePackage overload, CreateTemporaryPackage or RunDialog. The CreatePackage overloads first
 * copy or move the mapped files inside the source folder. Run then collects folders and files and
 * adds them to a new FilePackage written at TargetUrl. Run reports progress and checks for aborts
 * through ExecContext, so the entry methods set TargetUrl and the dialogs or the caller supply
 * ExecContext before Run executes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;

namespace TELTATRO.FilePackageKit
{
	public class FilePackageCreator	: Controller, IFilePackageCreator
	{
		public FilePackageCreator()
		{
		}

		internal IUrl mSourceUrl;
		internal IUrl mTargetUrl;
		internal IUrl mOriginalUrl;
		internal FilePackage mFilePackage;
		private bool mIncludeHiddenFiles;
		private FilePackage mPackage;
		private string mPackageFileType;
		private string mPackageExtension;
		private string mExcludeFilesPattern;

		// additional files not residing exclusively in the basefolder
		private StringList mRootFolders = new StringList();

		private Dictionary<IUrl, IUrl> mCopyFiles = new Dictionary<IUrl, IUrl>();
		private Dictionary<IUrl, IUrl> mMoveFiles = new Dictionary<IUrl, IUrl>();

		public string ExcludeFilesPattern
		{
			get { return mExcludeFilesPattern; }
			set { mExcludeFilesPattern = value; }
		}

		public string PackageFileType
		{
			get { return mPackageFileType; }
			set { mPackageFileType = value; }
		}

		public string PackageExtension
		{
			get { return mPackageExtension; }
			set { mPackageExtension = value; }
		}

		// returns source with file trimmed ->use in fp.Extract
		public IUrl BaseUrl
		{
			// Yields the folder holding SourceUrl, or null while SourceUrl is unset. Run uses it
			// as the package's reference folder and as the root for collecting folders.
			get { if (mSourceUrl == null)
				return null;
				else
					return mSourceUrl.ToFolder(); }
		}

		public FilePackage FilePackage
		{
			get { return mFilePackage; }
			set { mFilePackage = value; }
		}

		public bool IncludeHiddenFiles
		{
			get { return mIncludeHiddenFiles; }
			set { mIncludeHiddenFiles = value; }
		}

		public FilePackage Package
		{
			get { return mPackage; }
		}

		public StringList RootFolders
		{
			get { return mRootFolders; }
			set { mRootFolders = value; }
		}

		public IUrl SourceUrl
		{
			get { return mSourceUrl; }
			set { mSourceUrl = value; }
		}

		public IUrl OriginalUrl
		{
			get { return mOriginalUrl; }
			set { mOriginalUrl = value; }
		}

		public IUrl TargetUrl
		{
			get { return mTargetUrl; }
			set { mTargetUrl = value; }
		}

		public Dictionary<IUrl, IUrl> CopyFiles
		{
			get { return mCopyFiles; }
		}

		public Dictionary<IUrl, IUrl> MoveFiles
		{
			get { return mMoveFiles; }
		}

		public bool RunDialog(Control refw)
		{
			using (CreatePackageDialog dlg = new CreatePackageDialog())
			{
				dlg.FilePackageCreator = this;
				// The dialog copies and moves the files once the user has confirmed the target,
				// so nothing is relocated when it is cancelled.
				return (dlg.Run(refw) != DialogResult.Cancel);
			}
		}

		/// <summary>
		/// Resolves both the key and the value of each entry against the source folder. An entry is
		/// skipped when its source is missing or its target already exists, so nothing is
		/// overwritten and a second pass changes nothing. SourceUrl must be set.
		/// </summary>
		protected internal void PreProcessFiles(Dictionary<IUrl, IUrl> files, bool copying)
		{
			foreach (var item in files)
			{
				IUrl sourceFolder = this.SourceUrl.ToFolder();
				IUrl source = new Url(sourceFolder, item.Key);
				IUrl target = new Url(sourceFolder, item.Value);

				if (source.DoesFileExist() && !target.DoesFileExist())
				{
					// The target's folder is created first so that nested target paths can be
					// written.
					FileSystem.Shared.CreateDirectory(target.ToFolder());

					if (copying)
						FileSystem.Shared.CopyFile(source, target);
					else
						FileSystem.Shared.MoveFile(source, target);
				}
			}
		}

		public IUrl CreateTemporaryPackage(Control refw)
		{
			// Starts from a generated temporary file, then tries the same folder with the source's
			// file name. For example, a source named report would give a file named report beside
			// the temporary one. That name is used only if no file exists there yet.
			IUrl temporaryUrl = Url.GenerateTemporary(PackageExtension);
			this.TargetUrl = temporaryUrl;

			// if targetUrl not existent, use this under protest
			var tentativeUrl = temporaryUrl.ToUrl();
			tentativeUrl.SetFileName(SourceUrl.GetFileName());

			if (!tentativeUrl.DoesFileExist())
				this.TargetUrl = tentativeUrl;

			using (CreatePackageProgressDialog dlg = new CreatePackageProgressDialog())
			{
				dlg.FilePackageCreator = this;

				// A cancelled dialog yields null instead of a target.
				return (dlg.Run(refw) != DialogResult.Cancel)
					? this.TargetUrl : null;
			}
		}

		public bool CreatePackage(IUrl targetUrl, Control refw)
		{
			this.TargetUrl = targetUrl;

			// File relocation runs only when at least one map has entries. It runs as the dialog's
			// background job, and any result other than OK returns false before packaging starts.
			if ((mCopyFiles != null && mCopyFiles.Count > 0)
				|| (mMoveFiles != null && mMoveFiles.Count > 0))
			{
				using (ThreadProgressDialog tpDlg = new ThreadProgressDialog())
				{
					tpDlg.InitLocalizedStrings();
					tpDlg.Text = LocalizedStrings.Get(49, "Processing Files...");
					tpDlg.DelayVisibility = true;
					tpDlg.BackgroundJob += delegate(object sender, EventArgs e)
						{
							PreProcessFiles(mCopyFiles, true);
							PreProcessFiles(mMoveFiles, false);
						};

					if (tpDlg.Run(refw) != DialogResult.OK)
						return false;
				}
			}

			using (CreatePackageProgressDialog dlg = new CreatePackageProgressDialog())
			{
				dlg.FilePackageCreator = this;

				return (dlg.Run(refw) != DialogResult.Cancel);
			}
		}

		public bool CreatePackage(IUrl targetUrl, ExecContext exec)
		{
			this.TargetUrl = targetUrl;

			if ((mCopyFiles != null && mCopyFiles.Count > 0)
				|| (mMoveFiles != null && mMoveFiles.Count > 0))
			{
				// Unlike the dialog overload, this relocation runs on the calling thread, outside
				// the try below.
				PreProcessFiles(mCopyFiles, true);
				PreProcessFiles(mMoveFiles, false);
			}

			// Failures in Run are stored on ExecContext and reported as false instead of being
			// thrown.
			try
			{
				this.ExecContext = exec;
				this.Run();
				return true;
			}
			catch (System.Exception x)
			{
				if (this.ExecContext != null)
					this.ExecContext.LastException = x;

				return false;
			}
		}

		public void Run()
		{
			// The package is created at TargetUrl before the try, so it is already open by the
			// time the catch can close it.
			mPackage = new FilePackage();
			mPackage.ReferenceFolder = this.BaseUrl;
			mPackage.Create(mTargetUrl);
			try
			{
				UrlList folders = new UrlList();
				FileSystem fs = new FileSystem();
				fs.SetExcludeFilter("*.scc");
				fs.SetExcludeFilter2(mExcludeFilesPattern);
				fs.ExecContext = this.ExecContext;

				// if no additional root folders provided, just use the basefolder
				if (mRootFolders.Count == 0)
				{
					// Without root folders, only the base folder's direct subfolders are gathered.
					// For arp packages the base folder itself is appended so that its own files
					// are packaged too.
					folders = fs.CollectFolders(BaseUrl, "*", FileTreeOperation.Level1);
					// include BaseUrl root (*.arp), otherwise will lead to not found file error later on
					if (PackageExtension == "arp")
						folders.Add((Url)BaseUrl);
				}
				else
				{
					foreach (string sub in mRootFolders)
					{
						// Each root folder name is resolved as a subfolder of BaseUrl.
						folders.Add(BaseUrl.AddFolder(sub).ToUrl());
					}
				}

				// The extra step beyond the folder count is the closing step counted at the end.
				this.ExecContext.SetProgress(0, folders.Count + 1);
				int count = 0;

				foreach (Url folder in folders)
				{
					this.ExecContext.ThrowOnAborted();
					this.ExecContext.LogStandard(LocalizedStrings.Get(45, "Collecting files in {0}..."), folder.Name);
					UrlList files = fs.CollectFiles(folder, "*", FileTreeOperation.Level0);

					// add file for packaging if only 1 root folder provided -> file package
					if (count == 0 && PackageExtension != "arp")
						files.Add(SourceUrl.ToUrl());

					count++;
					this.ExecContext.SetProgress2(0, files.Count);
				
					foreach (Url file in files)
					{
						// Hidden files are skipped unless IncludeHiddenFiles is set. For example,
						// three files with one hidden yield two additions.
						if (mIncludeHiddenFiles || !fs.IsHidden(file))
						{
							this.ExecContext.LogStandard(LocalizedStrings.Get(46, "Packaging {0}..."), file.Name);
							mPackage.AddFile(file);
							this.ExecContext.IncProgress2(1);
						}
					}
				
					this.ExecContext.IncProgress(1);
				}

				// with no folder beside it, the document is packaged alone
				if (count == 0 && PackageExtension != "arp")
				{
					this.ExecContext.LogStandard(LocalizedStrings.Get(46, "Packaging {0}..."), SourceUrl.Name);
					mPackage.AddFile(SourceUrl);
				}
			
				this.ExecContext.LogStandard(LocalizedStrings.Get(47, "Closing package {0}..."), mTargetUrl.Name);
				mPackage.Close();
				this.ExecContext.IncProgress(1);
			}
			catch
			{
				// after a failure or an abort the package is closed too, so its file is not held open
				mPackage.Close();
				// Rethrowing lets CreatePackage record the exception after the package has been
				// closed.
				throw;
			}
		}
	}
}
