using System;
using System.Collections.Generic;

namespace TELTATRO.CoreKit
{
    public class UrlList : List<Url>
    {
        /// <summary>
        /// Adds the url unless an equal one is listed already.
        /// </summary>
        public void AddUnique(Url url)
        {
            if (!this.Contains(url))
                this.Add(url);
        }
    }

    public class StringList : List<String>
    {
    }

    /// <summary>
    /// Named values that a caller hands to an operation (Editor.SaveToFileArchive).
    /// </summary>
    public class PropertyBag : Dictionary<String, Object>
    {
    }
}
