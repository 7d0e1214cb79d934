namespace Checkbox20.Engine {
    /// <summary>
    /// Only DutyTime4 can enable percent mode; None registers no level alarms.
    /// </summary>
    public enum DutyTimeId { None, DutyTime1, DutyTime2, DutyTime3, DutyTime4};
}
