/*
 * EF Core context over a SQLite protocol database that holds operations, troops, members, events,
 * attribute values and attribute definitions. By convention each DbSet maps its entity to a table
 * named after the property, so renaming a property changes the schema. The file path is fixed when
 * the context is built and is read later in OnConfiguring, which EF calls once the context first
 * needs its options. EF log messages at Information level and above go to the common logger.
 */
using Microsoft.EntityFrameworkCore;

namespace Checkbox20_ProtocolDatabase
{   
    /// <summary>
    /// Declared with no access modifier, so it is internal and only code in this assembly can
    /// create it.
    /// </summary>
    class CbDbContext : DbContext
    {
        // Attributes
        public DbSet<CbDbAttribute> Attributes { get; set; }

        // Events
        public DbSet<CbDbEvent> Events { get; set; }

        // Troop members
        public DbSet<CbDbTroopMember> TroopMember { get; set; }

        // Troops
        public DbSet<CbDbTroop> Troops { get; set; }

        // Operations
        public DbSet<CbDbOperation> Operations { get; set; }

        // Attribute definitions
        public DbSet<CbDbAttributeDef> AttributeDefs { get; set; }

        // Attribute definitions list texts
        public DbSet<CbDbAttributeDefListText> AttributeDefsListText { get; set; }

        // Database filename
        public string DbFilename { get; private set; }

        /// <summary>
        /// Falls back to a fixed absolute path on the target filesystem.
        /// </summary>
        public CbDbContext()
        {
            DbFilename = "/mnt/userdata/db/protocol.db";      
        }


        /// <summary>
        /// The path is not checked here; the SQLite provider opens or creates the file on first
        /// use.
        /// </summary>
        public CbDbContext(string dbFilename)
        {
            DbFilename = dbFilename;
        }


        protected override void OnConfiguring(
            DbContextOptionsBuilder optionsBuilder)
        {                       
            optionsBuilder.UseSqlite("Data Source=" + 
                this.DbFilename)
                .LogTo(
                    msg => Checkbox20_CommonTypes.CbLogger.Info(typeof(CbDbContext), msg),
                    Microsoft.Extensions.Logging.LogLevel.Information);
        }       
    }
}
