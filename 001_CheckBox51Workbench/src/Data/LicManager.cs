using System;
using System.IO;
using System.Xml.Serialization;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Licence files (*.torvedex): the XML form of a DbLIC. Importing hands the licence to
    /// DbInterface.AddLic, which keeps its own checks (expired or deactivated licences are
    /// refused). Creating one is refused.
    /// </summary>
    internal static class LicManager
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(DbLIC));

        public static void ImportLicFile(string fileName)
        {
            DbLIC lic;
            using (FileStream stream = File.OpenRead(fileName))
            {
                lic = (DbLIC)_serializer.Deserialize(stream);
            }

            if (lic.Id == Guid.Empty)
            {
                throw new InvalidDataException(string.Format("'{0}' holds no licence id.", fileName));
            }

            DbInterface.AddLic(lic);
        }

        /// <summary>
        /// The service tool's licence maker. How a licence is made is not in this code, and this
        /// program makes no licence: it always refuses.
        /// </summary>
        public static void CreateNewLicFile(DateTime expiryDate)
        {
            throw new NotSupportedException("This build makes no licence files.");
        }
    }
}
