using System;

namespace IExport
{
    /// <summary>
    /// Numbers are part of the exported XML, so existing values must not be renumbered.
    /// </summary>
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

        /// <summary>
        /// Value 9 is unused; ActionNumber still writes any int the field holds.
        /// </summary>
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
        MemberPressureChanged = 21
    }
}
