// Stand-in for the Entity Framework 6 provider of SQL Server Compact 4.0
// (System.Data.Entity.SqlServerCompact.SqlCeProviderServices): SQL generation and the provider
// manifest are handed on to System.Data.SQLite.EF6; creating the database writes one table per
// entity set (columns, primary key; no foreign keys) into the SQLite file.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SqlServerCe;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace System.Data.Entity.SqlServerCompact
{
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        public const string ProviderInvariantName = "System.Data.SqlServerCe.4.0";
        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        private readonly DbProviderServices _sqlite =
            (DbProviderServices)((IServiceProvider)System.Data.SQLite.EF6.SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private SqlCeProviderServices() { }

        private static DbConnection Unwrap(DbConnection connection)
        {
            var ce = connection as SqlCeConnection;
            return ce != null ? ce.Inner : connection;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return new CommandDefinition(_sqlite.CreateCommandDefinition(providerManifest, commandTree));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return _sqlite.GetProviderManifestToken(Unwrap(connection));
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return _sqlite.GetProviderManifest(manifestToken);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // Opening an SQLite connection already creates an empty file; a database has content.
            var file = new FileInfo(FileName(connection));
            return file.Exists && file.Length > 0;
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            SQLiteConnection.ClearAllPools();
            File.Delete(FileName(connection));
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            bool wasOpen = connection.State == ConnectionState.Open;
            if (!wasOpen) connection.Open();
            try
            {
                foreach (string statement in CreateTableStatements(storeItemCollection))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = statement;
                        command.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (!wasOpen) connection.Close();
            }
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            return string.Join(";" + Environment.NewLine, CreateTableStatements(storeItemCollection)) + ";";
        }

        private static IEnumerable<string> CreateTableStatements(StoreItemCollection storeItemCollection)
        {
            return storeItemCollection.GetItems<EntityContainer>()
                .SelectMany(c => c.BaseEntitySets.OfType<EntitySet>())
                .Select(CreateTableSql);
        }

        private static string FileName(DbConnection connection)
        {
            return new SqlCeConnectionStringBuilder { ConnectionString = connection.ConnectionString }.DataSource;
        }

        private static string CreateTableSql(EntitySet set)
        {
            string table = set.Table ?? set.Name;
            List<EdmProperty> keys = set.ElementType.KeyMembers.OfType<EdmProperty>().ToList();
            var columns = new List<string>();
            foreach (EdmProperty p in set.ElementType.Properties)
            {
                // Only a single store-generated integer key becomes an SQLite AUTOINCREMENT column
                // here. SQL Server Compact instead declares such columns IDENTITY, and it also
                // creates the foreign keys that this stub leaves out.
                bool identity = keys.Count == 1 && keys[0] == p && p.IsStoreGeneratedIdentity && p.TypeName.Contains("int");
                string column = "\"" + p.Name + "\" " + (identity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : p.TypeName);
                if (!p.Nullable && !identity) column += " NOT NULL";
                columns.Add(column);
            }
            if (keys.Count > 0 && !columns.Any(c => c.Contains("PRIMARY KEY")))
                columns.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(k => "\"" + k.Name + "\"")) + ")");
            return "CREATE TABLE \"" + table + "\" (" + string.Join(", ", columns) + ")";
        }

        /// <summary>Commands of a cached plan, handed out as SQL CE commands.</summary>
        private sealed class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition _inner;

            public CommandDefinition(DbCommandDefinition inner) { _inner = inner; }

            public override DbCommand CreateCommand()
            {
                return new SqlCeCommand((SQLiteCommand)_inner.CreateCommand());
            }
        }
    }
}
