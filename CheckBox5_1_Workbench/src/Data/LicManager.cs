using System;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Licence files (*.torvedex). Their format is not in this code, and this program takes and
    /// makes none: both refuse. The licence list shows what the database holds.
    /// </summary>
    internal static class LicManager
    {
        public static void ImportLicFile(string fileName)
        {
            throw new NotSupportedException("This build imports no licence files.");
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
