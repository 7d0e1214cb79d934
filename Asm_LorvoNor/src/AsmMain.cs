using IExport;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Asm_LorvoNor
{
    public class AsmMain : ICbExportInterface
    {
        private static string _exportPath = string.Empty;
        private static bool _overwriteFile = false;
        private static bool _exportXsd = false;

        /// <summary>
        /// Export data from the given records.
        /// </summary>
        /// <param name="pList">List of <see cref="CbExportProtocolModel"/></param>
        /// <param name="settings">Settings that can be used for the export.</param>
        public void ExportProtocol(List<CbExportProtocolModel> pList, Dictionary<string, string> settings)
        {
            ParseSettings(settings);
            // Single quotes and double quotes are removed.
            _exportPath = _exportPath.Replace("'", string.Empty);
            _exportPath = _exportPath.Replace("\"", string.Empty);
            // The path must be non-empty and its parent directory must already exist; no directory
            // is created.
            if (_exportPath.Length == 0 || !Directory.Exists(Path.GetDirectoryName(_exportPath)))
                throw new InvalidDataException($"Invalid export path: '{_exportPath}'");

            XmlSerializer serializer = new XmlSerializer(typeof(List<CbExportProtocolModel>));
            MemoryStream memoryStream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
            serializer.Serialize(streamWriter, pList);
            // An existing file is left untouched unless "o" was given.
            if (!File.Exists(_exportPath) || _overwriteFile)
                File.WriteAllBytes(_exportPath, memoryStream.ToArray());

            if (_exportXsd)
                ExportXsd();
        }

        private static void ExportXsd()
        {
            XsdDataContractExporter exporter = new XsdDataContractExporter();
            // If the type cannot be exported as a data contract, no schema file is written and no
            // error is raised.
            if (!exporter.CanExport(typeof(List<CbExportProtocolModel>)))
                return;

            MemoryStream memoryStream = new MemoryStream();
            exporter.Export(typeof(List<CbExportProtocolModel>));
            foreach (XmlSchema schema in exporter.Schemas.Schemas(exporter.GetRootElementName(typeof(List<CbExportProtocolModel>)).Namespace))
                schema.Write(memoryStream);
            // The schema takes the export path with its extension changed, so "out.xml" gives
            // "out.xsd".
            File.WriteAllBytes(Path.ChangeExtension(_exportPath, ".xsd"), memoryStream.ToArray());
        }

        /// <summary>
        /// Parsing settings for the export from <see cref="ExportProtocol"/>.
        /// </summary>
        /// <param name="settings">Dictionary for the key, value pairs to parse <see cref="ExportProtocol(List{CbExportProtocolModel}, Dictionary{string, string})"/></param>
        private static void ParseSettings(Dictionary<string, string> settings)
        {
            // Only the keys "p", "o" and "x" are read and others are ignored. For "o" and "x" the
            // mere presence of the key turns the option on, whatever its value, and the path and
            // flags are reset on each call.
            _exportPath = string.Empty;
            _overwriteFile = false;
            _exportXsd = false;
            foreach (KeyValuePair<string, string> pair in settings)
            {
                switch (pair.Key)
                {
                    case "p":
                        _exportPath = pair.Value;
                        break;
                    case "o":
                        _overwriteFile = true;
                        break;
                    case "x":
                        _exportXsd = true;
                        break;
                }
            }
        }
    }
}
