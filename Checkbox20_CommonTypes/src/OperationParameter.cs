/*
 * Carries a set of operation settings that other code can only read: the member minimum, alarm
 * intervals, pressure unit, percent and drawback flags, four alarm levels for each of four duty
 * times, and the logout timeout. It also converts these settings to and from a text form. One
 * constructor takes every value positionally, as CbParameters.GetOperationParameter supplies them.
 * ToKeyValueStr writes each public property under its own name through TTKeyValueStr, and the
 * string constructor or FromKeyValueStr reads such a text back by matching keys to property names
 * through reflection.
 */
using System.ComponentModel;
using System.Reflection;
using Syvetra.Tools;

namespace Checkbox20_CommonTypes
{
    public class OperationParameter
    {
        /// <summary>
        /// Both sides need the same separator pair, because the string constructor parses with
        /// exactly these characters what ToKeyValueStr wrote.
        /// </summary>
        private const char KeyValStrSepChar = '#';
        private const char KeyValStrRelationChar = '+';

        /// <summary>
        /// The setters are private, yet reflection in the string constructor still assigns them, so
        /// every value can come from either constructor.
        /// </summary>
        public int MinimalNumberOfMember { get; private set; }
        public int StandbyAlarmIntervalTime { get; private set; }
        public int OvertimeAlarmIntervalTime { get; private set; }
        public string PressureUnit { get; private set; } = string.Empty;
        public bool IsPercentModeEnabled { get; private set; }
        public bool IsDrawbackForDutyTime1Enabled { get; private set; }
        public bool IsDrawbackForDutyTime2Enabled { get; private set; }
        public bool IsDrawbackForDutyTime3Enabled { get; private set; }
        public bool IsDrawbackForDutyTime4Enabled { get; private set; }
        public int AlarmLevel1OfDutTime1 { get; private set; }
        public int AlarmLevel2OfDutTime1 { get; private set; }
        public int AlarmLevel3OfDutTime1 { get; private set; }
        public int AlarmLevel4OfDutTime1 { get; private set; }
        public int AlarmLevel1OfDutTime2 { get; private set; }
        public int AlarmLevel2OfDutTime2 { get; private set; }
        public int AlarmLevel3OfDutTime2 { get; private set; }
        public int AlarmLevel4OfDutTime2 { get; private set; }
        public int AlarmLevel1OfDutTime3 { get; private set; }
        public int AlarmLevel2OfDutTime3 { get; private set; }
        public int AlarmLevel3OfDutTime3 { get; private set; }
        public int AlarmLevel4OfDutTime3 { get; private set; }
        public int AlarmLevel1OfDutTime4 { get; private set; }
        public int AlarmLevel2OfDutTime4 { get; private set; }
        public int AlarmLevel3OfDutTime4 { get; private set; }
        public int AlarmLevel4OfDutTime4 { get; private set; }
        public int LogoutTimeoutTime { get; private set; }
        public bool RemainAlarmLevelsInDrawbackMode { get; private set; }

