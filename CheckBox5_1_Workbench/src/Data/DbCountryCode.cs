/*
 * Maps the CountryCode table: an integer key and a country code string. The address input control
 * offers these codes as its country choices, and DbAddress rows refer to them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("CountryCode")]
    public class DbCountryCode
    {
        [Key]
        public int Id { get; set; }
        public string CountryCode { get; set; }

        public DbCountryCode()
        { }
        public DbCountryCode(string countryCode)
        {
            CountryCode = countryCode;
        }
    }
}
