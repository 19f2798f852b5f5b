using System;
using System.Collections.Generic;
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit.Tests
{
    /// <summary>
    /// A new folder for one test, deleted afterwards.
    /// </summary>
    public sealed class Folder : IDisposable
    {
        public readonly String Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fpk-" + Guid.NewGuid().ToString("N"));

        public Folder()
        {
            Directory.CreateDirectory(this.Root);
        }

        public String Path(String rel)
        {
            return System.IO.Path.Combine(this.Root, rel);
        }

        public IUrl Url(String rel)
        {
            return new Url(this.Path(rel));
        }

        public IUrl Write(String rel, String text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.Path(rel)));
            File.WriteAllText(this.Path(rel), text);
            return this.Url(rel);
        }

        public void Dispose()
        {
            foreach (String file in Directory.GetFiles(this.Root, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(this.Root, true);
        }
    }

    /// <summary>
    /// A context that keeps its log lines and progress, for a test to read.
    /// </summary>
    public class CountingContext : ExecContext
    {
        public readonly List<String> Lines = new List<String>();

        public int Progress2
        {
            get { return this.mProgress2; }
        }

        public int Maximum2
        {
            get { return this.mProgress2Maximum; }
        }

        public override void LogStandard(String format, params Object[] args)
        {
            this.Lines.Add(String.Format(format, args));
        }
    }
}
