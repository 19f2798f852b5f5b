using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// Each type has its own string set, numbered by id. A translation is read from the file
    /// Strings/LANGUAGE/TYPENAME.txt beside the program (lines "id=text", \n for a line break);
    /// where none is had, the given text is the string.
    /// </summary>
    public class StringManager
    {
        private static readonly Dictionary<String, Dictionary<int, String>> smTables = new Dictionary<String, Dictionary<int, String>>();

        protected StringManager()
        {
        }

        public static String Get(Type type, int id, String s)
        {
            StringList langs = new StringList();
            langs.Add(CultureInfo.CurrentUICulture.Name);
            langs.Add(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            return StringManager.Get(langs, type, id, s);
        }

        /// <summary>
        /// The text in the first of langs that translates it.
        /// </summary>
        public static String Get(StringList langs, Type type, int id, String s)
        {
            foreach (String lang in langs)
            {
                String text;
                if (StringManager.GetTable(lang, type).TryGetValue(id, out text))
                    return text;
            }
            return s;
        }

        /// <summary>
        /// The text in the source language, which is the given text.
        /// </summary>
        public static String GetSL(Type type, int id, String s)
        {
            return s;
        }

        private static Dictionary<int, String> GetTable(String lang, Type type)
        {
            String key = lang + "/" + type.FullName;
            lock (smTables)
            {
                Dictionary<int, String> table;
                if (smTables.TryGetValue(key, out table))
                    return table;
                table = new Dictionary<int, String>();
                Url file = new Url("app:Strings/" + key + ".txt");
                if (lang != "" && file.DoesFileExist())
                {
                    foreach (String line in File.ReadAllLines(file.ToFileSystemPath()))
                    {
                        int eq = line.IndexOf('=');
                        int id;
                        if (eq > 0 && Int32.TryParse(line.Substring(0, eq), out id))
                            table[id] = line.Substring(eq + 1).Replace("\\n", "\n");
                    }
                }
                smTables[key] = table;
                return table;
            }
        }
    }
}
