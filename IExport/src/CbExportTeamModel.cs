/*
 * Describes one team in a protocol: its preset duty time and pressure, its measured on-duty and
 * standby seconds, and the members and actions recorded for it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IExport
{
    [Serializable]
    [XmlType(TypeName = "Team")]
    public class CbExportTeamModel
    {
        /// <summary>
        /// Teamnummer
        /// </summary>
        public int TeamNr;

        /// <summary>
        /// Vorgegebene Einsatzzeit in Sekunden
        /// </summary>
        public int DutyTime;

        /// <summary>
        /// Vorgegebener Überdruck
        /// </summary>
        public int Pressure;

        public int PressureUnit;

        /// <summary>
        /// Both counts are in seconds, like DutyTime.
        /// </summary>
        public int OnDutyTimeSec;
        public int StandByTimeSec;

        public int TeamType;

        public List<CbExportTally> TallyList;

        public List<CbExportAction> ActionList;
    }
}
