using System;
using System.Collections.Generic;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Reports
{
    // Plain data classes that PrintReport fills and hands to the report designer and printer as
    // data source; every list starts empty.

    /// <summary>
    /// One troop of a protocol in the protocol report.
    /// </summary>
    public class ReportProtocolModel
    {
        public int DutyTime { get; set; }
        public string Pressure { get; set; }
        public int OnDutyTimeSec { get; set; }
        public int StandByTimeSec { get; set; }
        public int SquadCount { get; set; }
        public int SquadNr { get; set; }
        public string ProtocolNr { get; set; }
        public string SquadStartTime { get; set; }
        public string SquadEndTime { get; set; }
        public string SquadType { get; set; }
        public List<string> MemberList { get; set; } = new List<string>();
        public string MemberListSerialized { get; set; }
        public int StartPressure { get; set; }
        public int EndPressure { get; set; }
        public List<ReportProtocolActionModel> ActionList { get; set; } = new List<ReportProtocolActionModel>();
    }

    /// <summary>
    /// One line of a troop's course in the protocol report.
    /// </summary>
    public class ReportProtocolActionModel
    {
        public string ActionTime { get; set; }
        public string Action { get; set; }
    }

    /// <summary>
    /// One operation of one person in the duty list per person, with the person's totals.
    /// </summary>
    public class ReportUserDutyListModel
    {
        public string UserName { get; set; }
        /// <summary>
        /// DateTime cannot be null; a date that was never set reads as DateTime.MinValue.
        /// </summary>
        public DateTime DutyDate { get; set; }
        public string DutyNr { get; set; }
        public int DutyTime { get; set; }
        public int StandByTime { get; set; }
        public int IsDrill { get; set; }
        public int TeamNr { get; set; }
        /// <summary>
        /// The person's totals are the same on every row of that person.
        /// </summary>
        public int SumDutyTime { get; set; }
        public int SumStandByTime { get; set; }
    }

    /// <summary>
    /// Whole export for the user-defined reports: persons, operations, devices, transponders.
    /// </summary>
    public class GenericProtocolModel
    {
        /// <summary>
        /// These list initializers apply only to new objects; a setter can still assign null, so
        /// code reading Persons, Operations and the other lists must allow for that.
        /// </summary>
        public List<GenericPersonModel> Persons { get; set; } = new List<GenericPersonModel>();
        public List<GenericOperationModel> Operations { get; set; } = new List<GenericOperationModel>();
        public List<GenericDeviceModel> Devices { get; set; } = new List<GenericDeviceModel>();
        public List<GenericTransponderUseModel> TransponderUseList { get; set; } = new List<GenericTransponderUseModel>();
    }

    public class GenericPersonModel
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string SecondName { get; set; }
        public string LastName { get; set; }
        public string Grade { get; set; }
        public string Department { get; set; }
        public string Role { get; set; }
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
        public bool IsRespiratoryCarrier { get; set; }
        /// <summary>
        /// The eight dates are non-nullable: a caller without a date has to pass some value, and
        /// default(DateTime) is DateTime.MinValue.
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
        public string TransponderSerialNr { get; set; }

        /// <summary>
        /// Takes all 39 values by position, in the order the properties are declared. Many strings
        /// and DateTimes sit side by side, so two swapped arguments still compile and land in the
        /// wrong fields. Declaring this constructor removes the parameterless one, so a serializer
        /// that needs one cannot create this type.
        /// </summary>
        public GenericPersonModel(string title, string firstName, string secondName, string lastName,
            string grade, string department, string role, string street, string ldkz, string plz,
            string city, bool isMale, int sex, string phone1, string phone2, string phone3,
            string email, string bos, string dutyNr, string guard, int progrIndex,
            string geoInformation, string passNr, string drivingLicence, bool hasAbility1,
            bool hasAbility2, bool isRespiratoryCarrier, DateTime lastExploration,
            DateTime nextExploration, DateTime lastDrill, DateTime nextDrill,
            DateTime lastBriefing, DateTime nextBriefing, DateTime lastStressDuty,
            DateTime nextStressDuty, string family, string insurance, string insuranceNr,
            string transponderSerialNr)
        {
            Title = title;
            FirstName = firstName;
            SecondName = secondName;
            LastName = lastName;
            Grade = grade;
            Department = department;
            Role = role;
            Street = street;
            LDKZ = ldkz;
            PLZ = plz;
            City = city;
            IsMale = isMale;
            Sex = sex;
            Phone1 = phone1;
            Phone2 = phone2;
            Phone3 = phone3;
            Email = email;
            BOS = bos;
            DutyNr = dutyNr;
            Guard = guard;
            ProgrIndex = progrIndex;
            GeoInformation = geoInformation;
            PassNr = passNr;
            DrivingLicence = drivingLicence;
            HasAbility1 = hasAbility1;
            HasAbility2 = hasAbility2;
            IsRespiratoryCarrier = isRespiratoryCarrier;
            LastExploration = lastExploration;
            NextExploration = nextExploration;
            LastDrill = lastDrill;
            NextDrill = nextDrill;
            LastBriefing = lastBriefing;
            NextBriefing = nextBriefing;
            LastStressDuty = lastStressDuty;
            NextStressDuty = nextStressDuty;
            Family = family;
            Insurance = insurance;
            InsuranceNr = insuranceNr;
            TransponderSerialNr = transponderSerialNr;
        }
    }

    public class GenericOperationModel
    {
        public string OperationNumber { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Attributes are kept on three levels: operation, troop and member. Each entry also
        /// carries its own Scope.
        /// </summary>
        public List<GenericAttriuteModel> Attributes { get; set; } = new List<GenericAttriuteModel>();
        public List<GenericTroopModel> Troops { get; set; } = new List<GenericTroopModel>();
    }

    public class GenericTroopModel
    {
        public int TroopNumber { get; set; }
        public int DutyTime { get; set; }
        /// <summary>
        /// An int here, while ReportProtocolModel.Pressure is a string; copying between the two
        /// needs a format or a parse.
        /// </summary>
        public int Pressure { get; set; }
        public int OperationTimeSec { get; set; }
        public int StandByTimeSec { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string TroopType { get; set; }
        public List<GenericAttriuteModel> Attributes { get; set; } = new List<GenericAttriuteModel>();
        public List<GenericActionModel> Actions { get; set; } = new List<GenericActionModel>();
        public List<GenericMemberModel> Members { get; set; } = new List<GenericMemberModel>();
    }

    public class GenericMemberModel
    {
        public string Name { get; set; }
        public string Serialnumber { get; set; }
        public string Uid { get; set; }
        public int StartPressure { get; set; }
        public int EndPressure { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<GenericAttriuteModel> Attributes { get; set; } = new List<GenericAttriuteModel>();
    }

    public class GenericActionModel
    {
        public DateTime TimeStamp { get; set; }
        public string Action { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// One attribute value and the time span it held (end = DateTime.MinValue while open).
    /// </summary>
    public class GenericAttriuteModel
    {
        public DateTime StartTimeStamp { get; set; }
        /// <summary>
        /// Test for an open span by comparing with DateTime.MinValue, not null, because DateTime
        /// cannot be null.
        /// </summary>
        public DateTime EndTimeStamp { get; set; }
        public AttributeScope Scope { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class GenericDeviceModel
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public string Manufacturer { get; set; }
        public DateTime MaintenanceDate { get; set; }

        /// <summary>
        /// Type, name, serial and manufacturer are four strings in a row, so the order of the
        /// arguments is the only thing that keeps them apart.
        /// </summary>
        public GenericDeviceModel(string type, string name, string serial, string manufacturer, DateTime maintenanceDate)
        {
            Type = type;
            Name = name;
            Serial = serial;
            Manufacturer = manufacturer;
            MaintenanceDate = maintenanceDate;
        }
    }

    public class GenericTransponderUseModel
    {
        public string Name { get; set; }
        public string FullUserName { get; set; }
        public string SerialNr { get; set; }
        public string Uid { get; set; }
        public DateTime AddToUser { get; set; }
        public DateTime RemoveFromUser { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Four strings come first, then four dates, all by position. RemoveFromUser is
        /// non-nullable, so a transponder still assigned carries whatever the caller passed.
        /// </summary>
        public GenericTransponderUseModel(string name, string fullUserName, string serialNr, string uid,
            DateTime addToUser, DateTime removeFromUser, DateTime expiryDate, DateTime lastSeen)
        {
            Name = name;
            FullUserName = fullUserName;
            SerialNr = serialNr;
            Uid = uid;
            AddToUser = addToUser;
            RemoveFromUser = removeFromUser;
            ExpiryDate = expiryDate;
            LastSeen = lastSeen;
        }
    }
}
