/*
 * One operation run, with its number, Guid identity, active flag, start and end times and firmware
 * string. Troops and Attributes are one-to-many navigations, and EF fills them only when a query
 * includes them.
 */
using System;
using System.Collections.Generic;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbOperation
    {
        public int Id { get; set; }
        public int OperationNumber { get; set; }    
        public Guid UniqueOperationId { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset StartTimeStamp { get; set; }
        public DateTimeOffset EndTimeStamp { get; set; }
        public String FirmwareVersion { get; set; }

        public List<CbDbTroop> Troops { get; set; }

        public List<CbDbAttribute> Attributes { get; set; }
    }
}
