using Syvetra.Tools;

namespace Checkbox20_CommonTypes
{
    /// <summary>
    /// Inserting members shifts the numbers of the later ones, which matters wherever these are
    /// stored as numbers.
    /// </summary>
    public enum SystemStatus
    {
        Default,
        DisableStandby,
        Demo,
        Debug
    }

    public enum SpeechCommand
    {
        None,
        Alarm,
        DrawbackAlarm,
        StandbyAlarm,
        PutTransponder,
        RegisterAdditionalTruppMember,
        SelectDutyTime,
        SelectDutyTimeFirst,
        SelectAirTankPressure,
        SelectTroopForDetailedInfo,
        LowBattery,
        CanNotStartOperation,

        // device daemon (004) names
        AlarmOn_FireBrigadeTroops = Alarm,
        FirebrigadeTroopsRetreat = DrawbackAlarm,
        EquipmentBoxStandbyControl = StandbyAlarm,
        EnforceTransponderOnPlate = PutTransponder,
        EnforceTransponderOnPlateForAddedTroopMember = RegisterAdditionalTruppMember,
        NavigateWithArrowKeysToSelectOperationTime = SelectDutyTime,
        SelectOperationTimeFirst = SelectDutyTimeFirst,
        NavigateWithArrowKeysToSelectCylinderPressure = SelectAirTankPressure,
        NavigateWithArrowKeysToSelectTroop = SelectTroopForDetailedInfo,
        BatteryLow = LowBattery,
        NoStartPossibleWithThisMenuItem = CanNotStartOperation
    }

    /// <summary>
    /// The default value, 0, is None.
    /// </summary>
    public enum StandbyMode
    {
        None,
        Display,
        All
    }

    public enum PressureCaptureScope
    {
        None,
        Troop,
        Member
    }
}
