/*
 * Enumerates the kinds of event a Checkbox 2.0 reports. None is zero, and each later member counts
 * up by one in the order it is declared.
 */
namespace CheckBox5_1_Workbench
{
    internal enum Checkbox20EventType
    {
        None = 0,
        Operation,
        Standby,
        Alarm,
        OperationEnd,
        OperationCanceled,
        PressureChanged,
        Attack,
        Drawback,
        PressureStart,
        PressureEnd,
        BattWarning,
        AttributAdded,
        OperationTargetReached,
        SafetySquad,
        StartOperationNoSafetySquad,
        ConfirmAlarm,
        SignedOut,
        OperationStart
    }
}
