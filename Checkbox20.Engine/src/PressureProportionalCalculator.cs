/*
 * Assumes pressure falls linearly with duty time: the usable span scales with the share of duty
 * time remaining, and the reserve is added back for the absolute value.
 */
using System;

namespace Checkbox20.Engine
{
    /// <summary>
    /// keeps pressure and calculates needed air if once a dutyTime passed
    /// </summary>
    public class PressureProportionalCalculator : PressureCalculator
    {
        public PressureProportionalCalculator(TimeSpan dutyTimeSpan, decimal startPressure, decimal pressureReserve) : base(dutyTimeSpan, startPressure, pressureReserve) {
        }

        public override decimal GetActSpan(TimeSpan remainingDutyTime)
        {
            if (DutyTimeSpan.TotalMinutes > 0)
            {
                // Example: a span of 240 over 30 minutes with 15 minutes left gives 120.00, and
                // GetActValue adds the reserve of 60 for 180; negative remaining time is clamped
                // to a zero span.
                var actPressureSpan = Math.Round(pressureSpan / (decimal)DutyTimeSpan.TotalMinutes * (decimal)remainingDutyTime.TotalMinutes, 2);
                return actPressureSpan >= 0 ? actPressureSpan : 0M;
            }
            return 0;
        }

        public override decimal GetActValue(TimeSpan remainingDutyTime)
        {
            return GetActSpan(remainingDutyTime) + pressureReserve;
        }

        public override void SetActValue(TimeSpan remainingDutyTime, decimal newValue)
        {
            // Rescales the duty time to the new pressure at the original minutes-per-pressure
            // rate: 30 / 240 × (180 − 60) gives 15 minutes, and the span becomes 120.
            var dutyTimeSpan = (decimal)startDutyTimeSpan.TotalMinutes / startPressureSpan * (newValue - pressureReserve);
            DutyTimeSpan = new TimeSpan((long)(dutyTimeSpan * TimeSpan.TicksPerMinute));
            this.pressureSpan = newValue - pressureReserve;
        }
    }
}
