/*
 * Maps the Devices table and also serves as a bindable view model: each mapped setter raises a
 * change notice through ViewModelBase. MaintenanceDate cannot be null, so a year of 1900 means "no
 * maintenance date", and MaintenanceDateView turns that marker into null and back for the UI.
 * OrganisationName lets the UI read and write the organisation's name directly. RowColor is not
 * mapped and lives only in memory for display.
 */
using CheckBox5_1_Workbench.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Runtime.CompilerServices;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Devices")]
    public class DbDeviceModel : ViewModelBase
    {
        /// <summary>
        /// The constructor assigns a new Guid, so a device has its key before it is first saved.
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChangedEvent(nameof(Name));
            }
        }


        private string _manufacturer;
        public string Manufacturer
        {
            get { return _manufacturer; }
            set
            {
                _manufacturer = value;
                RaisePropertyChangedEvent(nameof(Manufacturer));
            }
        }


        private string _serial;
        public string Serial
        {
            get { return _serial; }
            set
            {
                _serial = value;
                RaisePropertyChangedEvent(nameof(Serial));
            }
        }

        private DateTime _maintenanceDate;
        public DateTime MaintenanceDate
        {
            get { return _maintenanceDate; }
            set
            {
                _maintenanceDate = value;
                RaisePropertyChangedEvent(nameof(MaintenanceDate));
            }
        }


        private DbOrganisationModel _organisation;
        /// <summary>
        /// The property is virtual so Entity Framework can lazy-load the organisation through a
        /// proxy.
        /// </summary>
        public virtual DbOrganisationModel Organisation
        {
            get { return _organisation; }
            set
            {
                _organisation = value;
                RaisePropertyChangedEvent(nameof(Organisation));
            }
        }

        /// <summary>
        /// Reading gives an empty string when no organisation is attached. Writing in that case
        /// creates a new organisation with the given name and attaches it.
        /// </summary>
        [NotMapped]
        public string OrganisationName
        {
            get
            {
                if (Organisation == null)
                    return string.Empty;

                return Organisation.Name;
            }

            set
            {
                if (Organisation == null)
                {
                    Organisation = new DbOrganisationModel();
                    Organisation.Name = value;
                }
                else
                {
                    Organisation.Name = value;
                }
            }
        }

        /// <summary>
        /// The check tests only the year. For example, 1900-06-15 also reads as null, and writing
        /// null always stores 1900-01-01.
        /// </summary>
        [NotMapped]
        public DateTime? MaintenanceDateView
        {
            get
            {
                if (MaintenanceDate.Year == 1900)
                    return null;

                return MaintenanceDate;
            }

            set
            {
                if (value is null)
                    MaintenanceDate = new DateTime(1900, 1, 1);
                else
                    MaintenanceDate = (DateTime)value;
            }
        }

        private string _rowColor;
        [NotMapped]
        public string RowColor
        {
            get { return _rowColor; }
            set
            {
                _rowColor = value;
                RaisePropertyChangedEvent(nameof(RowColor));
            }
        }

        /// <summary>
        /// The maintenance date starts at the 1900 marker, so a new device shows no date instead of
        /// the default year 1.
        /// </summary>
        public DbDeviceModel()
        {
            Id = Guid.NewGuid();
            MaintenanceDate = new DateTime(1900, 1, 1);
        }
    }
}
