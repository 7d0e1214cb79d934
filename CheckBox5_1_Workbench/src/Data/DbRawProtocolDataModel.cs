/*
 * Raw protocol data kept as a string in table RawProtocolData, together with the device serial
 * number, a date held as text, the firmware version, an index and a fixed set of parameter fields
 * named by number. Each new instance gets a fresh Guid key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("RawProtocolData")]
    public class DbRawProtocolDataModel
    {
        [Key]
        public Guid Id { get; set; }
        public string RawData { get; set; }
        public int SerialNr { get; set; }
        public string Date { get; set; }
        public string FirmwareVersion { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Each ParN field is a short, so it can hold only values from -32768 to 32767.
        /// </summary>
        public short Par1 { get; set; }
        public short Par2 { get; set; }
        public short Par10 { get; set; }
        public short Par17 { get; set; }
        public short Par41 { get; set; }
        public short Par42 { get; set; }
        public short Par45 { get; set; }
        public short Par46 { get; set; }
        public short Par69 { get; set; }
        public short Par70 { get; set; }
        public short Par71 { get; set; }
        public short Par79 { get; set; }
        public short Par80 { get; set; }
        public short Par81 { get; set; }
        public short Par82 { get; set; }

        public DbRawProtocolDataModel()
        {
            Id = Guid.NewGuid();
        }
    }
}
