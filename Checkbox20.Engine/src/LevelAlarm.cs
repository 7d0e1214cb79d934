using System;
using System.Collections.Generic;
using System.Linq;

namespace Checkbox20.Engine
{
    public class Alarm
    {
        public AlarmId Id { get; private set; }
        /// <summary>
        /// Level keeps the registered percent, while Value holds the absolute threshold that Check
        /// compares against.
        /// </summary>
        public decimal Level { get; set; }
        public decimal Value { get; private set; }

        public Alarm(AlarmId id, decimal level, decimal value)
        {
            Id = id;
            Level = level;
            Value = value;
        }
    }

    /// <summary>
    /// each influencial parameter gets an alarm like "LOW", "MUST_BE_REPLACED",...
    /// aditional every influencial parameter has an optional alarm to handover on confirnation
    /// 
    /// confirm alarm to get next level alarm
    /// </summary>
    public class LevelAlarm
    {
        #region ---> private List ---
        private readonly decimal maxValue;
        private readonly List<Alarm> alarms = [];
        #endregion

        #region ---> Properties ---
        public List<Alarm> Alarms { get { return alarms; } }
        /// <summary>
        /// AllAlarms keeps confirmed alarms, while Alarms drops them on confirm.
        /// </summary>
        public List<Alarm> AllAlarms { get; } = [];
        #endregion

        public LevelAlarm(decimal maxValue)
        {
            this.maxValue = maxValue;
        }

        public void Register(AlarmId id, decimal levelPercent)
        {
            // remove existing alarm before adding new 
            Deregister(id);

            // percent conversion in decimal value
            var alertValue = Math.Round(maxValue - maxValue / 100 * levelPercent, 2);

            var alarm = new Alarm(id, levelPercent, alertValue);
            alarms.Add(alarm);

            // sort descending by alert value
            alarms.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Registering again replaces the entry in both lists, because Deregister runs first.
            AllAlarms.Add(alarm);

            // sort descending by alert value
            AllAlarms.Sort((a, b) => b.Value.CompareTo(a.Value));
        }
        public void Deregister(AlarmId id)
        {
            Alarm? alarm = alarms.SingleOrDefault(a => a.Id == id);
            if (alarm != null)
            {
                alarms.Remove(alarm);
            }

            alarm = AllAlarms.SingleOrDefault(a => a.Id == id);
            if (alarm != null)
            {
                AllAlarms.Remove(alarm);
            }
        }

        /// <summary>
        /// The result is null when actValue is above every remaining threshold.
        /// </summary>
        public Alarm? Check(decimal actValue)
        {
            // if there is any result, return this / if not: null
            return alarms.FirstOrDefault(l => actValue <= l.Value);
        }
        /// <summary>
        /// remove from "List" only, AllAlarms stay
        /// </summary>
        /// <param name="alarm"></param>
        public void Confirm(Alarm? alarm)
        {
            // remove confirmed alarm (lower alert will probably next)
            if (alarm != null) alarms.Remove(alarm);
        }
    }
}
