using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IExport
{
    /// <summary>
    /// Root record of one operation protocol; XmlType renames it so the XML element reads Protocol
    /// rather than the class name.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "Protocol")]
    public class CbExportProtocolModel
    {
        /// <summary>
        /// Einsatznummer
        /// </summary>
        public string DutyNr;
        /// <summary>
        /// Einsatzzeitpunkt/An-Fahrt
        /// </summary>
        public DateTime StartDateTime; // Einsatzzeitpunkt
        /// <summary>
        /// Einsatzende
        /// </summary>
        public DateTime EndDateTime; // Einsatzende

        public int SerialNr; // Serien-Nummer

        public string CheckBoxName; // Checkboxname

        /// <summary>
        /// Serialized as repeated Team elements; a null list is left out of the XML.
        /// </summary>
        public List<CbExportTeamModel> TeamList; // Teams
    }
}
