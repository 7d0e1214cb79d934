/*
 * Identifies one member of a team by id, serial number and name.
 */
using System;
using System.Xml.Serialization;

namespace IExport
{
    [Serializable]
    [XmlType(TypeName = "Tally")]
    public class CbExportTally
    {
        public int MemberId { get; set; }

        public string SerialNr;

        public string Name;
    }
}
