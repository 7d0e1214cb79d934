/*
 * Maps a row of the Address table for Entity Framework: an integer key, a reference to a country
 * code entity, a post code and a site name. The address input control shows the site names of rows
 * found by country and post code.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Address")]
    public class DbAddress
    {
        [Key]
        public int Id { get; set; }
        public DbCountryCode CountryCode { get; set; }
        public string PostCode { get; set; }
        public string Site { get; set; }

        /// <summary>
        /// The parameterless constructor lets Entity Framework create rows; the other one fills
        /// every field except the key.
        /// </summary>
        public DbAddress()
        { }
        public DbAddress(DbCountryCode countryCode, string postCode, string site)
        {
            CountryCode = countryCode;
            PostCode = postCode;
            Site = site;
        }
    }
}
