/*
 * Holds one parsed protocol entry. The tally numbers and member names are exposed both as lists
 * and as semicolon-joined strings backed by the same lists. The constructor gives each row a fresh
 * Id, a fixed early default for DutyDate, and empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CheckBox5_1_Workbench.Comm
{
    public class ParsedProtocolRows
    {
        public Guid Id { get; set; }
        public Guid ProtocolId { get; set; }
        public int OrdernNr { get; set; }
        public int DutyNr { get; set; }
        public int DutyTime { get; set; }
        public DateTime DutyDate { get; set; }
        public int SquadNr { get; set; }
        public int SquadCount { get; set; }
        public string ExtInfo { get; set; }
        public int Action { get; set; }
        public int ActionTime { get; set; }
        public int InfoType { get; set; }
        public int Info { get; set; }
        public int Member_Id { get; set; }
        public int SerialNr { get; set; }
        public Version FirmwareVersion { get; set; }
        public bool IsValid { get; set; }

        private List<string> tallyNrList;
        public List<string> TallyNrList
        {
            get { return tallyNrList; }
            set { tallyNrList = value; }
        }

        /// <summary>
        /// The getter joins with ';', so ["12","7"] gives "12;7" and an empty list gives "". The
        /// getter needs a non-null list; the constructor supplies one, but the list setter accepts
        /// null. A null value is ignored and keeps the current list. Any other value is split, so
        /// "" becomes a one-element list [""], and an entry that itself contains ';' comes back as
        /// two entries.
        /// </summary>
        public string TallyNrSerialized
        {
            get
            {
                return String.Join(";", tallyNrList);
            }
            set
            {
                if (value == null)
                    return;

                tallyNrList = value.Split(';').ToList();
            }
        }

        private List<string> memberNamesList;

        public List<string> MemberNamesList
        {
            get { return memberNamesList; }
            set { memberNamesList = value; }
        }

        /// <summary>
        /// Same join and split rules as TallyNrSerialized, applied to the member names list.
        /// </summary>
        public string MemberNamesSerialized
        {
            get
            {
                return String.Join(";", memberNamesList);
            }
            set
            {
                if (value == null)
                    return;

                memberNamesList = value.Split(';').ToList();
            }
        }

        /// <summary>
        /// Every new row gets a distinct Guid, so two rows built from identical data still differ
        /// by Id.
        /// </summary>
        public ParsedProtocolRows()
        {
            Id = Guid.NewGuid();
            DutyDate = new DateTime(1900, 01, 01);
            TallyNrList = new List<string>();
            MemberNamesList = new List<string>();
        }
    }

}
