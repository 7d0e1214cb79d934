/*
 * Base for pressure calculators that relate remaining duty time to the pressure above a fixed
 * reserve. The constructor stores the usable span, start pressure minus reserve, next to the
 * original duty time, and derived classes map a remaining duty time to that span and back.
 */
using System;

namespace Checkbox20.Engine
{
    /// <summary>
    /// keeps pressure and calculates needed air if once a dutyTime passed
    /// </summary>
    public abstract class PressureCalculator
    {
        protected TimeSpan startDutyTimeSpan;
        protected decimal startPressureSpan;
        protected decimal pressureSpan;
        protected readonly decimal pressureReserve;

        public TimeSpan DutyTimeSpan { get; protected set; }

        public PressureCalculator(TimeSpan dutyTimeSpan, decimal startPressure, decimal pressureReserve) 
        {
            if (dutyTimeSpan.TotalMinutes == 0)
            {
                throw new ArgumentException("duty-time must be greater than zero!");
            }
            // Requires the reserve to lie below the start pressure, so the usable span is always
            // positive; e.g. 300 with a reserve of 60 gives a span of 240.
            if (pressureReserve >= startPressure)
            {
                throw new ArgumentException("reserve-pressure can not be greater than the start-pressure!");
            }
            startDutyTimeSpan = DutyTimeSpan = dutyTimeSpan;
            startPressureSpan = pressureSpan = startPressure - pressureReserve;
            this.pressureReserve = pressureReserve;
        }

        public abstract decimal GetActSpan(TimeSpan remainingDutyTime);
        public abstract decimal GetActValue(TimeSpan remainingDutyTime);
        public abstract void SetActValue(TimeSpan remainingDutyTime, decimal newValue);
    }

    class PressureConsumptionCalculator
    {
    }
}
