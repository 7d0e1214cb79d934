/*
 * Team of a protocol, stored in table Team. Tally numbers and names are handled as lists in memory
 * but saved as single semicolon-joined columns through TallyNrSerialized and TallyNameSerialized,
 * which Entity Framework maps as ordinary string properties. TallyUidList has no such column and
 * is never stored. The Protocol and Actions links are configured in CheckBoxDb.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Team")]
    public class DbTeamModel
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ProtocolId { get; set; }
        public int TeamNr { get; set; }
        public int DutyTime { get; set; }
        public int Pressure { get; set; }
        public int PressureUnitInteger { get; set; }
        public int OnDutyTimeSec { get; set; }
        public int StandByTimeSec { get; set; }
        public int TeamType { get; set; }

        [NotMapped]
        public List<string> TallyNrList { get; set; }
        [NotMapped]
        public List<string> TallyUidList { get; set; }
        [NotMapped]
        public List<string> TallyNameList { get; set; }
        /// <summary>
        /// A NotMapped view over PressureUnitInteger. Any stored integer casts to PRESSURE_UNIT,
        /// even one that matches no named member.
        /// </summary>
        [NotMapped]
        public PRESSURE_UNIT PressureUnit
        {
            get
            {
                return (PRESSURE_UNIT)PressureUnitInteger;
            }
            set
            {
                PressureUnitInteger = (int)value;
            }
        }

        /// <summary>
        /// The getter joins the list, for example ["12","15"] becomes "12;15", and the setter
        /// splits it back. An empty list saves as "", which loads as a list holding one empty
        /// string. A null value leaves the current list unchanged, and an entry that contains ';'
        /// comes back as several entries.
        /// </summary>
        public string TallyNrSerialized
        {
            get
            {
                return string.Join(";", TallyNrList);
            }
            set
            {
                if (value != null)
                    TallyNrList = value.Split(';').ToList();
            }
        }

        /// <summary>
        /// Same join and split rules as TallyNrSerialized, applied to TallyNameList.
        /// </summary>
        public string TallyNameSerialized
        {
            get
            {
                return string.Join(";", TallyNameList);
            }
            set
            {
                if (value != null) 
                    TallyNameList = value.Split(';').ToList();
            }
        }
        /// <summary>
        /// The constructor starts Actions as an empty list. CheckBoxDb maps it as the inverse of
        /// DbActionModel.Squad.
        /// </summary>
        public virtual ICollection<DbActionModel> Actions { get; set; }
        public DbProtocolModel Protocol { get; set; }

        public DbTeamModel()
        {
            Id = Guid.NewGuid();
            TallyNrList = new List<string>();
            TallyUidList = new List<string>();
            TallyNameList = new List<string>();
            Actions = new List<DbActionModel>();
        }
    }
}
