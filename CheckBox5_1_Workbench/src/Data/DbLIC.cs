/*
 * Maps the LicInfo table: a Guid key with two required flags and a required expiry date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("LicInfo")]
    public class DbLIC
    {
        [Key]
        [Required]
        public Guid Id { get; set; }

        [Required]
        public bool IsValid { get; set; }

        [Required]
        public bool IsExpired { get; set; }

        [Required]
        public DateTime ExpireOn { get; set; }

        /// <summary>
        /// Unlike the other Guid-keyed entities here, this constructor does not create an Id, so
        /// callers must set one before saving.
        /// </summary>
        public DbLIC()
        { }

    }
}
