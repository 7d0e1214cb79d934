/*
 * Groups the enumerations used for stored data, settings, user levels and protocol content. Many
 * members carry explicit integer values, and several enums leave gaps in their numbering. Casting
 * a stored integer that falls in a gap, or outside the range, gives a value that matches no named
 * member. Members are therefore not renumbered freely.
 */
using System.Collections.Generic;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Runs from 1 to 16 without gaps, so 0 matches no member.
    /// </summary>
    internal enum ACTION_STATUS
    {
        STATUS_EINSATZ = 1,
        STATUS_BEREITSCHAFT = 2,
        STATUS_ALARM = 3,
        STATUS_BEREITSCHAFTS_ALARM = 4,
        STATUS_EINSATZ_ENDE = 5,
        STATUS_ABBRUCH = 6,
        STATUS_ESZ_CHANGE = 7,
        STATUS_BEGINN = 8,
        STATUS_ERROR = 9,
        STATUS_ANMARSCH = 10,
        STATUS_RÜCKZUG = 11,
        STATUS_OV_WARNUNG = 12,
        STATUS_BATT_CHANGED = 13,
        STATUS_BATT_WARNING = 14,
        STATUS_END_PRESSURE_STAT = 15,
        STATUS_ATTRIBUTE = 16
    }

    public enum ATTRIBUT_TYPE
    {
        NUMERIC = 0,
        TEXT = 1,
        LOG_KEEPER = 2,
    }

    /// <summary>
    /// Explicit values skip 3, 8 and 15. Layout is 1 and DateTimeMask 2; DbCreateBackup restarts at
    /// 4, so AdminPw is 7. ReportImageName is 9, so DispTestProtocol is 14. UserAlarmMonth is 16,
    /// so UseTransponderUidForExport ends at 21.
    /// </summary>
    public enum Appsettings
    {
        Layout = 1,
        DateTimeMask,
        DbCreateBackup = 4,
        DbRemoveBackup,
        DbBackupPath,
        AdminPw,
        ReportImageName = 9,
        ReportTitle,
        ReportDefaultProtocol,
        DispDutyProtocol,
        DispDrillProtocol,
        DispTestProtocol,
        UserAlarmMonth = 16,
        AutoSetNextDutyInMonth,
        AutoSetNextInstructionInMonth,
        AutoSetNextStressDutyInMonth,
        AdminLogin,
        UseTransponderUidForExport
    }

    public enum AttributType
    {
        Numeric,
        List,
        Device,
        Transponder
    }

    public enum AttributViewPosition
    {
        None,
        Header,
        Footer,
        TroopList
    }

    public enum AttributWizardTriggerTransition
    {
        None,
        FromStandbyToOperation,
        OnTroopMemberRegistration,
        OnTroopMemberUnRegistration,
        OnTroopRegistration,
        OnTroopUnRegistration
    }

    public enum AttributePresence
    {
        DuringOperation,
        AfterOperation
    }

    public enum AttributeScope
    {
        Operation,
        Troop,
        Member
    }

    public enum CHECKBOX_MODEL
    {
        CHECKBOX_RS232,
        CHECKBOX_USB
    }

    public enum CONFIG
    {
        DatabasePath,
        Language,
        SQL_USE_EXT_SERVER,
        SQL_SERVER_NAME,
        SQL_DB_NAME,
        SQL_USER,
        SQL_USER_PW
    }

    public enum CategoryType
    {
        Unknown,
        System,
        User,
        Protocol,
        Log
    }

    /// <summary>
    /// Starts at 1, so INIT_FAILED is 2 and RESTART is 3; 0 matches no member.
    /// </summary>
    enum DB_INIT_STATUS
    {
        INIT_COMPLETED = 1,
        INIT_FAILED,
        RESTART
    }

    public enum DISP_USERDATA
    {
        NONE = 0,
        ORGANISATION,
        ALL
    }

    public enum EventFormatType
    {
        AppStarted,
        UserChanged,
        ProtocolChanged,
        Default
    }

    public enum EventType
    {
        System= 0,
        G26,
        Training,
        EditUser,
        EditProtocol,
        EditOrganisation,
        SystemLog
    }

    /// <summary>
    /// ALL is 0 and the remaining groups follow as 1 through 8, ending with ADMIN.
    /// </summary>
    public enum PARGROUP
    {
        ALL = 0,
        COMMON,
        DUTY_TIME_1,
        DUTY_TIME_2,
        DUTY_TIME_3,
        DUTY_TIME_4,
        SQUAD,
        PRESSURE,
        ADMIN
    }

    /// <summary>
    /// Action code of the protocol entries read from a Checkbox 2.0. The reports treat every
    /// action from 1000 on as a Checkbox 2.0 event.
    /// </summary>
    public enum ProtocolEntryType
    {
        Checkbox20Event = 1000
    }

    /// <summary>
    /// Explicit values from 0 to 3, with NONE at 0 as the default.
    /// </summary>
    public enum PRESSURE_UNIT
    {
        NONE = 0,
        BAR=1,
        PSI=2,
        PERCENT = 3
    }

    public enum PROTOCOL_TYPE
    {
        NONE = 0,
        DUTY = 1,
        DRILL = 2,
        TEST = 3, 
        INSTRUCTION = 4,
        STRESS_DUTY = 5,
    }

    /// <summary>
    /// Uses the non-consecutive values 1, 5, 7 and 10, so an integer between them matches no
    /// member.
    /// </summary>
    public enum ParUserlevel
    {
        Customer=1,
        Admin=5,
        TORVEDEX=7,
        Developer=10
    }

    /// <summary>
    /// Implicit values: MALE 0, FEMALE 1, DIVERSE 2.
    /// </summary>
    public enum SEX
    {
        MALE = 0,
        FEMALE,
        DIVERSE 
    }

    public enum TEAM_TYPE
    {
        DEFAULT = 0,
        PROTECTION_TEAM = 1,
        CHEMICAL_TEAM = 2,
        LONG_TERM_TEAM = 3,
        ANM = 4,
        FIRE_DRILL = 5
    }

    /// <summary>
    /// Starts at 1, so RemoveFromUser is 2.
    /// </summary>
    public enum TallyEvent
    {
        AddToUser=1, 
        RemoveFromUser
    }

    /// <summary>
    /// Uses the values 0, 1, 3, 5, 9 and 10. USER5 and ADMIN are distinct values even though the
    /// existing comments label both as administrator.
    /// </summary>
    public enum USERLEVEL
    {
        NONE = 0,
        USER1 = 1,   // Benutzer 1
        USER3 = 3,   // Wartung
        USER5 = 5,   // Administrator
        ADMIN = 9,   // Administrator
        TORVEDEX = 10     // TORVEDEX - Service
    }
}
