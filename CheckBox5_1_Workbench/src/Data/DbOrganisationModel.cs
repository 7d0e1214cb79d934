/*
 * Organisation with name, postal code, city, street, phone and fax, stored in table
 * Organisationen. The constructor assigns a new Guid and an empty Name, so a fresh organisation
 * never reports a null name through DbUserModel.OrganisationName.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Organisationen")]
    public class DbOrganisationModel
    {
        [Key]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string PLZ { get; set; }

        public string City { get; set; }

        public string Street { get; set; }

        public string TelNr { get; set; }

        public string FaxNr { get; set; }

        public DbOrganisationModel()
        {
            Id = Guid.NewGuid();
            Name = string.Empty;
        }
    }
}
