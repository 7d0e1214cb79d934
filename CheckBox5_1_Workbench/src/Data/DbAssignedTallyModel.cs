/*
 * Row of table "AssigendTally" that links a tally serial number to a protocol and a user by their
 * Guid ids. Each new instance gets its own Guid key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("AssigendTally")]
    public class DbAssignedTallyModel
    {
        [Key]
        public Guid Id { get; set; }

        public string TallySerialNr { get; set; }

        public Guid ProtocolId { get; set; }

        public Guid UserId { get; set; }

        public DbAssignedTallyModel()
        {
            Id = Guid.NewGuid();
        }
    }
}
