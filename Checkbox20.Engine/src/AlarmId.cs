namespace Checkbox20.Engine {
    /// <summary>
    /// DrawbackAlarm is registered only between target-reached and drawback or stop.
    /// </summary>
    public enum AlarmId { Alarm1 = 1, Alarm2 = 2, Alarm3 = 3, Alarm4 = 4, ZeroAlarm = 0, OvertimeAlarm = -1, StandbyAlarm = -2, DrawbackAlarm = 10,
        // device app (002) name, never raised by the engine
        MemberLeftPool = 11};
}
