/*
 * Enumerates the action codes in an exported protocol, stored as integers that CbExportAction
 * writes as its Action element. The first block defines codes 1 to 21. The middle blocks are
 * aliases that reuse those values under export-format names. The last block adds codes 22 to 31,
 * which have no earlier equivalent.
 */
using System;

namespace IExport
{
    [Serializable]
    public enum Actions
    {
        SwitchedToOperation = 1,
        SwitchedToStandby = 2,
        Alarm = 3,
        StandbyAlarm = 4,
        OperationEnd = 5,
        OperationCanceled = 6,
        OperationTimeChanged = 7,
        OperationStart = 8,

        SwitchedToAttack = 10,
        SwitchedToDrawback = 11,
        StartPressure = 12,
        EndPressure = 13,
        BatteryStatus = 14,

        BatteryWarning = 15,
        BatteryChanged = 16,
        TargetReached = 17,
        OperationWithoutSafetySquad = 18,
        AlarmConfirmed = 19,

        TroopSignedOut = 20,
        MemberPressureChanged = 21,

        // Names the Workbench's Checkbox 2.0 export uses for the members above.
        AKTION_EINSATZ = SwitchedToOperation,
        AKTION_WACHE = SwitchedToStandby,
        AKTION_EINSATZ_NO_GUARD = OperationWithoutSafetySquad,
        AKTION_ANGRIFF_UW = StandbyAlarm,
        AKTION_ALARM = Alarm,
        AKTION_ALARM_BESTAETIGEN = AlarmConfirmed,
        AKTION_EINSATZ_END = OperationEnd,
        AKTION_EINSATZ_ABGEBROCHEN = OperationCanceled,
        AKTION_EINSATZ_START_2 = OperationStart,
        AKTION_ANGRIFF_ME = SwitchedToAttack,
        AKTION_EINSATZ_ZIEL_ERREICHT = TargetReached,
        AKTION_RUECKZUG = SwitchedToDrawback,
        AKTION_DRUCK_GEAENDERT = MemberPressureChanged,
        AKTION_BATT_WARNING = BatteryWarning,
        AKTION_STOPUHR_START = StartPressure,
        AKTION_STOPUHR_STOPP = EndPressure,
        AKTION_DOWNLOAD = TroopSignedOut,

        // Names the Workbench's CheckBox 5.1 export uses: the same meaning as a member above ...
        TEAM_START_BELT_IN = SwitchedToOperation,
        TEAM_END_BELT_IN = SwitchedToStandby,
        TEAM_ALARM = Alarm,
        NEW_ONDUTYDURATION = OperationTimeChanged,
        BATTERIE_LEVEL = BatteryStatus,
        PRES_DROP_TALLY = MemberPressureChanged,

        // ... or 5.1 actions that have none.
        TEAM_START_BELT_OUT = 22,
        TEAM_END_BELT_OUT = 23,
        OPEN_RESP = 24,
        MOTION_ALARM = 25,
        REMOTE_ALARM = 26,
        AFTER_PROCESS = 27,
        EMERGENCY_ALARM = 28,
        PRESSURE = 29,
        CONVERTED_BATTERIE_LEVEL = 30,
        CONVERTED_LED_TIME = 31
    }
}
