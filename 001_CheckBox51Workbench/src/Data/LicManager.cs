using System;
using System.IO;
using System.Xml.Serialization;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Licence files (*.torvedex): the XML form of a DbLIC. Importing hands the licence to
    /// DbInterface.AddLic, which keeps its own checks (expired or deactivated licences are
    /// refused); creating is the service tool's job.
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
        /// Writes a new licence with a new id, valid until expiryDate, to RuntimeContext.LicFilePath.
        /// </summary>
        public static void CreateNewLicFile(DateTime expiryDate)
        {
            DbLIC lic = new DbLIC();
            lic.Id = Guid.NewGuid();
            lic.IsValid = true;
            lic.IsExpired = false;
            lic.ExpireOn = expiryDate;

            string fileName = Context.RuntimeContext.LicFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (FileStream stream = File.Create(fileName))
            {
                _serializer.Serialize(stream, lic);
            }
            CbEvents.AddSystemLogEntry(string.Format("LIC '{0}' created (expires {1:d}).", lic.Id, expiryDate), System.Diagnostics.TraceLevel.Info);
        }
    }
}
