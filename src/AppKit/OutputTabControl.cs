using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// Where a dialog writes its log, page by page.
    /// </summary>
    public interface IOutputControl
    {
        void Log(String page, String text);
    }

    /// <summary>
    /// One page of a log: its entries, a line each.
    /// </summary>
    public class OutputPage : TabPage
    {
        private readonly ListBox mList = new ListBox();

        public OutputPage(String name)
            : base(name)
        {
            this.Name = name;
            this.mList.Dock = DockStyle.Fill;
            this.mList.HorizontalScrollbar = true;
            this.mList.IntegralHeight = false;
            this.Controls.Add(this.mList);
        }

        public int EntryCount
        {
            get { return this.mList.Items.Count; }
        }

        public void Add(String text)
        {
            foreach (String line in text.Split('\n'))
                this.mList.Items.Add(line.TrimEnd('\r'));
            this.mList.TopIndex = this.mList.Items.Count - 1;
        }

        internal IEnumerable<String> Entries
        {
            get
            {
                foreach (Object item in this.mList.Items)
                    yield return (String)item;
            }
        }
    }

    /// <summary>
    /// The log of a progress dialog: an Output page and an Errors page.
    /// </summary>
    public class OutputTabControl : TabControl, IOutputControl
    {
        private readonly OutputPage mOutputPage = new OutputPage("Output");
        private readonly OutputPage mErrorPage = new OutputPage("Errors");

        public OutputTabControl()
        {
            this.TabPages.Add(this.mOutputPage);
            this.TabPages.Add(this.mErrorPage);
        }

        public OutputPage ErrorPage
        {
            get { return this.mErrorPage; }
        }

        /// <summary>
        /// Adds the text to the page of that name (Errors, or else Output).
        /// </summary>
        public void Log(String page, String text)
        {
            (page == this.mErrorPage.Name ? this.mErrorPage : this.mOutputPage).Add(text);
        }

        public void WriteToFile(LogFile file)
        {
            foreach (OutputPage page in new OutputPage[] { this.mOutputPage, this.mErrorPage })
            {
                foreach (String entry in page.Entries)
                    file.AddEntry(page.Name, entry);
            }
        }
    }

    /// <summary>
    /// A log saved as a text file: its description and date, then the entries of each page.
    /// </summary>
    public class LogFile
    {
        private readonly List<String> mEntries = new List<String>();

        public static String Extension
        {
            get { return "log"; }
        }

        public DateTime Date { get; set; }

        public String Description { get; set; }

        public void AddEntry(String page, String text)
        {
            this.mEntries.Add(page + ": " + text);
        }

        /// <summary>
        /// Writes the file; where that fails, the user is told why.
        /// </summary>
        public Boolean TrySaveWithUI(IUrl url, UA ua)
        {
            try
            {
                FileSystem.Shared.CreateDirectory(url.ToFolder());
                List<String> lines = new List<String>();
                lines.Add(this.Description);
                lines.Add(this.Date.ToString("F"));
                lines.Add("");
                lines.AddRange(this.mEntries);
                File.WriteAllLines(url.ToFileSystemPath(), lines.ToArray());
                return true;
            }
            catch (Exception x)
            {
                ua.Format(x.Message);
                ua.ReportException();
                return false;
            }
        }
    }
}
