/*
 * Maps the FormatStrings table, where each row pairs a language and an id with a required format
 * string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("FormatStrings")]
    public class FormatStringModel
    {
        public string Language { get; set; }
        public string Id { get; set; }

        [Required]
        public string FormatString { get; set; }
        /// <summary>
        /// The parameterless constructor lets Entity Framework create rows; the other one fills all
        /// three columns at once.
        /// </summary>
        public FormatStringModel()
        {
        }

        public FormatStringModel(string language, string id, string formatString)
        {
            Language = language;
            Id = id;
            FormatString = formatString;
        }
    }
}
