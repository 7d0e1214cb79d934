using System;

namespace Checkbox20.Engine
{
    /// <summary>
    /// simply initialize an interval to change to "alert it"
    /// then start a date- and time-value
    /// (call "IsTriggered" to have a watch if interval *minutes) (= timeSpan) has passed)
    /// </summary>
    public class IntervalAlarm
    {
        private TimeSpan intervalTimeSpan;

        /// <summary>
        /// MinValue is used as the not-started marker, so starting at MinValue counts as not
        /// started.
        /// </summary>
        public bool IsStarted { get { return startTime != DateTimeOffset.MinValue; } }

        private DateTimeOffset startTime = DateTimeOffset.MinValue;

        public IntervalAlarm(TimeSpan intervalTimeSpan)
        {
            this.intervalTimeSpan = intervalTimeSpan;
        }
        /// <summary>
        /// Fractional minutes are allowed. For example, 1.5 becomes 90 s.
        /// </summary>
        public IntervalAlarm(decimal intervalMinutes) : this(new TimeSpan((long)(intervalMinutes * TimeSpan.TicksPerMinute)))
        { }

        public bool IsTriggered(DateTimeOffset actTime)
        {
            if (startTime == DateTimeOffset.MinValue)
            {
                // no alert at start-value
                return false;
            }
            if (intervalTimeSpan == TimeSpan.Zero)
            {
                // no alert at zero timeSpan
                return false;
            }

            // The alarm stays triggered from the deadline onward until it is restarted.
            return actTime >= startTime + intervalTimeSpan;
        }

        public void Start(DateTimeOffset startTime, TimeSpan intervalTimeSpan)
        {
            this.startTime = startTime;
            this.intervalTimeSpan = intervalTimeSpan;
        }
        public void Start(DateTimeOffset startTime)
        {
            this.startTime = startTime;
        }
    }
}
