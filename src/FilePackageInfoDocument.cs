/*
 * Keeps a package's description as an XML document whose root element carries metadata as
 * attributes, alongside in-memory collections of the package's content, baggage, added media,
 * resource and accepted files. The metadata properties read and write root attributes directly,
 * while the file collections live only in memory between a load and a save. Load parses the XML
 * and calls Cache to rebuild every collection from its section of the document. Save calls Uncache
 * to rewrite every section from the collections, then writes the document to SourceUrl. Edits made
 * straight to those sections through Document are therefore replaced on the next Save.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit
{
    public class FilePackageInfoDocument : IFilePackageInfoDocument
    {
        /// <summary>
        /// Where Save writes the document and what BaseUrl is derived from; set by Load(url) or by
        /// the SourceUrl setter.
        /// </summary>
        internal IUrl mSourceUrl = null;
        internal XmlDocument mDocument = null;

        /// <summary>
        /// Maps each content file to its comment count; it is written out as the Content section,
        /// with a CommentCount attribute on each file entry.
        /// </summary>
        internal Dictionary<IUrl, int> mContentFiles = new Dictionary<IUrl, int>();
        /// <summary>
        /// Each of the four lists below becomes its own section of File elements, each with a
        /// Source attribute, when the document is saved.
        /// </summary>
        internal UrlList mBaggageFiles = new UrlList();
        internal UrlList mAddedMediaFiles = new UrlList();
        internal UrlList mResourceFiles = new UrlList();
        internal UrlList mAcceptedFiles = new UrlList();

        #region constructors
        /// <summary>
        /// Starts with an empty root element so that Root, and every metadata accessor built on it,
        /// works before any Load.
        /// </summary>
        public FilePackageInfoDocument()
        {
            this.mDocument = new XmlDocument();
            this.mDocument.InnerXml = "<TorbeTraFilePackage/>";
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the live dictionary, so changes made through it are what the next Save writes
        /// out.
        /// </summary>
        public Dictionary<IUrl, int> ContentFiles
        {
            get { return this.mContentFiles; }
        }
        public UrlList BaggageFiles
        {
            get { return this.mBaggageFiles; }
        }
        public UrlList AddedMediaFiles
        {
            get { return this.mAddedMediaFiles; }
        }
        public UrlList ResourceFiles
        {
            get { return this.mResourceFiles; }
        }
        public UrlList AcceptedFiles
        {
            get { return this.mAcceptedFiles; }
        }
        public IUrl BaseUrl
        {
            get
            {
                // Null until SourceUrl is set by the caller or by Load(url), so callers must
                // handle a null base folder for unsaved documents.
                if (this.mSourceUrl == null)
                    return null;
                else
                    return this.mSourceUrl.ToFolder();
            }
        }
        public string Language
        {
            // Kept in the standard xml:lang attribute on the root element; null when that
            // attribute is absent.
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "xml:lang", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "xml:lang", value); }
        }
        #endregion

        #region persistence
        public IUrl SourceUrl
        {
            get { return this.mSourceUrl; }
            set { this.mSourceUrl = value; }
        }
        /// <summary>
        /// Replaces the whole document and then rebuilds the collections from it; anything added to
        /// the collections before this call is lost, because Cache clears each one first.
        /// </summary>
        public void Load(IUrl url)
        {
            this.mDocument = new XmlDocument();
            XmlDocumentWrapper.Load(this.mDocument, url);
            // Save writes back to where the document was loaded from.
            this.mSourceUrl = url;
            this.Cache();
        }
        /// <summary>
        /// Reads from a stream without changing SourceUrl; the current SourceUrl is passed to the
        /// loader as is, so set it beforehand if the document has a location.
        /// </summary>
        public void Load(Stream stream)
        {
            this.mDocument = new XmlDocument();
            XmlDocumentWrapper.Load(this.mDocument, this.mSourceUrl, stream);
            this.Cache();
        }
        /// <summary>
        /// Uncache must run first so that the saved XML reflects the current collections rather
        /// than whatever was last loaded.
        /// </summary>
        public void Save()
        {
            this.Uncache();
            XmlDocumentWrapper.Save(this.mDocument, this.mSourceUrl);
        }
        #endregion

        #region access: data
        /// <summary>
        /// The url is converted with ToUrl and added through AddUnique; added media and resource
        /// files go through the same conversion.
        /// </summary>
        public void AddBaggageFile(IUrl url)
        {
            this.mBaggageFiles.AddUnique(url.ToUrl());
        }
        /// <summary>
        /// Unlike the lists, content files are keyed by the url exactly as given, and a later call
        /// for the same key overwrites its count; for example, adding a file with 2 and then with 5
        /// leaves 5.
        /// </summary>
        public void AddContentFile(IUrl url, int commentCount)
        {
            if (this.mContentFiles.ContainsKey(url))
                this.mContentFiles[url] = commentCount;
            else
                this.mContentFiles.Add(url, commentCount);
        }
        public void AddNewMediaFile(IUrl url)
        {
            this.mAddedMediaFiles.AddUnique(url.ToUrl());
        }
        public void AddResourceFile(IUrl url)
        {
            this.mResourceFiles.AddUnique(url.ToUrl());
        }
        #endregion

        #region access: metadata
        public XmlDocument Document
        {
            get { return this.mDocument; }
        }
        /// <summary>
        /// The document element; because Load replaces the whole document, this always refers to
        /// the current one.
        /// </summary>
        public XmlNode Root
        {
            get { return this.mDocument.DocumentElement; }
        }
        /// <summary>
        /// Each metadata property from here on reads or writes one attribute on Root directly, so
        /// the value is in the XML at once and needs no Cache or Uncache step; a missing string
        /// attribute reads as null.
        /// </summary>
        public string ProgramTitle
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ProgramTitle", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ProgramTitle", value); }
        }
        public string ProgramVersion
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ProgramVersion", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ProgramVersion", value); }
        }
        public string ProductName
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ProductName", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ProductName", value); }
        }
        public string ProductVersion
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ProductVersion", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ProductVersion", value); }
        }
        public string Message
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Message", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "Message", value); }
        }
        public string Author
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Author", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "Author", value); }
        }
        /// <summary>
        /// Falls back to DateTime.MinValue when the attribute is not present.
        /// </summary>
        public DateTime ReturnDate
        {
            get { return XmlNodeWrapper.GetAttributeDateTime(this.Root, "ReturnDate", DateTime.MinValue); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "ReturnDate", value); }
        }
        public DateTime SendDate
        {
            get { return XmlNodeWrapper.GetAttributeDateTime(this.Root, "SendDate", DateTime.MinValue); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "SendDate", value); }
        }
        public string Reviewer
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Reviewer", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "Reviewer", value); }
        }
        public string ReviewerAddress
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ReviewerAddress", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ReviewerAddress", value); }
        }
        public string ReviewerMessage
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ReviewerMessage", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ReviewerMessage", value); }
        }
        public string OriginalPath
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "OriginalPath", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "OriginalPath", value); }
        }
        public string ReturnAddress
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ReturnAddress", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "ReturnAddress", value); }
        }
        public string SourceProject
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "SourceProject", null); }
            set { XmlNodeWrapper.SetAttributeString(this.Root, "SourceProject", value); }
        }
        /// <summary>
        /// The three category setters call SetAttribute rather than SetAttributeString, as do
        /// ConditionalExpression and VariableTarget.
        /// </summary>
        public string Category1
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Category1", null); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "Category1", value); }
        }
        public string Category2
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Category2", null); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "Category2", value); }
        }
        public string Category3
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "Category3", null); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "Category3", value); }
        }
        /// <summary>
        /// Defaults to an empty string rather than null, as does VariableTarget, unlike the other
        /// string attributes.
        /// </summary>
        public string ConditionalExpression
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "ConditionalExpression", string.Empty); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "ConditionalExpression", value); }
        }
        public string VariableTarget
        {
            get { return XmlNodeWrapper.GetAttributeString(this.Root, "VariableTarget", string.Empty); }
            set { XmlNodeWrapper.SetAttribute(this.Root, "VariableTarget", value); }
        }
        #endregion

        #region caching
        /// <summary>
        /// Writes each collection back into its own section under the root. Each section is
        /// obtained by name, emptied by clearing its InnerXml, and then filled with one File
        /// element per entry, holding the url text in Source. For example, ContentFiles holding one
        /// url with count 3 yields a Content section with a single File whose CommentCount is "3".
        /// Because sections are rewritten in full, removing an entry from a collection also removes
        /// it from the XML on the next Save.
        /// </summary>
        protected void Uncache()
        {
            XmlNode tBag = XmlNodeWrapper.AcquireChild(this.Root, "Baggage");
            // Clearing first keeps repeated saves from appending a second copy of entries that
            // were already written.
            tBag.InnerXml = "";
            foreach (Url url in this.mBaggageFiles)
            {
                XmlNode tChild = XmlNodeWrapper.AddChild(tBag, "File");
                XmlNodeWrapper.SetAttribute(tChild, "Source", url.ToString());
            }

            tBag = XmlNodeWrapper.AcquireChild(this.Root, "Content");
            tBag.InnerXml = "";
            foreach (KeyValuePair<IUrl, int> pair in this.mContentFiles)
            {
                XmlNode tChild = XmlNodeWrapper.AddChild(tBag, "File");
                XmlNodeWrapper.SetAttribute(tChild, "Source", pair.Key.ToString());
                // The count is stored as text and is read back with GetAttributeInt in Cache.
                XmlNodeWrapper.SetAttribute(tChild, "CommentCount", pair.Value.ToString());
            }

            tBag = XmlNodeWrapper.AcquireChild(this.Root, "AddedMedia");
            tBag.InnerXml = "";
            foreach (Url url in this.mAddedMediaFiles)
            {
                XmlNode tChild = XmlNodeWrapper.AddChild(tBag, "File");
                XmlNodeWrapper.SetAttribute(tChild, "Source", url.ToString());
            }

            tBag = XmlNodeWrapper.AcquireChild(this.Root, "ResourceFiles");
            tBag.InnerXml = "";
            foreach (Url url in this.mResourceFiles)
            {
                XmlNode tChild = XmlNodeWrapper.AddChild(tBag, "File");
                XmlNodeWrapper.SetAttribute(tChild, "Source", url.ToString());
            }

            tBag = XmlNodeWrapper.AcquireChild(this.Root, "AcceptedFiles");
            tBag.InnerXml = "";
            foreach (Url url in this.mAcceptedFiles)
            {
                XmlNode tChild = XmlNodeWrapper.AddChild(tBag, "File");
                XmlNodeWrapper.SetAttribute(tChild, "Source", url.ToString());
            }
        }
        /// <summary>
        /// Rebuilds every collection from the XML. Each collection is cleared first, and a missing
        /// section leaves it empty. Children that are not elements, such as comments or whitespace,
        /// are skipped, and a File whose Source is absent or blank is ignored.
        /// </summary>
        protected void Cache()
        {
            this.mBaggageFiles.Clear();
            XmlNode doc = XmlNodeWrapper.LookupChild(this.Root, "Baggage");
            if (doc != null)
            {
                foreach (XmlNode tChild in doc.ChildNodes)
                {
                    if (!(tChild is XmlElement))
                        continue;
                    String s = XmlNodeWrapper.GetAttributeString(tChild, "Source", null);
                    if (!String.IsNullOrEmpty(s))
                    {
                        Url u = new Url(s);
                        this.mBaggageFiles.AddUnique(u);
                    }
                }
            }

            this.mContentFiles.Clear();
            doc = XmlNodeWrapper.LookupChild(this.Root, "Content");
            if (doc != null)
            {
                foreach (XmlNode tChild in doc.ChildNodes)
                {
                    if (!(tChild is XmlElement))
                        continue;
                    String s = XmlNodeWrapper.GetAttributeString(tChild, "Source", null);
                    if (!String.IsNullOrEmpty(s))
                    {
                        // A missing CommentCount attribute reads as 0.
                        int commentCount = XmlNodeWrapper.GetAttributeInt(tChild, "CommentCount", 0);
                        Url u = new Url(s);
                        // Content entries go through Dictionary.Add rather than AddUnique, so the
                        // Content section must not list the same url twice; Add throws on a key
                        // the dictionary already holds.
                        this.mContentFiles.Add(u, commentCount);
                    }
                }
            }

            this.mAddedMediaFiles.Clear();
            doc = XmlNodeWrapper.LookupChild(this.Root, "AddedMedia");
            if (doc != null)
            {
                foreach (XmlNode tChild in doc.ChildNodes)
                {
                    if (!(tChild is XmlElement))
                        continue;
                    String s = XmlNodeWrapper.GetAttributeString(tChild, "Source", null);
                    if (!String.IsNullOrEmpty(s))
                    {
                        Url u = new Url(s);
                        this.mAddedMediaFiles.AddUnique(u);
                    }
                }
            }

            this.mResourceFiles.Clear();
            doc = XmlNodeWrapper.LookupChild(this.Root, "ResourceFiles");
            if (doc != null)
            {
                foreach (XmlNode tChild in doc.ChildNodes)
                {
                    if (!(tChild is XmlElement))
                        continue;
                    String s = XmlNodeWrapper.GetAttributeString(tChild, "Source", null);
                    if (!String.IsNullOrEmpty(s))
                    {
                        Url u = new Url(s);
                        this.mResourceFiles.AddUnique(u);
                    }
                }
            }

            // No add method fills AcceptedFiles here; it is filled only from this section or by
            // callers working on the list directly.
            this.mAcceptedFiles.Clear();
            doc = XmlNodeWrapper.LookupChild(this.Root, "AcceptedFiles");
            if (doc != null)
            {
                foreach (XmlNode tChild in doc.ChildNodes)
                {
                    if (!(tChild is XmlElement))
                        continue;
                    String s = XmlNodeWrapper.GetAttributeString(tChild, "Source", null);
                    if (!String.IsNullOrEmpty(s))
                    {
                        Url u = new Url(s);
                        this.mAcceptedFiles.AddUnique(u);
                    }
                }
            }
        }
        #endregion
    }

}
