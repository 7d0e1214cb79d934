/*
 * One troop member, with a number, a name, the transponder serial and UID, an expiry date and an
 * IsBosNumber flag, plus its own attribute rows.
 */
using System;
using System.Collections.Generic;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbTroopMember
    {
        public Int32 Id { get; set; }

        public Int32 MemberNumber { get; set; }
        public String Name { get; set; }
        public String TransponderSerial { get; set; }
        public String TransponderUid { get; set; }
        public DateTimeOffset ExpiryDate { get; set; }
        public bool IsBosNumber { get; set; }

        public List<CbDbAttribute> Attributes { get; set; }
    }
}
