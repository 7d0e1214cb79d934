using System;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Text;

namespace Syvetra.Tools
{
    /// <summary>
    /// Class holds parameters of any given application. The class has been designed
    /// to be serializable into XML.
    /// </summary>
    [Serializable]
    public class TTPar
    {
        /// <summary>
        /// Set only after a successful file load; SaveToLoadedFile depends on it.
        /// </summary>
        private string filename = null;

        /// <summary>
        /// View parameter list of this parameter (=all parameter of this class).
        /// </summary>
        [XmlIgnore()]
        public ViewParList ViewParList { get; private set; }

        /// <summary>
        /// Class constructor that loads parameters from existing file. If file path is
        /// null or empty, no file is loaded. Also a ViewParList instance is created that
        /// can be used to for example list class properties in e.g. list box.
        /// </summary>
        /// <param name="path">File path to load parameters from.</param>
        public TTPar(string path)
        {
            // Loading happens before ViewParList exists; CopyProperties skips that property, so
            // the order is safe.
            if (!string.IsNullOrEmpty(path))
            {
                LoadFromFile(path);
            }

            // Built from the derived type's public properties at construction, so each ViewPar
            // reads the live Par instances of this object.
            ViewParList = new ViewParList(this);
        }

        /// <summary>
        /// Class constructor. As parameters load path is not given, parameters will not be
        /// loaded from file. This can be however done afterwards by using <see cref="LoadFromFile"/>
        /// method. Also a ViewParList instance is created that can be used to for example list
        /// class properties in e.g. list box.
        /// </summary>
        public TTPar() : this(null) { }

        /// <summary>
        /// Copies internal parameter values from source-instance to destination-instance.
        /// </summary>
        /// <param name="source">Source-instance.</param>
        /// <param name="dest">Destination-instance</param>
        private void CopyProperties(TTPar source, TTPar dest)
        {
            // Reflection on the runtime type, so properties declared by derived classes are copied
            // too.
            PropertyInfo[] sourceProperties = source.GetType().GetProperties();
            PropertyInfo[] destProperties = dest.GetType().GetProperties();
            foreach (PropertyInfo sourceProperty in sourceProperties)
            {
                // Matching is by name only; a source property with no same-named destination
                // property is silently left out.
                foreach (PropertyInfo destProperty in destProperties)
                {
                    // there is a property "ViewParList" inside this class.
                    // it must be skipped in this loop, otherwise there is risk
                    // of throwing an exception (and how could this property be read from XML anyway?!)
                    if (destProperty.Name != "ViewParList")
                    {
                        // if name of the property is same in both objects
                        if (destProperty.Name == sourceProperty.Name)
                        {
                            // set value
                            ((Par)destProperty.GetValue(dest)).SetValue(((Par)sourceProperty.GetValue(source)).GetValue());
                            // Names are unique within a type, so the first match ends the search
                            // for this source property.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets all parameters to their default values.
        /// </summary>
        public void SetToDefault()
        {
            // Each public property other than ViewParList must hold a non-null Par, or the cast or
            // call throws.
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // there is a property "ViewParList" inside this class.
                // it must be skipped in this loop, otherwise there is risk
                // of throwing an exception
                if (property.Name != "ViewParList")
                {
                    ((Par)property.GetValue(this)).SetToDefault();
                }
            }
        }

        /// <summary>
        /// Saves parameter values to XML file in the given path.
        /// </summary>
        /// <param name="path">File path to save to.</param>
        public void SaveToFile(string path)
        {
            FileStream fs = null;
            TextWriter textWriter = null;
            try
            {
                // FileMode.Create truncates an existing file, so a serialization failure can leave
                // it empty or partial.
                fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                using (textWriter = new StreamWriter(fs))
                {
                    // building serializer and serializing parameters is as simple as that
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.Serialize(textWriter, this);
                }
            }
            finally
            {
                #region close streams

                // The using block already closed the writer and the stream under it; these calls
                // cover a failure before it was entered, and closing twice does no harm.
                if (textWriter != null)
                {
                    textWriter.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }

                #endregion
            }
        }

        /// <summary>
        /// Saves parameter values to same XML file as those has been loaded in. If no
        /// file has been loaded, an InvalidOperationException is thrown.
        /// </summary>
        public void SaveToLoadedFile()
        {
            // Null until LoadFromFile succeeds; constructing with a path counts as a load.
            if (string.IsNullOrEmpty(this.filename))
            {
                throw new InvalidOperationException(
                    "Parameter have not been loaded prior SaveToLoadedFile()-method!");
            }

            SaveToFile(this.filename);
        }

        /// <summary>
        /// Loads parameter values from XML file.
        /// </summary>
        /// <param name="path">File path to load from.</param>
        public void LoadFromFile(string path)
        {
            FileStream fs = null;
            TextReader textReader = null;
            try
            {
                // FileShare.ReadWrite lets another process hold the file open for writing while it
                // is read.
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (textReader = new StreamReader(fs))
                {
                    // building serializer and deserializing parameters is as simple as that
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    // Deserializing builds a separate instance through the parameterless
                    // constructor, then values are copied in so the existing Par objects and
                    // ViewParList stay valid.
                    TTPar temp = (TTPar)serializer.Deserialize(textReader);

                    // Copying goes through SetValue, so clamping and truncation apply to loaded
                    // values.
                    CopyProperties(temp, this);
                }

                // Stored only after a successful copy; a failed load keeps the earlier file name.
                this.filename = path;
            }
            finally
            {
                #region close streams

                if (textReader != null)
                {
                    textReader.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }

                #endregion
            }
        }

        /// <summary>
        /// Builds XML formatted string representing instance properties (values).
        /// </summary>
        /// <returns>XML formatted string representing instance properties (values).</returns>
        public string ToXmlString()
        {
            StringBuilder builder = new StringBuilder();
            StringWriter textWriter = null;
            try
            {
                using (textWriter = new StringWriter(builder))
                {
                    // building serializer and serializing parameters is as simple as that
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.Serialize(textWriter, this);
                }

                // Read after the using block so the writer is flushed and closed first.
                return builder.ToString();
            }
            finally
            {
                #region close streams

                if (textWriter != null)
                {
                    textWriter.Close();
                }

                #endregion
            }
        }

        /// <summary>
        /// Loads property values from XML formatted string.
        /// </summary>
        /// <param name="xml">XML formatted string to load from.</param>
        public void LoadFromXmlString(string xml)
        {
            StringReader textReader = null;

            try
            {
                using (textReader = new StringReader(xml))
                {
                    // building serializer and deserializing parameters is as simple as that
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    // Malformed XML throws InvalidOperationException from the serializer and
                    // leaves this instance unchanged.
                    TTPar temp = (TTPar)serializer.Deserialize(textReader);

                    // Unlike LoadFromFile, this does not set the file name used by
                    // SaveToLoadedFile.
                    CopyProperties(temp, this);
                }
            }
            finally
            {
                #region close streams

                if (textReader != null)
                {
                    textReader.Close();
                }

                #endregion
            }
        }
    }
}
