/*
 * Device type entity in the DeviceTypes table, keyed by Guid, with a name, a wizard trigger
 * transition stored as an int column behind a [NotMapped] enum, and the devices of this type.
 */
using CheckBox5_1_Workbench;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("DeviceTypes")]
    public class DbDeviceTypeModel
    {
        [Key]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int WizardTriggerTransitionBackfield { get; set; }

        [NotMapped]
        public AttributWizardTriggerTransition WizardTriggerTransition { get => (AttributWizardTriggerTransition)WizardTriggerTransitionBackfield; set => WizardTriggerTransitionBackfield = (int)value; }


        /// <summary>
        /// Initialised so devices can be added before the type is saved.
        /// </summary>
        public List<DbDeviceModel> Devices { get; set; } = new List<DbDeviceModel>();

        public DbDeviceTypeModel()
        {
            // The key is made here rather than by the database, so each new instance has a
            // distinct Id before it is saved.
            Id = Guid.NewGuid();
        }
    }
}
