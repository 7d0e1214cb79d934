/*
 * Device record in table CheckBoxes holding serial number, name, firmware version, last duty
 * number and last connection time. The constructor gives a new Guid and sets LastConnect to
 * 1900-01-01, the same placeholder date the user model treats as "no date".
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("CheckBoxes")]
    public class DbCheckBoxModel
    {
        [Key]
        public Guid Id { get; set; }
        public int SerialNr { get; set; }
        public string Name { get; set; }
        public DateTime LastConnect { get; set; }
        public string FwVersion { get; set; }
        public int LastDutyNr { get; set; }

        public DbCheckBoxModel()
        {
            Id = Guid.NewGuid();
            LastConnect = new DateTime(1900, 1, 1);
        }
    }
}
