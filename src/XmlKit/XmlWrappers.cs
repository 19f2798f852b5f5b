using System;
using System.Globalization;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    /// <summary>
    /// Attribute and child access on an element. A name with the prefix "xml:" (xml:lang) is an
    /// attribute of the XML namespace.
    /// </summary>
    public static class XmlNodeWrapper
    {
        private const String cmXmlNamespace = "http://www.w3.org/XML/1998/namespace";

        private static XmlAttribute GetAttribute(XmlNode node, String name)
        {
            if (node == null || node.Attributes == null)
                return null;
            if (name.StartsWith("xml:"))
                return node.Attributes[name.Substring(4), cmXmlNamespace];
            return node.Attributes[name];
        }

        public static String GetAttributeString(XmlNode node, String name, String defaultValue)
        {
            XmlAttribute attribute = GetAttribute(node, name);
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// Sets the attribute's text; null removes the attribute.
        /// </summary>
        public static void SetAttributeString(XmlNode node, String name, String value)
        {
            XmlAttribute attribute = GetAttribute(node, name);
            if (value == null)
            {
                if (attribute != null)
                    node.Attributes.Remove(attribute);
                return;
            }
            if (attribute == null)
            {
                attribute = name.StartsWith("xml:")
                    ? node.OwnerDocument.CreateAttribute("xml", name.Substring(4), cmXmlNamespace)
                    : node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attribute);
            }
            attribute.Value = value;
        }

        /// <summary>
        /// Sets the attribute from a value in its XML form (a date in round-trip form).
        /// </summary>
        public static void SetAttribute(XmlNode node, String name, Object value)
        {
            String text;
            if (value == null)
                text = null;
            else if (value is DateTime)
                text = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            else if (value is Boolean)
                text = XmlConvert.ToString((Boolean)value);
            else
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            SetAttributeString(node, name, text);
        }

        public static int GetAttributeInt(XmlNode node, String name, int defaultValue)
        {
            int value;
            String s = GetAttributeString(node, name, null);
            return Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static DateTime GetAttributeDateTime(XmlNode node, String name, DateTime defaultValue)
        {
            String s = GetAttributeString(node, name, null);
            try
            {
                return s == null ? defaultValue : XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The first child element of that name, or null.
        /// </summary>
        public static XmlNode LookupChild(XmlNode node, String name)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement && child.Name == name)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// The first child element of that name, added where there is none.
        /// </summary>
        public static XmlNode AcquireChild(XmlNode node, String name)
        {
            return LookupChild(node, name) ?? AddChild(node, name);
        }

        public static XmlNode AddChild(XmlNode node, String name)
        {
            return node.AppendChild(node.OwnerDocument.CreateElement(name));
        }
    }

    /// <summary>
    /// Loads and saves documents by url: a file, or a file inside an open package.
    /// </summary>
    public static class XmlDocumentWrapper
    {
        public static void Load(XmlDocument doc, IUrl url)
        {
            using (Stream stream = FileSystem.Shared.OpenFile(url))
            {
                Load(doc, url, stream);
            }
        }

        /// <summary>
        /// Loads from the stream; the url only names the document in an error.
        /// </summary>
        public static void Load(XmlDocument doc, IUrl url, Stream stream)
        {
            try
            {
                doc.Load(stream);
            }
            catch (XmlException x)
            {
                throw new XmlException((url == null ? "" : url.ToUIString() + ": ") + x.Message, x);
            }
        }

        /// <summary>
        /// Saves the document whole. Inside a package, the bytes replace the part in the open
        /// package (FileSystem.WriteToDisk).
        /// </summary>
        public static void Save(XmlDocument doc, IUrl url)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream);
                stream.Position = 0;
                if (!url.IsZipFile)
                    FileSystem.Shared.CreateDirectory(url.ToFolder());
                FileSystem.Shared.WriteToDisk(stream, url);
            }
        }
    }
}
