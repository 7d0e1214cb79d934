/*
 * Stored protocol of a single duty in table Protocol that also serves as a bindable view model: it
 * derives from ViewModelBase, and its wrapped setters call RaisePropertyChangedEvent so bound
 * views refresh. The kind of duty lives in the integer DutyType, which the NotMapped flags IsDuty
 * through IsStressDuty present as mutually exclusive choices for values 1 to 5. Teams are kept in
 * Squad, which CheckBoxDb maps to Team.ProtocolId. ContainsMember searches those teams' tally
 * numbers. ChildProtocols and ImagePath exist only in memory.
 */
using CheckBox5_1_Workbench.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Protocol")]
    public class DbProtocolModel : ViewModelBase
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Every assignment raises the change event, even when the new value equals the old one.
        /// The other wrapped properties below behave the same way.
        /// </summary>
        public string DutyNr
        {
            get
            {
                return _dutyNr;
            }
            set
            {
                _dutyNr = value;
                RaisePropertyChangedEvent("DutyNr");
            }
        }

        /// <summary>
        /// Only the values 1 to 5 match one of the Is* flags. Any other value, including the
        /// default 0, makes all five flags read false.
        /// </summary>
        public int DutyType { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string CancelText { get; set; }

        public string SquadLeader
        {
            get
            {
                return _squadLeader;
            }
            set
            {
                _squadLeader = value;
                RaisePropertyChangedEvent("SquadLeader");
            }
        }

        public string Protocolist
        {
            get
            {
                return _protocolist;
            }
            set
            {
                _protocolist = value;
                RaisePropertyChangedEvent("Protocolist");
            }
        }

        public string Duty
        {
            get
            {
                return _duty;
            }
            set
            {
                _duty = value;
                RaisePropertyChangedEvent("Duty");
            }
        }

        public string PLZ
        {
            get
            {
                return _plz;
            }
            set
            {
                _plz = value;
                RaisePropertyChangedEvent("PLZ");
            }
        }

        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
                RaisePropertyChangedEvent("City");
            }
        }

        public string Street
        {
            get
            {
                return _street;
            }
            set
            {
                _street = value;
                RaisePropertyChangedEvent("Street");
            }
        }

        public string StreetNr
        {
            get
            {
                return _streetNr;
            }
            set
            {
                _streetNr = value;
                RaisePropertyChangedEvent("StreetNr");
            }
        }

        public bool IsCompleted
        {
            get
            {
                return _isCompleted;
            }
            set
            {
                _isCompleted = value;
                RaisePropertyChangedEvent("IsCompleted");
            }
        }

        public bool IsCanceled
        {
            get
            {
                return _isCanceled;
            }
            set
            {
                _isCanceled = value;
                RaisePropertyChangedEvent("IsCanceled");
            }
        }

        /// <summary>
        /// These auto-properties raise no change event, so a bound view does not refresh when code
        /// changes them.
        /// </summary>
        public int SerialNr { get; set; }
        public string CheckBoxName { get; set; }
        public string Description { get; set; }
        public Guid ParentId { get; set; }
        /// <summary>
        /// The virtual navigation lets Entity Framework lazy-load the teams when proxies are
        /// enabled. The constructor starts it as an empty list, so a new protocol never has a null
        /// Squad.
        /// </summary>
        public virtual List<DbTeamModel> Squad { get; set; }
        public virtual List<DbProtocolAttributesModel> Attributes { get; set; }

        string _imagePath;
        /// <summary>
        /// ImagePath is not stored but still notifies, so a view can bind to a value set at run
        /// time.
        /// </summary>
        [NotMapped]
        public string ImagePath
        {
            get
            {
                return _imagePath;
            }
            set
            {
                _imagePath = value;
                RaisePropertyChangedEvent("ImagePath");
            }
        }
        /// <summary>
        /// ChildProtocols is not persisted. Because Entity Framework runs the constructor when it
        /// materialises an entity, a loaded protocol starts with an empty list here.
        /// </summary>
        [NotMapped]
        public List<DbProtocolModel> ChildProtocols { get; set; }
        /// <summary>
        /// Reads true only for DutyType 1. Setting true switches DutyType to 1 and notifies the
        /// flags listed below. Setting false does nothing, so DutyType changes only when some flag
        /// is set true.
        /// </summary>
        [NotMapped]
        public bool IsDuty
        {
            get
            {
                return DutyType == 1;
            }
            set
            {
                if (value)
                {
                    DutyType = 1;
                    RaisePropertyChangedEvent("IsTest");
                    RaisePropertyChangedEvent("IsDrill");
                    RaisePropertyChangedEvent("IsDuty");
                }
            }
        }

        /// <summary>
        /// Same scheme for DutyType 2. For example, setting IsDrill true on a protocol with
        /// DutyType 1 makes IsDuty read false and IsDrill read true.
        /// </summary>
        [NotMapped]
        public bool IsDrill
        {
            get
            {
                return DutyType == 2;
            }
            set
            {
                if (value)
                {
                    DutyType = 2;
                    RaisePropertyChangedEvent("IsTest");
                    RaisePropertyChangedEvent("IsDrill");
                    RaisePropertyChangedEvent("IsDuty");
                }
            }
        }

        /// <summary>
        /// Same scheme for DutyType 3.
        /// </summary>
        [NotMapped]
        public bool IsTest
        {
            get
            {
                return DutyType == 3;
            }
            set
            {
                if (value)
                {
                    DutyType = 3;
                    RaisePropertyChangedEvent("IsTest");
                    RaisePropertyChangedEvent("IsDrill");
                    RaisePropertyChangedEvent("IsDuty");
                }
            }
        }

        /// <summary>
        /// Same scheme for DutyType 4, except that the setter notifies only IsInstruction.
        /// </summary>
        [NotMapped]
        public bool IsInstruction
        {
            get
            {
                return DutyType == 4;
            }
            set
            {
                if (value)
                {
                    DutyType = 4;
                    RaisePropertyChangedEvent("IsInstruction");
                }
            }
        }

        /// <summary>
        /// Same scheme for DutyType 5, except that the setter notifies only IsStressDuty.
        /// </summary>
        [NotMapped]
        public bool IsStressDuty
        {
            get
            {
                return DutyType == 5;
            }
            set
            {
                if (value)
                {
                    DutyType = 5;
                    RaisePropertyChangedEvent("IsStressDuty");
                }
            }
        }
        /// <summary>
        /// Backing fields of the notifying properties above. Entity Framework reaches them only
        /// through those properties.
        /// </summary>
        string _dutyNr;
        string _street;
        string _squadLeader;
        string _protocolist;
        string _duty;
        string _plz;
        string _city;
        string _streetNr;
        bool _isCompleted;
        bool _isCanceled;

        /// <summary>
        /// Starts all three lists empty, so GetTeamMembers and ContainsMember do not hit null on a
        /// new instance.
        /// </summary>
        public DbProtocolModel()
        {
            Id = Guid.NewGuid();
            Squad = new List<DbTeamModel>();
            ChildProtocols = new List<DbProtocolModel>();
            Attributes = new List<DbProtocolAttributesModel>();
        }

        /// <summary>
        /// ToList returns a new list, so adding or removing items in it leaves Squad unchanged. The
        /// team objects themselves are shared.
        /// </summary>
        public List<DbTeamModel> GetTeamMembers()
        {
            return Squad.ToList();
        }

        /// <summary>
        /// Checks each team's TallyNrList for an exact, case-sensitive string match. An empty Squad
        /// returns false. For example, with teams holding ["12","15"] and ["20"], "15" gives true
        /// and "1" gives false.
        /// </summary>
        public bool ContainsMember(string tallyNr)
        {
            foreach (DbTeamModel team in Squad)
            {
                if (team.TallyNrList.Contains(tallyNr))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so later changes to that list show up in
        /// Squad. No change event is raised.
        /// </summary>
        public void SetTeamMembers(List<DbTeamModel> teamList)
        {
            Squad = teamList;
        }
    }
}
