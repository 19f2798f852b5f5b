using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// What FilePackage.ExtractTo does with a file that is already there.
    /// </summary>
    public enum DeleteOldAction
    {
        Skip,
        Overwrite
    }

    /// <summary>
    /// The extensions of each kind of file, as "ext;ext" lists for IUrl.HasExtensionIn.
    /// </summary>
    public static class FileExtensions
    {
        public const String ReviewPackage = "flrev;flrevt";
        public const String Multimedia = "swf;flv;mp4;m4v;avi;wmv;mov;mpg;mpeg;webm";
        public const String Image = "png;jpg;jpeg;gif;bmp;tif;tiff;svg;ico;emf;wmf";
        public const String StyleSheet = "css";
        public const String PageLayout = "flpgl";
        public const String Snippet = "flsnp";
        public const String Audio = "mp3;wav;ogg;wma;m4a;aac";
    }

    public static class StringHelpers
    {
        /// <summary>
        /// One case-insensitive expression for each wildcard of a list such as "*.txt;*.xml";
        /// null for no list at all, which matches every name.
        /// </summary>
        public static List<Regex> GetRegexListFromWildcards(String wildcards)
        {
            if (String.IsNullOrEmpty(wildcards))
                return null;
            List<Regex> re = new List<Regex>();
            foreach (String wildcard in wildcards.Split(';'))
            {
                if (wildcard.Trim() == "")
                    continue;
                String pattern = Regex.Escape(wildcard.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".");
                re.Add(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase));
            }
            return re;
        }
    }

    public static class Value
    {
        /// <summary>
        /// The value where it is a boolean; otherwise defaultValue.
        /// </summary>
        public static Boolean GetBooleanValue(Object value, Boolean defaultValue)
        {
            return value is Boolean ? (Boolean)value : defaultValue;
        }
    }
}
