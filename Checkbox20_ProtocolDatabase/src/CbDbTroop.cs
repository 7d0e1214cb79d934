/*
 * A troop within an operation, holding its type, the chosen duty time, the air tank pressure,
 * reserve and volume, and the pressure unit as text. Members, events and attributes are
 * one-to-many children, so EF adds a key column to each child table that points back to the troop.
 */
using System;
using System.Collections.Generic;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbTroop
    {
        public Int32 Id { get; set; }

        public Int32 TroopNumber { get; set; }
        public Int32 TroopType { get; set; }
        public Int32 SelectedDutyTime { get; set; }
        public Int32 SelectedDutyTimeId { get; set; }
        public Int32 SelectedAirtankPressure { get; set; }
        public Int32 SelectedAirtankReserve { get; set; }
        public Int32 SelectedAirtankVolume { get; set; }
        public string AirtankPressureUnit { get; set; }
        public List<CbDbTroopMember> TroopMember { get; set; }

        public List<CbDbEvent> Events { get; set; }

        public List<CbDbAttribute> Attributes { get; set; }
    }
}
