/*
 * Duty time selections: None plus four slots, with alias names sharing their values.
 */
namespace Checkbox20.Engine {
    public enum DutyTimeId { None, DutyTime1, DutyTime2, DutyTime3, DutyTime4,
        // device app (002) names
        Undefined = None, Duty0 = None, TypeI = DutyTime1, TypeII = DutyTime2, TypeIII = DutyTime3, TypeIV = DutyTime4};
}
