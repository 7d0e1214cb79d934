/*
 * Parameter value per organisation, stored in table Parameter. Only the key, organisation id,
 * parameter number, the three organisation values, the default value and the group reach the
 * database. The value, range, attribute, name and description are kept in memory only.
 */
using CheckBox5_1_Workbench.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Parameter")]
    public class DbParameterModel
    {
        [Key]
        public Guid Id { get; set; }
        public Guid OrganisationId { get; set; }
        public int ParameterNr { get; set; }
        public int OrganisationValue { get; set; }
        public int OrganisationValue2 { get; set; }
        public int OrganisationValue3 { get; set; }
        public short DefaultValue { get; set; }
        public int ParameterGroup { get; set; }
        
        /// <summary>
        /// NotMapped properties are neither saved nor loaded. An entity read from the database has
        /// 0 or null here until code fills them in.
        /// </summary>
        [NotMapped]
        public short Value { get; set; }
        [NotMapped]
        public short MinValue { get; set; }
        [NotMapped]
        public short MaxValue { get; set; }
        [NotMapped]
        public int Attribut { get; set; }
        [NotMapped]
        public string Name { get; set; }
        [NotMapped]
        public string Description { get; set; }

        public DbParameterModel()
        {
            Id = Guid.NewGuid();
        }
        
        /// <summary>
        /// Builds a parameter not bound to any organisation (OrganisationId is Guid.Empty), with
        /// the same value as both OrganisationValue and DefaultValue. The ushort number widens to
        /// int without change, for example 65535 stays 65535, and pGroup is stored as its enum
        /// integer.
        /// </summary>
        public DbParameterModel(ushort parameterNr, short value, PARGROUP pGroup)
        {
            Id = Guid.NewGuid();
            OrganisationId = Guid.Empty;

            OrganisationValue = value;
            DefaultValue = value;
            ParameterNr = parameterNr;

            ParameterGroup = (int)pGroup;
        }
    }
}