        /// <summary>
        /// The parameter order is fixed and callers pass everything positionally. Reordering or
        /// inserting a parameter silently shifts values between properties of the same type, such
        /// as the sixteen alarm levels, unless every call is changed too.
        /// </summary>
        public OperationParameter
        (
            int minimalNumberOfMember,
            int standbyAlarmIntervalTime,
            int overtimeAlarmIntervalTime,
            string pressureUnit,
            bool isPercentModeEnabled,
            bool isDrawbackForDutyTime1Enabled,
            bool isDrawbackForDutyTime2Enabled,
            bool isDrawbackForDutyTime3Enabled,
            bool isDrawbackForDutyTime4Enabled,
            int alarmLevel1OfDutTime1,
            int alarmLevel2OfDutTime1,
            int alarmLevel3OfDutTime1,
            int alarmLevel4OfDutTime1,
            int alarmLevel1OfDutTime2,
            int alarmLevel2OfDutTime2,
            int alarmLevel3OfDutTime2,
            int alarmLevel4OfDutTime2,
            int alarmLevel1OfDutTime3,
            int alarmLevel2OfDutTime3,
            int alarmLevel3OfDutTime3,
            int alarmLevel4OfDutTime3,
            int alarmLevel1OfDutTime4,
            int alarmLevel2OfDutTime4,
            int alarmLevel3OfDutTime4,
            int alarmLevel4OfDutTime4,
            int logoutTimeoutTime,
            bool remainAlarmLevelsInDrawbackMode
            )
        {
            MinimalNumberOfMember = minimalNumberOfMember;
            StandbyAlarmIntervalTime = standbyAlarmIntervalTime;
            OvertimeAlarmIntervalTime = overtimeAlarmIntervalTime;
            PressureUnit = pressureUnit;
            IsPercentModeEnabled = isPercentModeEnabled;

            IsDrawbackForDutyTime1Enabled = isDrawbackForDutyTime1Enabled;
            IsDrawbackForDutyTime2Enabled = isDrawbackForDutyTime2Enabled;
            IsDrawbackForDutyTime3Enabled = isDrawbackForDutyTime3Enabled;
            IsDrawbackForDutyTime4Enabled = isDrawbackForDutyTime4Enabled;

            AlarmLevel1OfDutTime1 = alarmLevel1OfDutTime1;
            AlarmLevel2OfDutTime1 = alarmLevel2OfDutTime1;
            AlarmLevel3OfDutTime1 = alarmLevel3OfDutTime1;
            AlarmLevel4OfDutTime1 = alarmLevel4OfDutTime1;

            AlarmLevel1OfDutTime2 = alarmLevel1OfDutTime2;
            AlarmLevel2OfDutTime2 = alarmLevel2OfDutTime2;
            AlarmLevel3OfDutTime2 = alarmLevel3OfDutTime2;
            AlarmLevel4OfDutTime2 = alarmLevel4OfDutTime2;

            AlarmLevel1OfDutTime3 = alarmLevel1OfDutTime3;
            AlarmLevel2OfDutTime3 = alarmLevel2OfDutTime3;
            AlarmLevel3OfDutTime3 = alarmLevel3OfDutTime3;
            AlarmLevel4OfDutTime3 = alarmLevel4OfDutTime3;

            AlarmLevel1OfDutTime4 = alarmLevel1OfDutTime4;
            AlarmLevel2OfDutTime4 = alarmLevel2OfDutTime4;
            AlarmLevel3OfDutTime4 = alarmLevel3OfDutTime4;
            AlarmLevel4OfDutTime4 = alarmLevel4OfDutTime4;

            LogoutTimeoutTime = logoutTimeoutTime;

            this.RemainAlarmLevelsInDrawbackMode = remainAlarmLevelsInDrawbackMode;
        }

        /// <summary>
        /// Only keys equal to a public property name are applied. Unknown keys are ignored, and
        /// missing ones leave the defaults 0, false or an empty PressureUnit. Each text is turned
        /// into the property's type with its TypeDescriptor converter using the invariant culture,
        /// so "True" or "2" work, while a text the converter cannot read throws out of the
        /// constructor.
        /// </summary>
        public OperationParameter(string rawKvstr)
        {
            var kvstr = new TTKeyValueStr(KeyValStrSepChar, KeyValStrRelationChar, rawKvstr);
            foreach (var propInfo in GetType().GetProperties())
            {
                if (kvstr.ContainsKey(propInfo.Name))
                {
                    var converter = TypeDescriptor.GetConverter(propInfo.PropertyType);
                    propInfo.SetValue(this, converter.ConvertFromInvariantString((string)kvstr[propInfo.Name]));
                }
            }
        }

        /// <summary>
        /// Property order from GetProperties does not matter, because reading matches by name.
        /// Values are written with ToString(): MinimalNumberOfMember 2 is stored under the key
        /// "MinimalNumberOfMember" as "2", and a bool becomes "True" or "False", which the
        /// BooleanConverter reads back. A null PressureUnit is written as an empty string.
        /// </summary>
        public string ToKeyValueStr()
        {
            TTKeyValueStr kvstr = new (KeyValStrSepChar, KeyValStrRelationChar);

            foreach (var propInfo in GetType().GetProperties())
                kvstr.Add(propInfo.Name, propInfo.GetValue(this)?.ToString() ?? string.Empty);

            return kvstr.ToString();
        }

        /// <summary>
        /// Gives the same result as the string constructor and throws wherever that constructor
        /// throws.
        /// </summary>
        public static OperationParameter FromKeyValueStr(string rawKvstr)
        {
            return new OperationParameter(rawKvstr);
        }
    }
}
