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
    /// Tests that each get a new folder.
    /// </summary>
    public abstract class FolderTests : IDisposable
    {
        protected readonly Folder mDir = new Folder();

        public void Dispose()
        {
            this.mDir.Dispose();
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

namespace TELTATRO.FilePackageKit.Tests
{
    using System.Linq;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// Answers the windows that a call brings up, as a user would: a timer hands the newest open
    /// window to each step in turn; a step gives back what to do with it, or null to wait.
    /// </summary>
    public static class User
    {
        public static T Drive<T>(Func<T> call, params Func<Form, Action>[] steps)
        {
            int next = 0;
            DateTime end = DateTime.Now.AddMinutes(1);
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    FormCollection forms = Application.OpenForms;
                    if (DateTime.Now > end && forms.Count > 0)
                        forms[forms.Count - 1].Close();
                    Action action = next < steps.Length && forms.Count > 0 ? steps[next](forms[forms.Count - 1]) : null;
                    if (action != null)
                    {
                        // later, from the window's own loop: a window that the action opens
                        // must not keep the timer in this handler
                        next++;
                        forms[forms.Count - 1].BeginInvoke(action);
                    }
                };
                timer.Start();
                T result = call();
                Assert.Equal(steps.Length, next);
                return result;
            }
        }

        /// <summary>
        /// Clicks the enabled button of that name or text, once the window is a T.
        /// </summary>
        public static Func<Form, Action> Click<T>(String button) where T : Form
        {
            return form => !(form is T) ? null : Button(form, button) is Button b && b.Enabled ? b.PerformClick : null;
        }

        /// <summary>
        /// Answers a message box with that button.
        /// </summary>
        public static Func<Form, Action> Answer(String button)
        {
            return form => form is TELTATRO.AppKit.Dialog ? null : Button(form, button) is Button b ? b.PerformClick : null;
        }

        public static Control Button(Form form, String nameOrText)
        {
            return form.Controls.Find(nameOrText, true).FirstOrDefault()
                ?? Descendants(form).FirstOrDefault(c => c is Button && c.Text.Replace("&", "") == nameOrText);
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in Descendants(c))
                    yield return d;
            }
        }

        /// <summary>
        /// What a progress dialog shows once its task has ended.
        /// </summary>
        public class Finish
        {
            public String[] Log;
            public Boolean SaveLog;
        }

        /// <summary>
        /// Once the T's task has ended (Cancel has become Close), keeps its Output page and whether
        /// Save Log is enabled.
        /// </summary>
        public static Func<Form, Action> Finished<T>(Finish into) where T : Form
        {
            return form => form is T && Button(form, "mCancel").Text == "Close"
                ? (Action)(() => { into.Log = Log(form, "Output"); into.SaveLog = Button(form, "mSaveLog").Enabled; }) : null;
        }

        /// <summary>
        /// The lines of a progress dialog's log page.
        /// </summary>
        public static String[] Log(Form form, String page)
        {
            TabControl log = (TabControl)form.Controls.Find("mOutputBox", true)[0];
            return ((ListBox)log.TabPages[page].Controls[0]).Items.Cast<String>().ToArray();
        }
    }
}

namespace TELTATRO.FilePackageKit.Tests
{
    using TELTATRO.AppKit;

    /// <summary>
    /// The calling application's part in a test: an editor whose document is one file.
    /// </summary>
    public class TestEditor : Editor
    {
        public IUrl Document;
        public IUrl Opened;
        public ExecContext SavedWith;

        public override Editor RootEditor
        {
            get { return this; }
        }

        public override void SaveToFileArchive(IUrl url, PropertyBag bag)
        {
            this.SavedWith = this.ExecContext;
            FilePackage package = new FilePackage();
            package.Create(url);
            package.AddFile(new Url(this.Document.Name), File.ReadAllBytes(this.Document.ToFileSystemPath()));
            this.ExecContext.LogStandard("Saved {0}", url.Name);
            package.Close();
        }

        public override void OpenContainedEditor(IUrl url)
        {
            this.Opened = url;
        }
    }
}
