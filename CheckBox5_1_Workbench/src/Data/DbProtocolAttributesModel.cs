/*
 * Maps the ProtocolAttributes table: a timestamped name and value pair with a scope, an optional
 * team reference, a member serial and a modified flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("ProtocolAttributes")]
    public class DbProtocolAttributesModel
    {
        [Key]
        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public AttributeScope Scope { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// This reference is not virtual, so Entity Framework loads the team only when a query
        /// explicitly includes it.
        /// </summary>
        public DbTeamModel Troop { get; set; }
        public string MemberSerial { get; set; }
        public bool IsModified { get; set; }


        public DbProtocolAttributesModel() { }
    }
}
