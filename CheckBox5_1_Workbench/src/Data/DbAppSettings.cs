/*
 * Stores one application setting as a row of the AppSettings table. The key is the integer value
 * of an Appsettings enum member, and the value is kept as text.
 */
using CheckBox5_1_Workbench;
using System;
using System.Security;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Windows;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("AppSettings")]
    public class DbAppSettings
    {
        /// <summary>
        /// The key is not generated by the database, so each enum member's integer value is the key
        /// itself, and each setting has at most one row.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Key { get; set; }
        public string Value { get; set; }

        public DbAppSettings()
        {
        }

        /// <summary>
        /// The value is stored through ToString, so readers must parse the text back, and a null
        /// value throws here.
        /// </summary>
        public DbAppSettings(Appsettings key, object value)
        {
            Key = (int)key;
            Value = value.ToString();
        }

    }
}
