/*
 * Maps the DatabaseInfo table, where each row records a version number and the local time at which
 * that version was set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("DatabaseInfo")]
    public class DbInfo
    {
        [Key]
        [Required]
        public Guid Id { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public DateTime UpdateOn { get; set; }

        /// <summary>
        /// This constructor sets only the Id, so Version stays 0 and UpdateOn stays at the default
        /// DateTime until the caller sets them.
        /// </summary>
        public DbInfo()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// UpdateOn takes the local time from DateTime.Now.
        /// </summary>
        public DbInfo(int version)
        {
            Id = Guid.NewGuid();
            Version = version;
            UpdateOn = DateTime.Now;
        }

    }
}
