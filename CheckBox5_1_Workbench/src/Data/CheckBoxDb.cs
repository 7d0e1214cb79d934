/*
 * Entity Framework context that maps the workbench's entity classes to database tables, with one
 * DbSet per stored type. The DbConfigurationType attribute makes Entity Framework use
 * CbxDbConfiguration for this context. The parameterless constructor connects through
 * "DefaultConnection". The other constructor passes its argument through to DbContext.
 * OnModelCreating adds the fluent mappings that attributes cannot express: a user's required
 * organisation and tally, and the protocol, team and action chain with cascade delete switched
 * off.
 */
using System.Data.Entity;
using System.Data.SqlServerCe;
using System.Windows;
using CheckBox5_1_Workbench.Configs;
using Microsoft.Win32;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Windows.Controls;
using log4net;
using System.Security.Cryptography;

namespace CheckBox5_1_Workbench.Data
{
	/// <summary>
	/// Entity Framework reads this attribute to find the code-based configuration class for this
	/// context type, so CbxDbConfiguration is applied before the first query or save.
	/// </summary>
	[DbConfigurationType(typeof(CbxDbConfiguration))]
	class CheckBoxDb : DbContext
    {
        public DbSet<DbUserModel> DbUserModel { get; set; }
        public DbSet<DbComboTextModel> DbComboTextModel { get; set; }
        public DbSet<DbProtocolModel> DbProtocolModel { get; set; }
        public DbSet<DbRawProtocolDataModel> DbRawProtocolDataModel { get; set; }
        public DbSet<DbTeamModel> DbTeamModel { get; set; }
        public DbSet<DbActionModel> DbActionModel { get; set; }
        public DbSet<DbCheckBoxModel> DbCheckBoxModel { get; set; }
        public DbSet<DbTallyModel> DbTallyModel { get; set; }
        public DbSet<DbOrganisationModel> DbOrganisationModel { get; set; }
        public DbSet<DbAppSettings> DbAppSettings { get; set; }
        public DbSet<DbAssignedTallyModel> DbAssignedTallyModel { get; set; }
        public DbSet<DbParameterModel> DbParameterModel { get; set; }
        public DbSet<DbInfo> DbInfo { get; set; }
        public DbSet<DbLIC> DbLic { get; set; }
        public DbSet<DbAttributModel> DbAttributModel { get; set; }
        public DbSet<EventModel> EventModel { get; set; }
        public DbSet<FormatStringModel> FormatStringModel { get; set; }
        public DbSet<Cbx20Attribute> Cbx20Attributes { get; set; }
        public DbSet<Cbx20AttributeListText> Cbx20AttributeListText { get; set; }
        public DbSet<DbDeviceTypeModel> DeviceTypes { get; set; }
        public DbSet<DbDeviceModel> Devices { get; set; }
        public DbSet<DbCountryCode> CountryCodes { get; set; }
        public DbSet<DbAddress> Addresses { get; set; }
        public DbSet<DbProtocolAttributesModel> ProtocolAttributes { get; set; }


        /// <summary>
        /// DbContext resolves "DefaultConnection" first as a connection string name in the
        /// application config. If no such entry exists, it is used as a database name by
        /// convention.
        /// </summary>
        public CheckBoxDb() : base("DefaultConnection")
		{
		}

        /// <summary>
        /// The string goes unchanged to DbContext, so it may be a connection string name, a full
        /// connection string or a database name.
        /// </summary>
        public CheckBoxDb(string databasename) : base(databasename)
        {
        }

    protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // WithMany() without an argument means DbOrganisationModel has no collection of its
            // users. OrganisationId is the foreign key column for this required link.
            modelBuilder.Entity<DbUserModel>()
                 .HasRequired(a => a.Organisation)
                 .WithMany()
                 .HasForeignKey(u => u.OrganisationId);

            modelBuilder.Entity<DbUserModel>()
                .HasRequired(a => a.Tally)
                .WithMany()
                .HasForeignKey(u => u.TallyId);

            // Squad on DbProtocolModel is the inverse collection of this link. With cascade delete
            // off, the database does not delete a protocol's teams with it, and the foreign key
            // blocks deleting a protocol that teams still reference.
            modelBuilder.Entity<DbTeamModel>()
                .HasRequired<DbProtocolModel>(a => a.Protocol)
                .WithMany(a => a.Squad)
                .HasForeignKey(u => u.ProtocolId)
                .WillCascadeOnDelete(false);

            // Same pattern one level down: Actions on DbTeamModel is the inverse collection,
            // TeamId is the key, and deleting a team does not cascade to its actions.
            modelBuilder.Entity<DbActionModel>()
                .HasRequired<DbTeamModel>(a => a.Squad)
                .WithMany(a => a.Actions)
                .HasForeignKey(u => u.TeamId)
                .WillCascadeOnDelete(false);
        }
    }
}
