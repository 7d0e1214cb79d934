/*
 * One timestamped troop event; the type is stored as an integer and the arguments as free text.
 */
using System;
using Checkbox20_CommonTypes;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbEvent
    {
        public int Id { get; set; }
        public DateTimeOffset TimeStamp { get; set; }

        public CbxEventType EventType { get; set; }

        public String EventArgs { get; set; }
    }
}
