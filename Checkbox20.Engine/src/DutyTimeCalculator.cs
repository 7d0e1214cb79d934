/*
 * Tracks remaining duty time against a clock that can be paused: time between Start and Stop
 * accumulates in passedDutyTimeSpan, and the remaining value is the current total duty time minus
 * that accumulated time and any running interval. Setting a new remaining value changes only the
 * total, while startDutyTimeSpan keeps the original total as the fixed base for all percentages.
 */
using System;

namespace Checkbox20.Engine
{
    /// <summary>
    /// start duty-time calculation anytime (constructor or Start())
    /// 
    /// call Stop() to pause operation
    /// call Start() to restart operation
    /// (gives you exactly the remaining dutyTime anytime)
    /// 
    /// remark: the calculator should not create time-rounding inaccuracy because the startDutyTime will never changed
    /// </summary>
    public class DutyTimeCalculator
    {
        private bool isStarted = false;
        private DateTimeOffset startTime;
        private readonly TimeSpan startDutyTimeSpan;
        private TimeSpan dutyTimeSpan;
        private TimeSpan passedDutyTimeSpan;

        public DutyTimeCalculator(TimeSpan dutyTimeSpan)
        {
            // Only an exactly zero span is rejected here; the percentage methods divide by the
            // start span.
            if (dutyTimeSpan.TotalMinutes == 0)
            {
                throw new ArgumentException("duty-time must be greater than zero!");
            }
            this.dutyTimeSpan = startDutyTimeSpan = dutyTimeSpan;
        }

        public void Start(DateTimeOffset startTime)
        {
            this.startTime = startTime;
            isStarted = true;
        }
        public void Stop(DateTimeOffset stopTime)
        {
            // Adds the interval since the last Start, so repeated Start/Stop pairs sum their
            // running time.
            passedDutyTimeSpan += stopTime - startTime;
            isStarted = false;
        }

        /// <summary>
        /// Example: a 30-minute total started at t and read at t plus 10 minutes gives 20 minutes;
        /// once the total is used up the result turns negative.
        /// </summary>
        public TimeSpan GetActValue(DateTimeOffset actTime)
        {
            var actDutyTimeSpan = passedDutyTimeSpan;
            if (isStarted)
            {
                actDutyTimeSpan += actTime - startTime;
            }
            return dutyTimeSpan - actDutyTimeSpan;
        }
        public decimal GetActPercentValue(DateTimeOffset actTime)
        {
            // Relative to the original total: 20 of 30 minutes remaining gives 66.666… and is
            // rounded to 66.67; values below 0, or above 100 after SetActValue raised the total,
            // are clamped.
            var dutyTimePercentage = GetActValue(actTime).Ticks * 100 / (decimal)startDutyTimeSpan.Ticks;
            if (dutyTimePercentage < 0)
            {
                return 0;
            }
            if (dutyTimePercentage > 100)
            {
                return 100;
            }
            return Math.Round(dutyTimePercentage, 2);
        }

        public void SetActValue(DateTimeOffset actTime, TimeSpan value)
        {
            var actDutyTimeSpan = passedDutyTimeSpan;
            if (isStarted)
            {
                actDutyTimeSpan += actTime - startTime;
            }
            // Moves the total so that GetActValue at actTime returns exactly value, e.g. 10
            // minutes used and a value of 25 minutes set the total to 35.
            this.dutyTimeSpan = value + actDutyTimeSpan;
        }
        public void SetActPercentValue(DateTimeOffset actTime, decimal value)
        {
            // This uses the start total, matching the base used by GetActPercentValue.
            var dutyTimeMinutes = (decimal)startDutyTimeSpan.TotalMinutes;
            // Example: a start total of 30 minutes and 50 percent give 15.00 minutes, which
            // becomes the new remaining time.
            dutyTimeMinutes = Math.Round(dutyTimeMinutes / 100 * value, 2);
            SetActValue(actTime, new TimeSpan((long)(dutyTimeMinutes * TimeSpan.TicksPerMinute)));
        }

        /// <summary>
        /// Converts a percentage of the original total to a span without changing state; 25 percent
        /// of 30 minutes is 7.50 minutes, and 100 or more returns the full original total.
        /// </summary>
        public TimeSpan CalculateDutyTimeFromPercent(decimal percentValue)
        {
            if (percentValue >= 100)
            {
                return startDutyTimeSpan;
            }
            if (percentValue == decimal.Zero)
            {
                return TimeSpan.FromSeconds(0);
            }
            return new TimeSpan((long)(Math.Round((decimal)startDutyTimeSpan.TotalMinutes * percentValue / 100, 2) * TimeSpan.TicksPerMinute));
        }
    }
}
