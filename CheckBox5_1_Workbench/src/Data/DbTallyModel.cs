/*
 * Tally entity in the Tallies table, keyed by Guid, with a user Guid and four timestamps.
 * RuntimeContext.DefaultTimeStamp serves as the "not set" marker: the constructor puts it in every
 * timestamp, the four [NotMapped] string getters turn it into an empty string, and IsActive reads
 * the assignment and removal stamps against it.
 */
using CheckBox5_1_Workbench;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Tallies")]
    public class DbTallyModel
    {
        [Key]
        public Guid Id { get; set; }

        public string Name { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string SerialNr { get; set; }
        public string Uid { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime AddToUserTimeStamp { get; set; }
        public DateTime RemoveFromUserTimeStamp { get; set; }
        /// <summary>
        /// IsActive does not read this Guid; whether a tally counts as assigned comes only from the
        /// timestamps.
        /// </summary>
        public Guid UserGuid { get; set; }

        /// <summary>
        /// Not a column, so it is never loaded from the database and stays null unless other code
        /// sets it.
        /// </summary>
        [NotMapped]
        public string FullUserName { get; set; }

        [NotMapped]
        public string GetLastSeenString
        {
            get
            {
                // An unset LastSeen shows as an empty cell rather than the sentinel date.
                if (LastSeen == Context.RuntimeContext.DefaultTimeStamp)
                    return string.Empty;

                // ToShortDateString uses the current culture, so the text changes with the
                // machine's locale and drops the time part.
                return LastSeen.ToShortDateString();


            }
        }

        [NotMapped]
        public string GetExpireyString
        {
            get
            {
                // Same pattern as the LastSeen getter: the sentinel gives an empty string, any
                // other value a short date.
                if (ExpiryDate == Context.RuntimeContext.DefaultTimeStamp)
                    return string.Empty;

                return ExpiryDate.ToShortDateString();
            }
        }

        [NotMapped]
        public string GetAddToUserTimeStampString
        {
            get
            {
                if (AddToUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp)
                    return string.Empty;

                return AddToUserTimeStamp.ToShortDateString();
            }
        }

        [NotMapped]
        public string GetRemoveFromUserTimeStampString
        {
            get
            {
                if (RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp)
                    return string.Empty;

                return RemoveFromUserTimeStamp.ToShortDateString();
            }
        }

        /// <summary>
        /// Every timestamp starts at RuntimeContext.DefaultTimeStamp, which the string getters and
        /// IsActive read as "not set".
        /// </summary>
        public DbTallyModel()
        {
            // Without these lines the fields would start at default(DateTime), and the getters and
            // IsActive compare only with DefaultTimeStamp.
            ExpiryDate = Context.RuntimeContext.DefaultTimeStamp;
            LastSeen = Context.RuntimeContext.DefaultTimeStamp;
            AddToUserTimeStamp = Context.RuntimeContext.DefaultTimeStamp;
            RemoveFromUserTimeStamp = Context.RuntimeContext.DefaultTimeStamp;
        }

        /// <summary>
        /// Active means assigned to a user and not yet removed from one; a tally that was never
        /// assigned is inactive.
        /// </summary>
        public bool IsActive()
        {
            // Exact equality is used, so any other value counts as set. Added set and Removed
            // unset gives true; both set gives false; Added unset gives false whatever Removed
            // holds.
            if ((AddToUserTimeStamp != Context.RuntimeContext.DefaultTimeStamp) && (RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp))
                return true;

            return false;
        }

    }
}
