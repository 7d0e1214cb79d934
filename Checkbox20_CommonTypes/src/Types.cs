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
        Debug,

        // device app (002) names: the start modes, and the status the states pass to
        // CbSystem.GetInstance (used only when no mode created it first)
        NORMAL = Default,
        NOSLEEP = DisableStandby,
        DEBUG = Debug,
        systemstatus_development = Debug,
        Operation = Default,
        Operational = Default,
        Standby = Default,
        Master = Default,
        Functions = Default
    }

    public enum SpeechCommand
    {
        // device app (002) names
        MemberLeftPoolAlarm = Alarm,
        TransponderActive = PutTransponder,
        RegisterTroopDataDialogDutyTimeRequired = SelectDutyTimeFirst,
        RegisterTroopDataDialogPressureRequired = SelectAirTankPressure,

        None = 0,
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
        All,

        // device app (002) names: None = no standby, Display = the display may blank, All = the
        // display may blank and the device may sleep
        Disabled = None,
        DisableOnlyPowerSave = Display,
        ActiveOperation = Display,
        Active = Display,
        Enabled = Display,
        Idle = Display,
        Disable = All,
        Sleep = All,
        InactivityAlert = All
    }

    public enum PressureCaptureScope
    {
        None,
        Troop,
        Member
    }
}
