/*
 * Person record in table Users that also acts as a bindable view model through ViewModelBase.
 * CheckBoxDb configures the organisation and tally as required links. Eight date columns use 1 Jan
 * 1900 to mean "no date", and NotMapped *View properties expose them as nullable values that read
 * null for that placeholder. OrganisationName reads and writes the name through Organisation,
 * creating one when none exists. GetFullUserName builds the display name from the name parts.
 */
using CheckBox5_1_Workbench.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Users")]
    public class DbUserModel : ViewModelBase
    {
        [Key]
        public Guid Id { get; set; }
        /// <summary>
        /// Only the properties that wrap a backing field notify. Auto-properties such as
        /// SecondName, Street or the date columns change silently.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                RaisePropertyChangedEvent("Title");
            }
        }
        public string FirstName 
        {
            get
            {
                return _firstName;
            }
            set
            {
                _firstName = value;
                RaisePropertyChangedEvent("FirstName");
            }
        }
        public string SecondName { get; set; }
        public string LastName 
        {
            get
            {
                return _lastName;
            }
            set
            {
                _lastName = value;
                RaisePropertyChangedEvent("LastName");
            }
        }
        public string Grade 
        {
            get
            {
                return _grade;
            }
            set
            {
                _grade = value;
                RaisePropertyChangedEvent("Grade");
            }
        }
        public string Department 
        {
            get
            {
                return _department;
            }
            set
            {
                _department = value;
                RaisePropertyChangedEvent("Department");
            }
        }
        public string Role 
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
                RaisePropertyChangedEvent("Role");
            }
        }
        public string Street { get; set; }
        public string LDKZ { get; set; }
        public string PLZ { get; set; }
        public string City { get; set; }
        public bool IsMale { get; set; }
        public int Sex { get; set; }
        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public string Phone3 { get; set; }
        public string Email { get; set; }
        public string BOS { get; set; }
        public string DutyNr { get; set; }
        public string Guard { get; set; }
        public int ProgrIndex { get; set; }
        public string GeoInformation { get; set; }
        public string PassNr { get; set; }
        public string DrivingLicence { get; set; }
        public bool HasAbility1 { get; set; }
        public bool HasAbility2 { get; set; }
        public bool IsRespiratoryCarrier 
        {
            get
            {
                return _isRespiratoyCarrier;
            }
            set
            {
                _isRespiratoyCarrier = value;
                RaisePropertyChangedEvent("IsRespiratoryCarrier");
            }
        }
        
        /// <summary>
        /// The constructor sets these dates to 1900-01-01, and the matching *View properties below
        /// report that year as null.
        /// </summary>
        public DateTime LastExploration { get; set; }
        public DateTime NextExploration { get; set; }
        public DateTime LastDrill { get; set; }
        public DateTime NextDrill { get; set; }
        public DateTime LastBriefing { get; set; }
        public DateTime NextBriefing { get; set; }
        public DateTime LastStressDuty { get; set; }
        public DateTime NextStressDuty { get; set; }
        public string Family { get; set; }
        public string Insurance { get; set; }
        public string InsuranceNr { get; set; }
        public bool CanLogin { get; set; }
        public int Userlevel { get; set; }
        public byte[] PwHash { get; set; }
        public int DispUserData { get; set; }
        /// <summary>
        /// TallyId and OrganisationId are the foreign keys of the two required relationships
        /// configured in CheckBoxDb.
        /// </summary>
        public Guid TallyId { get; set; }
        public virtual DbTallyModel Tally { get; set; }
        public Guid OrganisationId { get; set; }

        /// <summary>
        /// The setter raises the event for "OrganisationName", not for "Organisation", so views
        /// bound to the name refresh when the linked organisation is replaced.
        /// </summary>
        public virtual DbOrganisationModel Organisation 
        {
            get
            {
                return _organisation;
            }
            set
            {
                _organisation = value;
                RaisePropertyChangedEvent("OrganisationName");
            }
        }
        /// <summary>
        /// Reads an empty string when there is no organisation. Writing with no organisation
        /// creates a new DbOrganisationModel through the Organisation setter, which raises the
        /// notification. Writing with an existing organisation renames that shared object, which
        /// changes it for every user referencing the same instance and raises no event.
        /// </summary>
        [NotMapped]
        public string OrganisationName
        {
            get
            {
                if (Organisation == null)
                    return string.Empty;

                return Organisation.Name;
            }
            set
            {
                if (Organisation == null)
                {
                    Organisation = new DbOrganisationModel();
                    Organisation.Name = value;
                }
                else
                {
                    Organisation.Name = value;
                }
            }
        }

        /// <summary>
        /// Any date in the year 1900 reads null, not only 1 Jan, so 1900-06-15 also shows as empty.
        /// Writing null stores 1900-01-01. This setter raises no change event.
        /// </summary>
        [NotMapped]
        public DateTime? LastExplorationView
        {
            get
            {
                if (LastExploration.Year != 1900)
                    return LastExploration;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    LastExploration = new DateTime(1900, 1, 1);
                else
                    LastExploration = value.Value;
            }
        }

        /// <summary>
        /// Same mapping as LastExplorationView, but this setter also notifies its own name, as do
        /// the other Next*View setters. The Last*View setters do not.
        /// </summary>
        [NotMapped]
        public DateTime? NextExplorationView
        {
            get
            {
                if (NextExploration.Year != 1900)
                    return NextExploration;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    NextExploration = new DateTime(1900, 1, 1);
                else
                    NextExploration = value.Value;

                RaisePropertyChangedEvent("NextExplorationView");
            }
        }

        /// <summary>
        /// Same year-1900 mapping for LastDrill, with no change event.
        /// </summary>
        [NotMapped]
        public DateTime? LastDrillView
        {
            get
            {
                if (LastDrill.Year != 1900)
                    return LastDrill;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    LastDrill = new DateTime(1900, 1, 1);
                else
                    LastDrill = value.Value;
            }
        }

        [NotMapped]
        public DateTime? NextDrillView
        {
            get
            {
                if (NextDrill.Year != 1900)
                    return NextDrill;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    NextDrill = new DateTime(1900, 1, 1);
                else
                    NextDrill = value.Value;

                RaisePropertyChangedEvent("NextDrillView");
            }
        }

        /// <summary>
        /// Same year-1900 mapping for LastBriefing, with no change event.
        /// </summary>
        [NotMapped]
        public DateTime? LastBriefingView
        {
            get
            {
                if (LastBriefing.Year != 1900)
                    return LastBriefing;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    LastBriefing = new DateTime(1900, 1, 1);
                else
                    LastBriefing = value.Value;
            }
        }

        [NotMapped]
        public DateTime? NextBriefingView
        {
            get
            {
                if (NextBriefing.Year != 1900)
                    return NextBriefing;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    NextBriefing = new DateTime(1900, 1, 1);
                else
                    NextBriefing = value.Value;

                RaisePropertyChangedEvent("NextBriefingView");
            }
        }

        /// <summary>
        /// Same year-1900 mapping for LastStressDuty, with no change event.
        /// </summary>
        [NotMapped]
        public DateTime? LastStressDutyView
        {
            get
            {
                if (LastStressDuty.Year != 1900)
                    return LastStressDuty;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    LastStressDuty = new DateTime(1900, 1, 1);
                else
                    LastStressDuty = value.Value;
            }
        }

        [NotMapped]
        public DateTime? NextStressDutyView
        {
            get
            {
                if (NextStressDuty.Year != 1900)
                    return NextStressDuty;
                else
                    return null;
            }
            set
            {
                if (!value.HasValue)
                    NextStressDuty = new DateTime(1900, 1, 1);
                else
                    NextStressDuty = value.Value;

                RaisePropertyChangedEvent("NextStressDutyView");
            }
        }

        /// <summary>
        /// Plain in-memory flag that raises no change event.
        /// </summary>
        [NotMapped]
        public bool IsLooked { get; set; }

        /// <summary>
        /// RowColor is not stored and does notify, so a view can update a row's appearance from
        /// code.
        /// </summary>
        [NotMapped]
        public string RowColor
        {
            get
            {
                return _rowColor;
            }
            set
            {
                _rowColor = value;
                RaisePropertyChangedEvent("RowColor");
            }
        }

        string _title;
        string _firstName;
        string _lastName;
        string _grade;
        string _department;
        string _role;
        DbOrganisationModel _organisation;
        bool _isRespiratoyCarrier;
        string _rowColor;

        /// <summary>
        /// Setting all eight dates to 1900-01-01 makes every *View property read null for a new
        /// user. Without this, their default year 1 would show as a real date. Organisation is left
        /// null, so OrganisationName reads empty at first.
        /// </summary>
        public DbUserModel()
        {
            Id = Guid.NewGuid();

            LastExploration = new DateTime(1900, 1, 1);
            NextExploration = new DateTime(1900, 1, 1);
            LastDrill = new DateTime(1900, 1, 1);
            NextDrill = new DateTime(1900, 1, 1);
            LastBriefing = new DateTime(1900, 1, 1);
            NextBriefing = new DateTime(1900, 1, 1);
            LastStressDuty = new DateTime(1900, 1, 1);
            NextStressDuty = new DateTime(1900, 1, 1);
        }

        /// <summary>
        /// Builds "First [Second] Last" with single spaces. SecondName is added only when it is
        /// non-null and non-empty, because the ?. check yields null, and null &gt; 0 is false. For
        /// example, "Anna", "", "Berg" gives "Anna Berg". A null FirstName adds nothing, so "Berg"
        /// alone gives " Berg", with a leading space.
        /// </summary>
        public string GetFullUserName()
        {
            string name = string.Empty;

            name += FirstName;
            if (SecondName?.Length > 0)
                name += " " + SecondName;
            name += " " + LastName;

            return name;
        }
    }
}
