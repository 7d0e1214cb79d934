using System.IO;
using System.Xml;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Program settings kept in config.xml in the program-data folder (RuntimeContext.ConfigFilePath),
    /// one element per CONFIG name under the root, like lang.xml beside it.
    /// </summary>
    internal static class Config
    {
        private const string RootName = "CheckBox";
        private static readonly object _lock = new object();

        /// <summary>
        /// The stored text of the setting; "" when the file or the setting is absent.
        /// </summary>
        public static string GetValue(CONFIG key)
        {
            lock (_lock)
            {
                string path = Context.RuntimeContext.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                XmlDocument document = new XmlDocument();
                document.Load(path);
                XmlNode node = document.DocumentElement.SelectSingleNode("./" + key.ToString());
                return node == null ? string.Empty : node.InnerText;
            }
        }

        /// <summary>
        /// Stores the setting, creating the folder and the file when they do not exist yet.
        /// </summary>
        public static void SetValue(CONFIG key, string value)
        {
            lock (_lock)
            {
                string path = Context.RuntimeContext.ConfigFilePath;
                XmlDocument document = new XmlDocument();
                if (File.Exists(path))
                {
                    document.Load(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    document.AppendChild(document.CreateElement(RootName));
                }

                XmlNode node = document.DocumentElement.SelectSingleNode("./" + key.ToString());
                if (node == null)
                {
                    node = document.CreateElement(key.ToString());
                    document.DocumentElement.AppendChild(node);
                }
                node.InnerText = value ?? string.Empty;
                document.Save(path);
            }
        }
    }
}
