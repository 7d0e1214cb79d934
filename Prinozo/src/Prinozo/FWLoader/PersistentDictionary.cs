/*
 * Keeps a string-keyed dictionary of objects in step with an XML file, so its values survive a
 * process restart. The hiding indexer, Add and Contains reload the whole file before they act, and
 * Add and the indexer's setter rewrite it afterwards, so the file rather than memory holds the
 * current contents. Each entry stores its key, the full name of its value's type and the value
 * written by XmlSerializer; reading resolves that type name again to rebuild the value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Prinozo.FWLoader
{
    /// <summary>
    /// These members hide the base ones rather than override them, so calls through a
    /// Dictionary&lt;string, object&gt; reference and inherited members such as ContainsKey work on
    /// memory only and never touch the file.
    /// </summary>
    class PersistentDictionary : Dictionary<string, object>
    {
        #region private props

        string filePath = string.Empty;

        #endregion

        #region public props

        /// <summary>
        /// Reading a missing key returns null instead of throwing; writing goes through Add, which
        /// replaces an existing entry and saves the file.
        /// </summary>
        public new object this[string key]
        {
            get
            {
                Deserialize(filePath);
                if (ContainsKey(key))
                {
                    return base[key];
                }
                return null;
            }
            set
            {
                Add(key, value);
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// An existing file is loaded; otherwise an empty one is written at once, so later reloads
        /// find it.
        /// </summary>
        public PersistentDictionary(string path)
        {
            filePath = path;
            if(File.Exists(filePath))
            {
                Deserialize(filePath);
            }
            else
            {
                Serialize(filePath);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Memory is cleared first so keys no longer in the file disappear, and a zero-length file
        /// leaves the dictionary empty. The file is opened with FileMode.Open and FileShare.None,
        /// so this throws when the file is missing, e.g. after RemoveBackFile.
        /// </summary>
        void Deserialize(string path)
        {
            FileStream fs = null;
            try
            {
                Clear();

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreWhitespace = true;

                XmlSerializer serializer = new XmlSerializer(typeof(string));

                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                if (fs.Length > 0)
                {
                    using (XmlReader xmlReader = XmlReader.Create(fs, settings))
                    {
                        // An empty dictionary is written as <PersistentDict />, which has no end element.
                        xmlReader.MoveToContent();
                        bool isEmptyDict = xmlReader.IsEmptyElement;
                        xmlReader.ReadStartElement("PersistentDict");
                        while (xmlReader.NodeType != XmlNodeType.EndElement && xmlReader.NodeType != XmlNodeType.None)
                        {
                            xmlReader.ReadStartElement("DictItem");

                            xmlReader.ReadStartElement("Key");
                            string key = (string)serializer.Deserialize(xmlReader);
                            xmlReader.ReadEndElement();

                            Type valueType = null;
                            // An empty ValueType element has no end tag to read.
                            bool isEmptyElement = xmlReader.IsEmptyElement;
                            xmlReader.ReadStartElement("ValueType");
                            if (!isEmptyElement)
                            {
                                // Type.GetType with a bare full name resolves only types in the
                                // calling assembly or the core library; a name it cannot resolve
                                // leaves valueType null.
                                valueType = Type.GetType((string)serializer.Deserialize(xmlReader));
                                xmlReader.ReadEndElement();
                            }

                            object value = null;
                            if (valueType != null)
                            {
                                isEmptyElement = xmlReader.IsEmptyElement;
                                xmlReader.ReadStartElement("Value");
                                if (!isEmptyElement)
                                {
                                    XmlSerializer serializer2 = new XmlSerializer(valueType);
                                    value = serializer2.Deserialize(xmlReader);
                                    xmlReader.ReadEndElement();
                                }
                            }
                            else
                            {
                                // Without a type the Value element is skipped and the key is
                                // stored with null.
                                xmlReader.Skip();
                            }
                            base.Add(key, value);

                            xmlReader.ReadEndElement();
                            // Skips whitespace so the loop test sees the next DictItem or the
                            // closing tag.
                            xmlReader.MoveToContent();
                        }
                        if (!isEmptyDict)
                            xmlReader.ReadEndElement();
                    }
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file, as FileMode.Create truncates it. Entries with a null value are
        /// left out and so vanish on the next reload; with no entries the root is written as an
        /// empty element.
        /// </summary>
        void Serialize(string path)
        {
            FileStream fs = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = true;

                XmlSerializer serializer = new XmlSerializer(typeof(string));

                fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                using (XmlWriter xmlWriter = XmlWriter.Create(fs, settings))
                {
                    xmlWriter.WriteStartElement("PersistentDict");

                    foreach (var key in Keys)
                    {
                        if (base[key] != null)
                        {
                            xmlWriter.WriteStartElement("DictItem");

                            xmlWriter.WriteStartElement("Key");
                            serializer.Serialize(xmlWriter, key);
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ValueType");
                            serializer.Serialize(xmlWriter, base[key].GetType().FullName);
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("Value");
                            XmlSerializer serializer2 = new XmlSerializer(base[key].GetType());
                            serializer2.Serialize(xmlWriter, base[key]);
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteEndElement();
                        }
                    }
                    xmlWriter.WriteEndElement();
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Reloads first so entries written to the file since the last load are kept, then replaces
        /// any existing key and saves.
        /// </summary>
        public new void Add(string key, object value)
        {
            Deserialize(filePath);
            if(ContainsKey(key))
            {
                Remove(key);
            }
            base.Add(key, value);
            Serialize(filePath);
        }

        public new bool Contains(string key)
        {
            Deserialize(filePath);
            return ContainsKey(key);
        }

        /// <summary>
        /// Deletes only the file; the in-memory entries stay, and later calls that reload throw
        /// because the file is gone.
        /// </summary>
        public void RemoveBackFile()
        {
            File.Delete(filePath);
        }
        #endregion
    }
}
