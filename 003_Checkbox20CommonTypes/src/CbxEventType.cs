namespace Checkbox20_CommonTypes
{
    /// <summary>
    /// The numeric values follow declaration order, so inserting a member in the middle changes the
    /// values of every later member wherever they are stored or sent.
    /// </summary>
    public enum CbxEventType
    {
        None,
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
        OperationStart,
        TroopCreated,
        TroopMemberCreated,
        TroopMemberDestroyed,
        OpeningTroopCleaned,
        OpeningTroopFinished,
        TroopDestroyed,
        TroopTypeChanged
    }
}
