/*
 * One recorded action of a team, stored in table ActionInfo and tied to its team through TeamId
 * and the Squad navigation. A new instance gets a fresh Guid key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("ActionInfo")]
    public class DbActionModel
    {
        [Key]
        public Guid Id { get; set; }
        public Guid TeamId { get; set; }
        public int Action { get; set; }
        public int Info { get; set; }
        public int InfoValue { get; set; }
        public int MemberId { get; set; }
        public int Index { get; set; }
        public string CustomReportText { get; set; }

        public DbTeamModel Squad { get; set; }

        /// <summary>
        /// Time never reads earlier than 1 Jan 1900. For example, a value of default(DateTime),
        /// year 1, reads back as 1900-01-01, while the setter still stores whatever it is given.
        /// </summary>
        DateTime _time = new DateTime(1900, 1, 1);
        public DateTime Time
        {
            get
            {
                if (_time.Year < 1900)
                    return new DateTime(1900, 1, 1);
                else
                    return _time;
            }
            set
            {
                _time = value;
            }
        }

        public DbActionModel()
        {
            Id = Guid.NewGuid();
        }
    }
}
