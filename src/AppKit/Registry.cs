/*
 * Keeps one section's settings in a text file named after Section, under the user's application
 * data folder. Every read opens the file afresh and every Set rewrites it whole, so nothing is
 * cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// Stored settings of one section (a dialog, or all of them), kept from one run to the next in
    /// the user's application data folder, one "name=value" a line.
    /// </summary>
    public class Registry
    {
        /// <summary>
        /// Until Section is set, settings go to the shared file.
        /// </summary>
        private String mSection = "Shared";

        public String Section
        {
            get { return this.mSection; }
            set { this.mSection = value; }
        }

        private String FilePath
        {
            get
            {
                String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // For Section "ExportDialog", this gives
                // ApplicationData\TELTATRO\Registry\ExportDialog.txt.
                return Path.Combine(Path.Combine(Path.Combine(folder, "TELTATRO"), "Registry"), this.mSection + ".txt");
            }
        }

        private Dictionary<String, String> Read()
        {
            Dictionary<String, String> values = new Dictionary<String, String>();
            if (File.Exists(this.FilePath))
            {
                foreach (String line in File.ReadAllLines(this.FilePath))
                {
                    int eq = line.IndexOf('=');
                    // A line is split at its first '=', so "a=b=c" stores "b=c" under "a". Lines
                    // with no '=', or that start with one, are skipped, and a later duplicate name
                    // replaces an earlier one.
                    if (eq > 0)
                        values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return values;
        }

        public void Set(String name, Object value)
        {
            Dictionary<String, String> values = this.Read();
            // Invariant culture keeps numbers written the same way whatever the user's locale.
            values[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            List<String> lines = new List<String>();
            foreach (KeyValuePair<String, String> pair in values)
                lines.Add(pair.Key + "=" + pair.Value);
            // The folder may not exist before the first Set.
            Directory.CreateDirectory(Path.GetDirectoryName(this.FilePath));
            File.WriteAllLines(this.FilePath, lines.ToArray());
        }

        public String GetString(String name, String defaultValue)
        {
            String value;
            // A missing file or a missing name both give defaultValue.
            return this.Read().TryGetValue(name, out value) ? value : defaultValue;
        }
    }
}
