/*
 * Maps the Events table for Entity Framework. Each enum value is stored in an integer column: the
 * enum property is not mapped and casts to and from a mapped int property, which has its column
 * renamed to EventType, Category or Level. The timestamp is kept in UTC in the Timestamp column. A
 * format text, a user name and up to eight optional text parameters complete each event, along
 * with flags for whether it needs confirmation and whether it has been confirmed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Events")]
    public class EventModel
    {
        [Key]
        [Required]
        public Guid Id { get; set; }

        [Column("Timestamp")]
        [Required]
        public DateTime TimestampUTC { get; set; }

        [Required]
        [Column("EventType")]
        public int DBEventType { get; set; }

        [NotMapped]
        public EventType EventType
        {
            // The cast does not check the value, so an integer outside the enum still yields an
            // unnamed enum value. For example, DBLevel 3 reads as TraceLevel.Info.
            get => (EventType)DBEventType;
            set => DBEventType = (int)value;
        }

        [Required]
        [Column("Category")]
        public int DBCategory { get; set; }
        [NotMapped]
        public CategoryType Category
        {
            get => (CategoryType)DBCategory;
            set => DBCategory = (int)value;
        }

        [Required]
        [Column("Level")]
        public int DBLevel { get; set; }
        [NotMapped]
        public TraceLevel Level
        {
            get => (TraceLevel)DBLevel;
            set => DBLevel = (int)value;
        }

        [Required]
        public string Format { get; set; }

        [Required]
        public bool NeedsConfimation { get; set; }

        [Required]
        public bool IsConfirmed { get; set; }

        [Required]
        public string Username { get; set; }
        public string Param1 { get; set; }
        public string Param2 { get; set; }
        public string Param3 { get; set; }
        public string Param4 { get; set; }
        public string Param5 { get; set; }
        public string Param6 { get; set; }
        public string Param7 { get; set; }
        public string Param8 { get; set; }

        /// <summary>
        /// Each new event gets a fresh Guid and is stamped with the current UTC time as it is
        /// created.
        /// </summary>
        public EventModel()
        {
            Id = Guid.NewGuid();
            TimestampUTC = DateTime.UtcNow;
        }
    }
}
