namespace Checkbox20.Engine {
    /// <summary>
    /// The numeric values do not follow the order of the names, so keep them fixed when storing or
    /// sending them.
    /// </summary>
    public enum TroopStatus { None, Standby = 4, Operation = 2, Attack = 1, Drawback = 3, TargetReached = 5, Finished = 6, Canceled = 7, SignedOut = 8,
        // device app (002) names; Alarm is the app's own, the engine never sets it
        Aborted = Canceled, OperationReserve = Attack, RegisterDefaultLoggedOut = Finished, TemperatureDefaultLoggedOut = Canceled,
        Registered = Standby, Operating = Operation, Active = Operation, Suspended = Standby, Alarm = 9 };
}
