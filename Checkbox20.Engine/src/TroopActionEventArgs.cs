/*
 * Records one engine or troop action with its time, troop number, event type and optional
 * arguments, and converts it to and from a key-value string for the CbxActions log. ToKeyValueStr
 * and the string constructor must keep the same four keys, and the arguments travel as one nested
 * string that is parsed back with the '|' and '~' separators the engine uses.
 */
using System;
using System.Globalization;
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20.Engine
{
    /// <summary>
    /// process all user actions on troops (with troopNumber)
    /// </summary>
    public class TroopActionEventArgs : EventArgs
    {
        #region ---> public properties ---
        public DateTimeOffset TimeStamp { get; private set; }
        public int TroopNumber { get; private set; }
        public CbxEventType EventType { get; private set; }
        public TTKeyValueStr? Args { get; private set; }
        #endregion

        #region ---> Constructors ---
        public TroopActionEventArgs(DateTimeOffset timeStamp, int troopNumber, CbxEventType eventType, TTKeyValueStr? args)
        {
            TimeStamp = timeStamp;
            TroopNumber = troopNumber;
            EventType = eventType;
            Args = args;
        }
        #endregion

        #region ---> FromKeyValueStrFunction ---
        public TroopActionEventArgs(string rawKvstr)
        {
            TTKeyValueStr kvstr = new(rawKvstr);
            // Parsed with the invariant culture to match ToKeyValueStr; that format carries whole
            // seconds, so the sub-second part of a timestamp is not restored.
            TimeStamp = DateTimeOffset.Parse((string)kvstr["TimeStamp"], CultureInfo.InvariantCulture);
            TroopNumber = int.Parse((string)kvstr["TroopNumber"]);
            // The event type is stored as its integer value, so renumbering CbxEventType members
            // changes the meaning of stored logs.
            EventType = (CbxEventType)int.Parse((string)kvstr["EventType"]);
            // Args is always rebuilt as an object, even when the source had none and was written
            // as an empty string.
            Args = new('|', '~', (string)kvstr["Args"]);
        }
        #endregion

        #region ---> protected ...Overrides ---
        public TTKeyValueStr ToKeyValueStr()
        {
            TTKeyValueStr kvstr = new();
            kvstr.Add("TimeStamp", TimeStamp.ToString(CultureInfo.InvariantCulture));
            kvstr.Add("TroopNumber", TroopNumber.ToString(CultureInfo.InvariantCulture));
            kvstr.Add("EventType", ((int)EventType).ToString());
            kvstr.Add("Args", Args?.ToString() ?? string.Empty);
            return kvstr;
        }
        public static TroopActionEventArgs FromKeyValueStr(string rawKvstr)
        {
            return new TroopActionEventArgs(rawKvstr);
        }
        #endregion
    }
}
