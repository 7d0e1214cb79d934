/*
 * Keeps an operation protocol in SQLite: operations with their troops, troop members and events,
 * attribute values tied to an operation, troop or member, and attribute definitions with list
 * texts. The lazily built single instance migrates the schema through the EF context in the device
 * host and seeds default definitions on first start; later work is mostly raw SQL. Most statements
 * go through ExecuteSqlCommand or ExecuteSqlQuery, which use a fresh connection unless
 * StartTransaction has opened the shared one that EndTransaction closes. Lookups target the active
 * operation (IsActive = 1) and give -1 when nothing matches, which writers turn into exceptions;
 * reports fold ordered joined rows into TTKeyValueStr groups.
 */
using Checkbox20_CommonTypes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Syvetra.Tools;

namespace Checkbox20_ProtocolDatabase
{
    /// <summary>
    /// Keeps no cached protocol data: apart from the shared connection and transaction fields, each
    /// call queries the database afresh, so results reflect whatever the tables hold at that
    /// moment.
    /// </summary>
    public class CbProtocolDatabase
    {
        /// <summary>
        /// Marker value: GetActualAttributesViewString skips any stored attribute value that
        /// contains this text, so such a value stays in the protocol but is left out of the view
        /// strings.
        /// </summary>
        public const string NoEntryStr = "no$$$entry";

        /// <summary>
        /// Built once in the constructor and used by every raw SQL path to open its own connection;
        /// the EF-based parts open CbCommon.DataBaseFilename instead.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Set together with actualtransaction by StartTransaction and cleared by EndTransaction;
        /// while set, the helper overloads run statements on this connection instead of opening a
        /// new one.
        /// </summary>
        private SqliteConnection? actualConnection;

        /// <summary>
        /// Non-null only between StartTransaction and EndTransaction. The routing overloads test
        /// this field, not the connection, to decide whether to open a fresh connection or join the
        /// shared batch.
        /// </summary>
        private SqliteTransaction? actualtransaction;

        /// <summary>
        /// Backing field for Instance; null until the first access.
        /// </summary>
        private static CbProtocolDatabase _instance;

        /// <summary>
        /// Creates the instance on first access, which also runs the constructor's schema setup, so
        /// the first caller pays for migration and seeding; later calls return the same object.
        /// </summary>
        public static CbProtocolDatabase Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CbProtocolDatabase();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Path the EF context opens and the constructor checks for existence; it is read from
        /// CbCommon on each access.
        /// </summary>
        public string Filename => CbCommon.DataBaseFilename;

        /// <summary>
        /// True only for the instance that found no database file in the device host and created
        /// it; stays false on later starts and in other hosts.
        /// </summary>
        public bool WasFirstStart { get; private set; } = false;

        /// <summary>
        /// Looks only at the operation with the highest OperationNumber and reports true when its
        /// IsActive is 1. With no operations or a NULL flag it stays false. Example: numbers 3
        /// (IsActive 0) and 4 (IsActive 1) give true; if number 4 had IsActive 0, the result is
        /// false regardless of number 3.
        /// </summary>
        public bool IsOperationActive
        {
            get
            {
                bool isDbOperationActive = false;

                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                {
                    using (var reader = ExecuteSqlQuery(connection,
                        "SELECT 'o'.'IsActive' FROM 'Operations' AS 'o'\r\n" +
                        "                                                                ORDER BY 'o'.'OperationNumber' DESC\r\n" +
                        "                                                                LIMIT 1"))
                    {
                        // LIMIT 1 yields at most one row, so the loop body runs once or not at
                        // all.
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                isDbOperationActive = reader.GetInt32(0) == 1;
                            }
                        }
                    }

                    // The connection is disposed on return; when a shared transaction is open it
                    // was never opened, because the query ran on actualConnection.
                    return isDbOperationActive;
                }
            }
        }

        /// <summary>
        /// Only builds the connection string unless the entry assembly is the device program, so
        /// other hosts never create or migrate the database. In the device host the order matters:
        /// directory first, existence check before Migrate, then indexes and defaults, then any
        /// pending migrations.
        /// </summary>
        internal CbProtocolDatabase()
        {
            _connectionString = new SqliteConnectionStringBuilder()
            {
                DataSource = "/mnt/userdata/db/protocol.db",
            }.ToString();

            if (Assembly.GetEntryAssembly().GetName().Name == "Checkbox20_Device")
            {
                using (var context = new CbDbContext(CbCommon.DataBaseFilename))
                {
                    // Path.GetDirectoryName strips the file name, e.g. a/b/protocol.db gives a/b;
                    // the directory must exist before SQLite can create the file in it.
                    string? dbLocation = Path.GetDirectoryName(CbCommon.DataBaseFilename);
                    if (!Directory.Exists(dbLocation))
                    {
                        Directory.CreateDirectory(dbLocation);
                    }

                    // The file check must come before Migrate, since Migrate creates the file;
                    // after that the check could not tell a first start from a later one.
                    if (!File.Exists(CbCommon.DataBaseFilename))
                    {
                        WasFirstStart = true;

                        context.Database.Migrate();

                        // Created after Migrate because the Attributes table must exist. Each
                        // index allows one row per attribute and owner, which is what makes the
                        // REPLACE INTO in AddAttribute overwrite an earlier value instead of
                        // adding a second one. SQLite treats NULLs as distinct in unique indexes,
                        // so a troop row with NULL CbDbOperationId never collides on the operation
                        // index.
                        DefineUniqueIdx("UIX_Attributes_AttributeId_CbDbOperationId", "Attributes", "AttributeId, CbDbOperationId");
                        DefineUniqueIdx("UIX_Attributes_AttributeId_CbDbTroopId", "Attributes", "AttributeId, CbDbTroopId");
                        DefineUniqueIdx("UIX_Attributes_AttributeId_CbDbTroopMemberId", "Attributes", "AttributeId, CbDbTroopMemberId");

                        // Seeding runs only on first start, so definitions later replaced through
                        // AddAttributeDefs survive restarts.
                        DefineDefaultAttributes();
                    }

                    // Runs on every device start to bring an existing file up to date; right after
                    // a first-start Migrate the pending list is empty and nothing more happens.
                    var migrations = context.Database.GetPendingMigrations();
                    if (migrations.Any())
                    {
                        context.Database.Migrate();
                    }
                }
            }
        }

        private void DefineUniqueIdx(string name, string table, string columns)
        {
            using (SqliteConnection conn = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(conn, $"PRAGMA index_list('{table}')"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(1) && (reader.GetString(1) == name))
                        {
                            return;
                        }
                    }
                }

                // Runs after the reader is disposed; it opens its own connection unless a shared
                // transaction is open, while conn stays open until the outer using ends.
                ExecuteSqlCommand($"CREATE UNIQUE INDEX {name} ON {table} ({columns})");
            }
        }

        /// <summary>
        /// Replaces every attribute definition with six fixed List definitions and their texts.
        /// List texts are deleted before definitions because each text row points at a definition
        /// through CbDbAttributeDefId. The raw deletes commit on their own before SaveChanges, so a
        /// failure in SaveChanges leaves both tables empty.
        /// </summary>
        private void DefineDefaultAttributes()
        {
            using (var context = new CbDbContext(CbCommon.DataBaseFilename))
            {
                context.Database.ExecuteSqlRaw("DELETE FROM AttributeDefsListText;");
                context.Database.ExecuteSqlRaw("DELETE FROM AttributeDefs;");

                // Operation scope with Footer position: a footer view string shows its value, and
                // its FromStandbyToOperation trigger makes GetNotSetAttributes list it for that
                // transition until a value is set. Texts attached through ListTexts are inserted
                // by EF together with the definition.
                var newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Einsatzleiter",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.Footer,
                    Scope = AttributeScope.Operation,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Einsatzleiter 1" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Einsatzleiter 2" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Einsatzleiter 3" });
                context.Add(newAttribute);

                // ViewPosition None means no view-string request for Header, Footer or TroopList
                // picks this value up; its values still appear in
                // GetActualAttributesKeyValueString with viewPos set to the numeric value of None.
                newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Protokollführer",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.None,
                    Scope = AttributeScope.Operation,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Protokollführer 1" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Protokollführer 2" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Protokollführer 3" });
                context.Add(newAttribute);

                // Troop scope with TroopList position: its per-troop value is what
                // GetActualTroopListAttributes returns for a troop.
                newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Funkrufname",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.TroopList,
                    Scope = AttributeScope.Troop,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Funkrufname 1" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Funkrufname 2" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Funkrufname 3" });
                context.Add(newAttribute);

                // Troop-scoped but shown in the Header view, so a header string built for a troop
                // number includes this troop's choice.
                newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Einsatzart",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.Header,
                    Scope = AttributeScope.Troop,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Technischer Einsatz" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Brandeinsatz" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Schadstoffeinsatz" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Bergung" });
                context.Add(newAttribute);

                // Shares scope and position with the previous definition, so a Header string for a
                // troop can contain both values, each wrapped in spaces.
                newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Einsatzort",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.Header,
                    Scope = AttributeScope.Troop,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "UG3" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "UG2" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "UG1" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "UG" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "EG" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "OG" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "OG1" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "OG2" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "OG3" });
                context.Add(newAttribute);

                // AfterOperation presence and no wizard trigger: GetNotSetAttributes, which
                // filters on an exact trigger value, returns it only when asked for None.
                newAttribute = new CbDbAttributeDef
                {
                    Type = AttributeType.List,
                    Name = "Endnotiz",
                    IsEditable = true,
                    ViewPosition = AttributeViewPosition.None,
                    Scope = AttributeScope.Troop,
                    Presence = AttributePresence.AfterOperation,
                    WizardTriggerTransition = AttributeWizardTriggerTransition.None,
                    ListTexts = new List<CbDbAttributeDefListText>(),
                };
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "erfolgreiche Bergung" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "erfolgreiche Brandbekämpfung" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "verunfallte Person" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "Einsatzziel nicht erreicht" });
                newAttribute.ListTexts.Add(new CbDbAttributeDefListText { Text = "vorzeitiger Rückzug" });
                context.Add(newAttribute);

                // EF writes all six definitions and their texts in one SaveChanges call.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Lowest-level writer: binds each given parameter to a new command on the given connection
        /// and transaction and runs it; an empty parameter array just runs the text as is.
        /// </summary>
        private void ExecuteSqlCommand(SqliteConnection connection, SqliteTransaction transaction, string commandText, params SqliteParameter[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = commandText;
            foreach (SqliteParameter parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Without a shared transaction each call opens its own connection and commits its single
        /// statement at once; if the statement throws, the transaction is disposed uncommitted and
        /// rolled back. With StartTransaction in effect the statement joins the shared batch and
        /// becomes permanent only when EndTransaction(false) commits.
        /// </summary>
        private void ExecuteSqlCommand(string commandText, params SqliteParameter[] parameters)
        {
            if (actualtransaction == null)
            {
                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                {
                    connection.Open();

                    using (SqliteTransaction transaction = connection.BeginTransaction())
                    {
                        ExecuteSqlCommand(connection, transaction, commandText, parameters);
                        transaction.Commit();
                    }
                }
            }
            else
            {
                // actualConnection is non-null here because StartTransaction sets it before the
                // transaction and EndTransaction clears both.
                ExecuteSqlCommand(actualConnection, actualtransaction, commandText, parameters);
            }
        }

        /// <summary>
        /// transaction may be null for plain reads. The returned reader stays bound to connection,
        /// so the connection must outlive it.
        /// </summary>
        private SqliteDataReader ExecuteSqlQuery(SqliteConnection connection, SqliteTransaction? transaction, string commandText, params SqliteParameter[] parameters)
        {
            SqliteCommand sqlCommand = connection.CreateCommand();
            sqlCommand.Transaction = transaction;
            sqlCommand.CommandText = commandText;
            foreach (SqliteParameter parameter in parameters)
            {
                sqlCommand.Parameters.Add(parameter);
            }
            return sqlCommand.ExecuteReader();
        }

        /// <summary>
        /// Without a shared transaction it opens the caller's connection and returns a reader on
        /// it; callers wrap both in using, reader innermost. With a shared transaction open, the
        /// caller's connection stays closed and the query runs on actualConnection, so reads inside
        /// a batch see that batch's uncommitted writes.
        /// </summary>
        private SqliteDataReader ExecuteSqlQuery(SqliteConnection connection, string commandText, params SqliteParameter[] parameters)
        {
            if (actualtransaction == null)
            {
                connection.Open();

                return ExecuteSqlQuery(connection, null, commandText, parameters);
            }
            else
            {
                return ExecuteSqlQuery(actualConnection, actualtransaction, commandText, parameters);
            }
        }

        /// <summary>
        /// Returns the Id of the active operation with the highest Id, or -1 when none is active.
        /// Example: rows with Id 5 and 7 both flagged active give 7. The writers use -1 to throw or
        /// to skip.
        /// </summary>
        private int GetActualActiveOperationId()
        {
            int dbOperationId = -1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 'o'.'Id' FROM 'Operations' AS 'o'\r\n" +
                                            "                                            WHERE 'o'.'IsActive' = 1\r\n" +
                                            "                                            ORDER BY 'o'.'Id' DESC\r\n" +
                                            "                                            LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            dbOperationId = reader.GetInt32(0);
                        }
                    }
                }

                return dbOperationId;
            }
        }

        /// <summary>
        /// Finds the row Id of the troop with this number under an active operation, preferring the
        /// one with the highest operation Id; -1 when no active operation has such a troop.
        /// troopNumber is an int, so only a number lands in the query text.
        /// </summary>
        private int GetTroopId(int troopNumber)
        {
            int dbTroopId = -1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 't'.'Id'\r\n" +
                                                    $"FROM 'Operations' AS 'o'\r\n" +
                                                    $"JOIN 'Troops' AS 't' ON 'o'.'Id' = 't'.'CbDbOperationId'\r\n" +
                                                    $"WHERE (('o'.'IsActive' = 1) AND ('t'.'TroopNumber' = {troopNumber}))\r\n" +
                                                    $"ORDER BY 'o'.'Id' DESC\r\n" +
                                                    $"LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            dbTroopId = reader.GetInt32(0);
                        }
                    }
                }

                return dbTroopId;
            }
        }

        /// <summary>
        /// Same resolution one level deeper: member memberNumber of troop troopNumber in the newest
        /// active operation, or -1. Example: troop 2 with members 1 and 2, asked for member 3,
        /// gives -1.
        /// </summary>
        private int GetTroopMemberId(int troopNumber, int memberNumber)
        {
            int dbTroopMemberId = -1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'm'.'Id'\r\n" +
                                                    $"FROM 'Operations' AS 'o'\r\n" +
                                                    $"JOIN 'Troops' AS 't' ON 'o'.'Id' = 't'.'CbDbOperationId'\r\n" +
                                                    $"JOIN 'TroopMember' AS 'm' ON 't'.'Id' = 'm'.'CbDbTroopId'\r\n" +
                                                    $"WHERE (('o'.'IsActive' = 1) AND ('t'.'TroopNumber' = {troopNumber}) AND ('m'.'MemberNumber' = {memberNumber}))\r\n" +
                                                    $"ORDER BY 'o'.'Id' DESC\r\n" +
                                                    $"LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            dbTroopMemberId = reader.GetInt32(0);
                        }
                    }
                }

                return dbTroopMemberId;
            }
        }

        /// <summary>
        /// Builds one query per scope and returns the first row's Value, or null when no row exists
        /// or the value is NULL, so callers cannot tell those two cases apart. With the default -1
        /// numbers, Troop and Member lookups match only a troop or member actually numbered -1.
        /// </summary>
        private string? GetActualSetAttributeValue(CbDbAttributeDef attributeDef, int troopNumber = -1, int memberNumber = -1)
        {
            string readValue = string.Empty;
            switch (attributeDef.Scope)
            {
                case AttributeScope.Operation:
                    // The LEFT JOIN is narrowed by the condition on AttributeId, so an operation
                    // without that attribute produces no row at all.
                    readValue = $"SELECT 'a'.'Value'\r\n" +
                                $"                                    FROM 'Operations' AS 'o'\r\n" +
                                $"                                    LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                $"                                    WHERE (('o'.'IsActive' == 1) AND ('a'.'AttributeId' = {attributeDef.Id}))";
                    break;
                case AttributeScope.Troop:
                    readValue = $"SELECT 'a'.'Value'\r\n" +
                                $"                                    FROM 'Operations' AS 'o'\r\n" +
                                $"                                    LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                $"                                    LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                $"                                    WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}) AND ('a'.'AttributeId' = {attributeDef.Id}))";
                    break;
                case AttributeScope.Member:
                    readValue = $"SELECT 'a'.'Value'\r\n" +
                                $"                                    FROM 'Operations' AS 'o'\r\n" +
                                $"                                    LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                $"                                    LEFT JOIN 'TroopMember' AS 'm' ON ('m'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                $"                                    LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopMemberId' = 'm'.'Id')\r\n" +
                                $"                                    WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}) AND ('m'.'MemberNumber' == {memberNumber}) AND ('a'.'AttributeId' = {attributeDef.Id}))";
                    break;
            }

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            using (var reader = ExecuteSqlQuery(connection, readValue))
            {
                // Only the first row counts; the return inside the loop ends the read, and the
                // using blocks dispose reader and connection.
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        return reader.GetString(0);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Highest OperationNumber over all operations, active or ended, plus one; an empty table
        /// gives 1. Example: highest 12 gives 13.
        /// </summary>
        public int GetNextOperationNumber()
        {
            int lastOperationNumber = 1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 'o'.'OperationNumber' FROM 'Operations' AS 'o'\r\n" +
                                            "                                                            ORDER BY 'o'.'OperationNumber' DESC\r\n" +
                                            "                                                            LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            lastOperationNumber = reader.GetInt32(0) + 1;
                        }
                    }
                }
            }

            return lastOperationNumber;
        }

        /// <summary>
        /// Takes the highest TroopNumber of the newest active operation and adds one. The LEFT JOIN
        /// yields a NULL row for an active operation without troops, which keeps the default 1, as
        /// does having no active operation. Example: troops 1, 2 and 5 give 6.
        /// </summary>
        public int GetNextTroopNumber()
        {
            int lastTroopNumber = 1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 't'.'TroopNumber'\r\n" +
                                                            "FROM 'Operations' AS 'o'\r\n" +
                                                            "LEFT JOIN 'Troops' AS 't' ON 'o'.'Id' = 't'.'CbDbOperationId'\r\n" +
                                                            "WHERE 'o'.'IsActive' = 1\r\n" +
                                                            "ORDER BY 'o'.'OperationNumber' DESC, 't'.'TroopNumber' DESC\r\n" +
                                                            "LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            lastTroopNumber = reader.GetInt32(0) + 1;
                        }
                    }
                }
            }

            return lastTroopNumber;
        }

        /// <summary>
        /// Highest MemberNumber in the given troop of the newest active operation plus one; a
        /// missing troop or a troop without members gives 1. Example: members 1 and 3 give 4.
        /// </summary>
        public int GetNextTroopMemberNumber(int troopNumber)
        {
            int lastTroopMemberNumber = 1;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'm'.'MemberNumber'\r\n" +
                                                            $"FROM 'Operations' AS 'o'\r\n" +
                                                            $"JOIN 'Troops' AS 't' ON 'o'.'Id' = 't'.'CbDbOperationId'\r\n" +
                                                            $"JOIN 'TroopMember' AS 'm' ON 't'.'Id' = 'm'.'CbDbTroopId'\r\n" +
                                                            $"WHERE (('o'.'IsActive' = 1) AND ('t'.'TroopNumber' = {troopNumber}))\r\n" +
                                                            $"ORDER BY 'o'.'OperationNumber' DESC, 't'.'TroopNumber' DESC, 'm'.'MemberNumber' DESC\r\n" +
                                                            $"LIMIT 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            lastTroopMemberNumber = reader.GetInt32(0) + 1;
                        }
                    }
                }
            }

            return lastTroopMemberNumber;
        }

        /// <summary>
        /// Counts every operation, including the active one; COUNT(*) always returns one row, so
        /// the loop runs once.
        /// </summary>
        public int GetOperationsCount()
        {
            int count = 0;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT COUNT(*)\r\n" +
                                    "FROM 'Operations' AS 'o'"))
                {
                    while (reader.Read())
                    {
                        count = reader.GetInt32(0);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Loads the operation with the highest OperationNumber through EF with its attributes, its
        /// troops, each troop's members with the members' attributes, and each troop's events and
        /// attributes. Each further Include(x =&gt; x.Troops) starts a new path from the operation
        /// so ThenInclude can add another troop child. AsNoTracking returns detached objects, so
        /// changing them writes nothing back. Returns null when there are no operations.
        /// </summary>
        public CbDbOperation? GetLastOperation()
        {
            using (var context = new CbDbContext(CbCommon.DataBaseFilename))
            {
                // TagWith adds this text as a comment to the generated SQL, which shows up in EF
                // query logging.
                var completeOperation = context.Operations.AsNoTracking()
                    .TagWith("Get last operation")
                    .Include(x => x.Attributes)
                    .Include(x => x.Troops)
                        .ThenInclude(troop => troop.TroopMember)
                        .ThenInclude(troopMember => troopMember.Attributes)
                    .Include(x => x.Troops)
                        .ThenInclude(troop => troop.Events)
                    .Include(x => x.Troops)
                        .ThenInclude(troop => troop.Attributes)
                    .OrderBy(o => o.OperationNumber)
                    .LastOrDefault();

                return completeOperation;
            }
        }

        /// <summary>
        /// Returns one item per operation started at or after startTime, with its unique id under
        /// "ID", in operation-number order.
        /// </summary>
        public IEnumerable<TTKeyValueStr> GetAllUniqeOperationIdsFrom(DateTime startTime)
        {
            List<TTKeyValueStr> retVal = new List<TTKeyValueStr>();

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 'o'.'OperationNumber', 'o'.'StartTimeStamp', 'o'.'UniqueOperationId'\r\n" +
                                          "FROM 'Operations' AS 'o'\r\n" +
                                          "ORDER BY 'o'.'OperationNumber'"))
                {
                    while (reader.Read())
                    {
                        // The date filter runs in C# on each row, so every operation is read.
                        // startTime is converted implicitly to DateTimeOffset, where an
                        // Unspecified or Local DateTime takes the machine's local offset before
                        // the comparison.
                        if (reader.GetDateTimeOffset(1) >= startTime)
                        {
                            TTKeyValueStr item = new TTKeyValueStr();
                            item.Add("ID", reader.GetString(2));
                            retVal.Add(item);
                        }
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Returns one item per operation with DUTY_NR, DATE, TSTART, TEND and TROOPS. The LEFT
        /// JOIN gives one row per troop, or a single row with NULL troop columns for an operation
        /// without troops, and ORDER BY OperationNumber keeps each operation's rows adjacent.
        /// </summary>
        public IEnumerable<TTKeyValueStr> GetAllOperationsOverviewKeyValueString()
        {
            List<TTKeyValueStr> data = new List<TTKeyValueStr>();
            // dutyNr starts at 0 and operation numbers from GetNextOperationNumber start at 1, so
            // the first row always opens a group.
            int dutyNr = 0;
            int troops = 0;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 'o'.'OperationNumber', 'o'.'StartTimeStamp', 'o'.'EndTimeStamp', 't'.'CbDbOperationId'\r\n" +
                                          "FROM 'Operations' AS 'o'\r\n" +
                                          "LEFT JOIN 'Troops' AS 't' ON 'o'.'Id' = 't'.'CbDbOperationId'\r\n" +
                                          "ORDER BY 'o'.'OperationNumber'"))
                {
                    TTKeyValueStr? kvSubData = null;
                    while (reader.Read())
                    {
                        int actDutyNr = reader.GetInt32(0);
                        // A new OperationNumber closes the previous group: its troop count is
                        // attached, the counter reset, and the finished item added. Example: rows
                        // (1, troop), (1, troop), (2, NULL) give operation 1 with TROOPS 2 and
                        // operation 2 with TROOPS 0.
                        if (actDutyNr != dutyNr)
                        {
                            dutyNr = actDutyNr;

                            if (kvSubData != null)
                            {
                                kvSubData.Add("TROOPS", troops);
                                troops = 0;
                                data.Add(kvSubData);
                            }

                            // ---> Operation will be added to data at a later point
                            kvSubData = new TTKeyValueStr();
                            kvSubData.Add("DUTY_NR", reader.GetString(0));
                            // Start date and time both come from StartTimeStamp. An operation
                            // still running has the DateTimeOffset.MinValue end written by
                            // AddOperation, so its TEND reads 00:00:00.
                            kvSubData.Add("DATE", $"{reader.GetDateTimeOffset(1):yyyy-MM-dd}");
                            kvSubData.Add("TSTART", $"{reader.GetDateTimeOffset(1):HH:mm:ss}");
                            kvSubData.Add("TEND", $"{reader.GetDateTimeOffset(2):HH:mm:ss}");
                            //<--- Ende
                        }

                        // zähle anzahl Truepps (an operation without troops gives one row with NULL)
                        if (!reader.IsDBNull(3))
                        {
                            troops++;
                        }
                    }

                    // The last group has no following row to close it, so its count is attached
                    // here; with no operations at all nothing is added and the list is empty.
                    if (kvSubData != null)
                    {
                        kvSubData.Add("TROOPS", troops);
                        data.Add(kvSubData);
                    }
                }

                return data;
            }
        }

        /// <summary>
        /// Builds the full protocol of one operation: START, END, DUTY_NR and UNIQUE_DUTY_ID, then
        /// TROOPS with each troop's values, MEMBER list and EVENTS list. The inner joins multiply
        /// each troop's members by its events, so the loop deduplicates: a member item is added
        /// when MemberNumber changes, and events are taken only from rows of the troop's first
        /// member. Troops lacking members or events produce no rows and are absent.
        /// </summary>
        public TTKeyValueStr GetOperationsKeyValueStringOfId(string uniqueOperationId)
        {
            // Null and empty ids both throw ArgumentNullException, so the query always receives a
            // value to bind.
            if (string.IsNullOrEmpty(uniqueOperationId))
            {
                throw new ArgumentNullException("uniqueOperationId");
            }

            TTKeyValueStr rstValue = new TTKeyValueStr();

            int dutyNr = 0;
            int troop = 0;
            int member = 0;
            int mbox = 0;
            TTKeyValueStr? dataItem = null;
            List<TTKeyValueStr>? troopListItems = null;
            List<TTKeyValueStr>? memberListItems = null;
            List<TTKeyValueStr>? eventListItems = null;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT 'o'.'OperationNumber', 'o'.'StartTimeStamp', 'o'.'EndTimeStamp', 'o'.'UniqueOperationId', 't'.'SelectedDutyTime', 't'.'TroopNumber', 't'.'AirtankPressureUnit', 't'.'SelectedAirtankPressure',\r\n" +
                                        "'m'.'MemberNumber', 'm'.'Name', 'm'.'TransponderSerial', 'e'.'TimeStamp', 'e'.'EventType', 'e'.'EventArgs', 'm'.'TransponderUid'\r\n" +
                                        "FROM 'Operations' AS 'o'\r\n" +
                                        "JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                        "JOIN 'TroopMember' AS 'm' ON ('m'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                        "JOIN 'Events' AS 'e' ON ('e'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                        "WHERE 'o'.'UniqueOperationId' = @uniqueOperationId\r\n" +
                                        "ORDER BY 't'.'TroopNumber'",
                                        new SqliteParameter("@uniqueOperationId", uniqueOperationId)))
                {
                    while (reader.Read())
                    {
                        // The WHERE clause selects one operation by its unique id, so this fires
                        // on the first row and fills the operation-level keys once.
                        if (dutyNr != reader.GetInt32(0))
                        {
                            dutyNr = reader.GetInt32(0);

                            // Stored timestamps are text in round-trip format from AddOperation;
                            // they are parsed and re-rendered as day.month.year and
                            // hours:minutes:seconds.
                            rstValue.Add("START", string.Format("{0:dd.MM.yyyy HH:mm:ss}", DateTimeOffset.Parse(reader.GetString(1))));
                            rstValue.Add("END", string.Format("{0:dd.MM.yyyy HH:mm:ss}", DateTimeOffset.Parse(reader.GetString(2))));
                            rstValue.Add("DUTY_NR", reader.GetString(0));
                            rstValue.Add("UNIQUE_DUTY_ID", reader.GetString(3));

                            troopListItems = new List<TTKeyValueStr>();
                        }

                        // troop starts at 0, so the first row opens a troop whenever its number is
                        // non-zero. On each change the pending member and event lists go onto the
                        // previous troop item, which is then added, and fresh lists start for the
                        // new troop.
                        if (troop != reader.GetInt32(5))
                        {
                            troop = reader.GetInt32(5);
                            member = 0;
                            mbox = 0;

                            // Empty lists are not attached, so a troop item only has MEMBER or
                            // EVENTS keys when entries were collected.
                            if ((memberListItems != null) && (memberListItems.Count > 0))
                            {
                                dataItem?.Add("MEMBER", memberListItems);
                            }
                            memberListItems = new List<TTKeyValueStr>();

                            if ((eventListItems != null) && (eventListItems.Count > 0))
                            {
                                dataItem?.Add("EVENTS", eventListItems);
                            }
                            eventListItems = new List<TTKeyValueStr>();

                            if (dataItem != null)
                            {
                                troopListItems.Add(dataItem);
                            }                            

                            dataItem = new TTKeyValueStr();
                            dataItem.Add("SEL_DUTY", reader.GetString(4));
                            dataItem.Add("NR", reader.GetString(5));
                            dataItem.Add("PRESS_UNIT", reader.GetString(6));
                            dataItem.Add("PRESS", reader.GetString(7));
                        }

                        // mbox holds the member number of the previous row. Example with rows in
                        // the order (1, A), (1, B), (2, A), (2, B): member 1 is added at the first
                        // row, member 2 at the third, and events A and B are recorded only while
                        // mbox equals member 1.
                        if (mbox != reader.GetInt32(8))
                        {
                            mbox = reader.GetInt32(8);

                            if (member == 0)
                            {
                                // remember member-mailbox
                                member = mbox;
                            }

                            TTKeyValueStr memberItem = new TTKeyValueStr();
                            memberItem.Add("NAME", reader.GetString(9));
                            memberItem.Add("SERIAL", reader.GetString(10));
                            // A NULL TransponderUid is emitted as an empty string, so every member
                            // item carries the same three keys.
                            if (!reader.IsDBNull(14))
                            {
                                memberItem.Add("UID", reader.GetString(14));
                            }
                            else
                            {
                                memberItem.Add("UID", string.Empty);
                            }
                            memberListItems!.Add(memberItem);
                        }

                        if (mbox == member)
                        {
                            TTKeyValueStr eventItem = new TTKeyValueStr();
                            eventItem.Add("TIME", string.Format("{0:dd.MM.yyyy HH:mm:ss}", DateTimeOffset.Parse(reader.GetString(11))));
                            eventItem.Add("TYPE", reader.GetString(12));
                            // NULL EventArgs become an empty ARGS entry; AddEvent itself writes
                            // empty text rather than NULL.
                            if (!reader.IsDBNull(13))
                            {
                                eventItem.Add("ARGS", reader.GetString(13));
                            }
                            else
                            {
                                eventItem.Add("ARGS", string.Empty);
                            }
                            eventListItems!.Add(eventItem);
                        }
                    }

                    // Add the last data items, since they would never be added by troop change
                    if ((memberListItems != null) && (memberListItems.Count > 0))
                    {
                        dataItem?.Add("MEMBER", memberListItems);
                    }

                    if ((eventListItems != null) && (eventListItems.Count > 0))
                    {
                        dataItem?.Add("EVENTS", eventListItems);
                    }

                    if (dataItem != null)
                    {
                        troopListItems!.Add(dataItem);
                    }

                    // TROOPS is always present; when no row matched, troopListItems is still null
                    // and an empty list is stored, while START, END and the id keys are missing.
                    rstValue.Add("TROOPS", troopListItems ?? new List<TTKeyValueStr>());
                }

                return rstValue;
            }
        }

        /// <summary>
        /// COUNT always returns one row, so the result is whether at least one definition has
        /// IsEditable = 1; the final false is reached only if no row is read.
        /// </summary>
        public bool AreEditableAttributesDefined()
        {
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, "SELECT COUNT('Id')\r\n" +
                                                            "FROM 'AttributeDefs' AS 'a'\r\n" +
                                                            "WHERE 'a'.'IsEditable' = 1;"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            return reader.GetInt32(0) > 0;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads definitions with optional filters and folds the LEFT JOIN rows, one per list text
        /// or one with NULL text, into one object per Id. Each non-null filter adds a condition
        /// joined by AND; onlyEditable false behaves like null. Example: scope Troop and
        /// onlyEditable true give WHERE ('a'.'Scope' = n) AND ('a'.'IsEditable' = 1), with n the
        /// enum's integer value.
        /// </summary>
        public List<CbDbAttributeDef> GetAttributeDefs(AttributeScope? scope = null, AttributePresence? presence = null, AttributeWizardTriggerTransition? triggerTransition = null, bool? onlyEditable = null)
        {
            List<CbDbAttributeDef> newList = new List<CbDbAttributeDef>();

            StringBuilder readAttributeDefinitionsQuery = new StringBuilder();
            readAttributeDefinitionsQuery.Append("SELECT 'a'.'Id', 'a'.'Type', 'a'.'Name', 'a'.'IsEditable', 'a'.'IsOnetime', 'a'.'MinValue', 'a'.'InitialValue', 'a'.'MaxValue', 'a'.'ValueSteps', 'a'.'Scope', 'a'.'Presence', 'a'.'ViewPosition', 'a'.'WizardTriggerTransition', 't'.'Text'\r\n" +
                                          "FROM 'AttributeDefs' AS 'a'\r\n\t\t\t\t\t\t\t\t\t\t  LEFT JOIN 'AttributeDefsListText' AS 't' ON ('t'.'CbDbAttributeDefId' = 'a'.'Id')");
            string criteriaStatements = string.Empty;

            if (scope != null)
            {
                // Enums are written as their integer values, matching how the definitions are
                // stored in the table.
                criteriaStatements += $" ('a'.'Scope' = {(int)scope})";
            }
            if (presence != null)
            {
                if (criteriaStatements.Length > 0)
                {
                    criteriaStatements += " AND";
                }
                criteriaStatements += $" ('a'.'Presence' = {(int)presence})";
            }
            if (triggerTransition != null)
            {
                if (criteriaStatements.Length > 0)
                {
                    criteriaStatements += " AND";
                }
                criteriaStatements += $" ('a'.'WizardTriggerTransition' = {(int)triggerTransition})";
            }
            if ((onlyEditable != null) && (bool)onlyEditable)
            {
                if (criteriaStatements.Length > 0)
                {
                    criteriaStatements += " AND";
                }
                criteriaStatements += " ('a'.'IsEditable' = 1)";
            }

            if (criteriaStatements.Length > 0)
            {
                readAttributeDefinitionsQuery.Append($" WHERE {criteriaStatements}");
            }

            // lastRead starts at 0, so the first row opens a definition whenever its Id is
            // non-zero; each new Id pushes the previous definition into the list.
            int lastRead = 0;
            CbDbAttributeDef? actDbAttributeDef = null;

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, readAttributeDefinitionsQuery.ToString()))
                {
                    while (reader.Read())
                    {
                        if (lastRead != reader.GetInt32(0))
                        {
                            lastRead = reader.GetInt32(0);

                            if (actDbAttributeDef != null)
                            {
                                newList.Add(actDbAttributeDef);
                            }

                            actDbAttributeDef = new CbDbAttributeDef();
                            actDbAttributeDef.Id = lastRead;
                            actDbAttributeDef.Type = (AttributeType)reader.GetInt32(1);
                            actDbAttributeDef.Name = reader.GetString(2);
                            actDbAttributeDef.IsEditable = reader.GetInt32(3) == 1;
                            actDbAttributeDef.IsOnetime = reader.GetInt32(4) == 1;
                            actDbAttributeDef.MinValue = reader.GetInt32(5);
                            actDbAttributeDef.InitialValue = reader.GetInt32(6);
                            actDbAttributeDef.MaxValue = reader.GetInt32(7);
                            actDbAttributeDef.ValueSteps = reader.GetInt32(8);
                            actDbAttributeDef.Scope = (AttributeScope)reader.GetInt32(9);
                            actDbAttributeDef.Presence = (AttributePresence)reader.GetInt32(10);
                            actDbAttributeDef.ViewPosition = (AttributeViewPosition)reader.GetInt32(11);
                            actDbAttributeDef.WizardTriggerTransition = (AttributeWizardTriggerTransition)reader.GetInt32(12);

                            // Only non-numeric definitions get a ListTexts list here; the row's
                            // text, if any, becomes its first entry.
                            if (actDbAttributeDef.Type != AttributeType.Numeric)
                            {
                                actDbAttributeDef.ListTexts = new List<CbDbAttributeDefListText>();
                                if (!reader.IsDBNull(13))
                                {
                                    actDbAttributeDef.ListTexts.Add(new CbDbAttributeDefListText { Text = reader.GetString(13) });
                                }
                            }
                        }
                        else if (!reader.IsDBNull(13))
                        {
                            // Further rows with the same Id carry the definition's remaining
                            // texts, appended in row order.
                            actDbAttributeDef.ListTexts.Add(new CbDbAttributeDefListText { Text = reader.GetString(13) });
                        }
                    }

                    // The definition opened by the last row has no following Id change, so it is
                    // added here.
                    if (actDbAttributeDef != null)
                    {
                        newList.Add(actDbAttributeDef);
                    }
                }
            }

            return newList;
        }

        /// <summary>
        /// Narrows the passed definition's ListTexts in place to texts not yet used as a value for
        /// this attribute anywhere in the active operation, at operation, troop or member level.
        /// Numeric definitions are left untouched. Example: texts UG, EG, OG with EG already set on
        /// one troop leave UG and OG. Each row removes at most one matching text, and a value no
        /// longer in the list is ignored.
        /// </summary>
        public void FilterSetAttributesValues(CbDbAttributeDef attributeDef)
        {
            if (attributeDef.Type == AttributeType.Numeric)
            {
                return;
            }

            // The OR join matches attribute rows owned by the operation, any of its troops or any
            // of their members; an operation value repeats across the joined troop rows, but a
            // text already removed is not found again.
            string readAttributeDefinitionsQuery = $"SELECT 'a'.'Value'\r\n" +
                                    $"                                    FROM 'Operations' AS 'o'\r\n" +
                                    $"                                    LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                    $"                                    LEFT JOIN 'TroopMember' AS 'm' ON ('m'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                    $"                                    LEFT JOIN 'Attributes' AS 'a' ON (('a'.'CbDbOperationId' = 'o'.'Id') OR ('a'.'CbDbTroopId' = 't'.'Id') OR ('a'.'CbDbTroopMemberId' = 'm'.'Id'))\r\n" +
                                    $"                                    WHERE (('o'.'IsActive' == 1) AND ('a'.'AttributeId' = {attributeDef.Id}))";

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            using (var reader = ExecuteSqlQuery(connection, readAttributeDefinitionsQuery))
            {
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        int i = attributeDef.ListTexts.FindIndex(t => t.Text == reader.GetString(0));
                        if (i != -1)
                        {
                            attributeDef.ListTexts.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the stored value: Numeric text is parsed with Int32.Parse, which throws
        /// FormatException on non-numeric text; List text becomes its index in
        /// attributeDef.ListTexts. Example: texts UG3, UG2, UG1, UG, EG with stored EG give 4.
        /// Returns false when nothing is set or a List text is not in the list; other types return
        /// true with 0. A definition already passed through FilterSetAttributesValues has lost its
        /// set text, so it returns false.
        /// </summary>
        public bool GetActualSetAttributeValue(out int value, CbDbAttributeDef attributeDef, int troopNumber = -1, int memberNumber = -1)
        {
            value = 0;

            string? readoutValue = GetActualSetAttributeValue(attributeDef, troopNumber, memberNumber);
            if (readoutValue == null)
            {
                return false;
            }

            switch (attributeDef.Type)
            {
                case AttributeType.Numeric:
                    value = Int32.Parse(readoutValue);
                    break;
                case AttributeType.List:
                    int i = attributeDef.ListTexts.FindIndex(t => t.Text == readoutValue);
                    if (i != -1)
                    {
                        value = i;
                    }
                    else
                    {
                        return false;
                    }
                    break;
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Returns the stored text without conversion; false only when no row exists or the value
        /// is NULL, in which case value is empty.
        /// </summary>
        public bool GetActualSetAttributeValueString(out string value, CbDbAttributeDef attributeDef, int troopNumber = -1, int memberNumber = -1)
        {
            value = string.Empty;

            string? readoutValue = GetActualSetAttributeValue(attributeDef, troopNumber, memberNumber);
            if (readoutValue == null)
            {
                return false;
            }

            value = readoutValue;
            return true;
        }

        /// <summary>
        /// Starts from the definitions with exactly this trigger and removes each one that already
        /// has a value: first at operation level, then for the given troop, then for the given
        /// member. Example: FromStandbyToOperation over the defaults gives five definitions; with
        /// Einsatzleiter set on the operation and Funkrufname on troop 2, a call for troop 2 leaves
        /// Protokollführer, Einsatzart and Einsatzort.
        /// </summary>
        public List<CbDbAttributeDef> GetNotSetAttributes(AttributeWizardTriggerTransition triggerTransition, int troopNumber = -1, int memberNumber = -1)
        {
            List<CbDbAttributeDef> allAttributeDefs = GetAttributeDefs(triggerTransition: triggerTransition);

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                // Operation-level values remove a definition whatever its scope, so a definition
                // with a value here is gone before troop values are checked.
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId'\r\n" +
                                        $"FROM 'Operations' AS 'o'\r\n" +
                                        $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                        $"WHERE 'o'.'IsActive' == 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            // Values of definitions outside the trigger filter give null here and
                            // are skipped.
                            CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                            if (definition != null)
                            {
                                allAttributeDefs.Remove(definition);
                            }
                        }
                    }
                }

                // Without a troop number, troop- and member-level values are not consulted, so
                // those definitions stay in the result even if some troop has set them; the member
                // pass also needs a troop number.
                if (troopNumber != -1)
                {
                    using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId'\r\n" +
                                            $"FROM 'Operations' AS 'o'\r\n" +
                                            $"LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                            $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                            $"WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}))"))
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                                if (definition != null)
                                {
                                    allAttributeDefs.Remove(definition);
                                }
                            }
                        }
                    }

                    if (memberNumber != -1)
                    {
                        using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId'\r\n" +
                                                $"FROM 'Operations' AS 'o'\r\n" +
                                                $"LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                                $"LEFT JOIN 'TroopMember' AS 'm' ON ('m'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                                $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopMemberId' = 'm'.'Id')\r\n" +
                                                $"WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}) AND ('m'.'MemberNumber' == {memberNumber}))"))
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                                    if (definition != null)
                                    {
                                        allAttributeDefs.Remove(definition);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return allAttributeDefs;
        }

        /// <summary>
        /// Concatenates the values whose definition has the requested ViewPosition, drawn from the
        /// active operation, then the given troop, then its member, each wrapped in one space on
        /// either side and in the order rows arrive; values containing NoEntryStr are skipped.
        /// Example: Header for troop 1 with Brandeinsatz and EG set gives " Brandeinsatz  EG ". A
        /// stored AttributeId without a definition, such as one left by RemoveAttributeDef, throws
        /// ArgumentNullException.
        /// </summary>
        public string GetActualAttributesViewString(AttributeViewPosition viewPosition, int troopNumber = -1, int memberNumber = -1)
        {
            StringBuilder retStr = new StringBuilder();
            // All definitions are loaded once so every value row can be matched to its
            // ViewPosition without another query.
            List<CbDbAttributeDef> allAttributeDefs = GetAttributeDefs();

            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId', 'a'.'Value'\r\n" +
                                        $"FROM 'Operations' AS 'o'\r\n" +
                                        $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                        $"WHERE 'o'.'IsActive' == 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                            if (definition == null)
                            {
                                throw new ArgumentNullException("Could not found requested attribute definition in attributes table!");
                            }

                            // Contains, not equality: any value that includes the marker anywhere
                            // is left out.
                            if ((definition.ViewPosition == viewPosition) && (!reader.GetString(1).Contains(NoEntryStr)))
                            {
                                retStr.Append($" {reader.GetString(1)} ");
                            }
                        }
                    }
                }

                // The troop and member passes mirror the operation pass; with troopNumber -1 only
                // operation values are used.
                if (troopNumber != -1)
                {
                    using (var reader2 = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId', 'a'.'Value'\r\n" +
                                            $"FROM 'Operations' AS 'o'\r\n" +
                                            $"LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                            $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                            $"WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}))"))
                    {
                        while (reader2.Read())
                        {
                            if (!reader2.IsDBNull(0))
                            {
                                CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader2.GetInt32(0));
                                if (definition == null)
                                {
                                    throw new ArgumentNullException("Could not found requested attribute definition in attributes table!");
                                }

                                if ((definition.ViewPosition == viewPosition) && (!reader2.GetString(1).Contains(NoEntryStr)))
                                {
                                    retStr.Append($" {reader2.GetString(1)} ");
                                }
                            }
                        }
                    }

                    if (memberNumber != -1)
                    {
                        using (var reader3 = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId', 'a'.'Value'\r\n" +
                                                $"FROM 'Operations' AS 'o'\r\n" +
                                                $"LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                                $"LEFT JOIN 'TroopMember' AS 'm' ON ('m'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                                $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopMemberId' = 'm'.'Id')\r\n" +
                                                $"WHERE (('o'.'IsActive' == 1) AND ('t'.'TroopNumber' == {troopNumber}) AND ('m'.'MemberNumber' == {memberNumber}))"))
                        {
                            while (reader3.Read())
                            {
                                if (!reader3.IsDBNull(0))
                                {
                                    CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader3.GetInt32(0));
                                    if (definition == null)
                                    {
                                        throw new ArgumentNullException("Could not found requested attribute definition in attributes table!");
                                    }

                                    if ((definition.ViewPosition == viewPosition) && (!reader3.GetString(1).Contains(NoEntryStr)))
                                    {
                                        retStr.Append($" {reader3.GetString(1)} ");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retStr.ToString();
        }

        /// <summary>
        /// TroopList values for the given troop and member, plus any operation-level values placed
        /// in TroopList.
        /// </summary>
        public string GetActualTroopListAttributes(int troopNumber = -1, int memberNumber = -1)
        {
            return GetActualAttributesViewString(AttributeViewPosition.TroopList, troopNumber, memberNumber);
        }

        /// <summary>
        /// Serializes the active operation's attribute values into a TTKeyValueStr with opAttr, a
        /// list of name, value and viewPos items, and troopAttr, one entry per troop with its
        /// troopNumber and attr list. The returned string is that object's ToString.
        /// </summary>
        public string GetActualAttributesKeyValueString()
        {
            var retVal = new TTKeyValueStr()!;

            List<CbDbAttributeDef> allAttributeDefs = GetAttributeDefs();

            List<TTKeyValueStr> opAttriArray = new List<TTKeyValueStr>();
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId', 'a'.'Value'\r\n" +
                                        $"FROM 'Operations' AS 'o'\r\n" +
                                        $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                        $"WHERE 'o'.'IsActive' == 1"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                            if (definition == null)
                            {
                                throw new ArgumentNullException("Could not found requested attribute definition in attributes table!");
                            }

                            TTKeyValueStr attri = new TTKeyValueStr();
                            attri.Add("name", definition.Name);
                            attri.Add("value", reader.GetString(1));
                            // viewPos carries the ViewPosition enum's integer value as text.
                            attri.Add("viewPos", ((int)definition.ViewPosition).ToString());
                            opAttriArray.Add(attri);
                        }
                    }
                }

                retVal.Add("opAttr", opAttriArray);

                var troopAttriArray = new List<TTKeyValueStr>();
                TTKeyValueStr? troopAttri = null;
                List<TTKeyValueStr>? troopAttriList = null;
                // Both trackers start at -1, so the first attribute row always opens a troop
                // entry, and a change of TroopNumber closes the previous one. Troops without any
                // attribute value get no entry, because the NULL check runs before the grouping.
                int lastTroopNumber = -1;
                int lastTroopNumbertemp = -1;
                using (var reader = ExecuteSqlQuery(connection, $"SELECT 'a'.'AttributeId', 'a'.'Value', 't'.'TroopNumber'\r\n" +
                                        $"FROM 'Operations' AS 'o'\r\n" +
                                        $"LEFT JOIN 'Troops' AS 't' ON ('t'.'CbDbOperationId' = 'o'.'Id')\r\n" +
                                        $"LEFT JOIN 'Attributes' AS 'a' ON ('a'.'CbDbTroopId' = 't'.'Id')\r\n" +
                                        $"WHERE ('o'.'IsActive' == 1)"))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            CbDbAttributeDef? definition = allAttributeDefs.SingleOrDefault(a => a.Id == reader.GetInt32(0));
                            if (definition == null)
                            {
                                throw new ArgumentNullException("Could not found requested attribute definition in attributes table!");
                            }

                            lastTroopNumber = reader.GetInt32(2);
                            if (lastTroopNumber != lastTroopNumbertemp)
                            {
                                lastTroopNumbertemp = lastTroopNumber;

                                // The previous troop's entry receives its collected list before
                                // being added to troopAttriArray.
                                if (troopAttri != null)
                                {
                                    troopAttri.Add("attr", troopAttriList);
                                    troopAttriArray.Add(troopAttri);
                                }

                                troopAttri = new TTKeyValueStr();
                                troopAttri.Add("troopNumber", lastTroopNumber.ToString());

                                troopAttriList = new List<TTKeyValueStr>();
                            }

                            TTKeyValueStr attri = new TTKeyValueStr();
                            attri.Add("name", definition.Name);
                            attri.Add("value", reader.GetString(1));
                            attri.Add("viewPos", ((int)definition.ViewPosition).ToString());
                            troopAttriList.Add(attri);
                        }
                    }

                    // The final troop entry is closed here, since no later row triggers it.
                    if (troopAttri != null)
                    {
                        troopAttri.Add("attr", troopAttriList);
                        troopAttriArray.Add(troopAttri);
                    }
                }

                retVal.Add("troopAttr", troopAttriArray);
            }

            return retVal.ToString();
        }

        /// <summary>
        /// Inserts a new active operation with the next operation number, a fresh GUID as unique
        /// id, the firmware version text and the start time in round-trip format. EndTimeStamp gets
        /// DateTimeOffset.MinValue as a placeholder until EndOperation writes the real end.
        /// Operations already active keep their flag; lookups that pick one active operation take
        /// the highest Id.
        /// </summary>
        public void AddOperation(DateTimeOffset startTimeStamp, Version firmwareVersion)
        {
            ExecuteSqlCommand("INSERT INTO 'Operations' ('IsActive', 'OperationNumber', 'UniqueOperationId', 'FirmwareVersion', 'StartTimeStamp', 'EndTimeStamp')\r\n" +
                    $"VALUES ('1', '{GetNextOperationNumber()}', '{Guid.NewGuid()}', '{firmwareVersion}', '{startTimeStamp:O}', '{DateTimeOffset.MinValue:O}')");
        }

        /// <summary>
        /// Attaches a troop to the active operation and throws InvalidOperationException when none
        /// is active. The unit text is bound as a parameter with null turned into an empty string;
        /// the numeric values are written straight into the statement text.
        /// </summary>
        public void AddTroopToActiveOperation(int troopNumber, int troopType = 0, int selectedDutyTime = 0, int selectedDutyTimeId = 0, int selectedAirtankPressure = 0, int selectedAirtankReserve = 0, string airtankPressureUnit = "")
        {
            int dbOperationId = GetActualActiveOperationId();
            if (dbOperationId == -1)
            {
                throw new InvalidOperationException("No operation active!");
            }

            ExecuteSqlCommand("INSERT INTO 'Troops' ('TroopNumber', 'TroopType', 'SelectedDutyTime', 'SelectedDutyTimeId', 'SelectedAirtankPressure', 'SelectedAirtankReserve', 'SelectedAirtankVolume', 'AirtankPressureUnit', 'CbDbOperationId')\r\n" +
                                                    $"VALUES ('{troopNumber}', '{troopType}', '{selectedDutyTime}', '{selectedDutyTimeId}', '{selectedAirtankPressure}', '{selectedAirtankReserve}', '12', @airtankPressureUnit, '{dbOperationId}')",
                                                    new SqliteParameter("@airtankPressureUnit", airtankPressureUnit ?? string.Empty));
        }

        /// <summary>
        /// Checks for an active operation first, then resolves the troop number to its row Id and
        /// updates that row by Id; each missing step throws InvalidOperationException with its own
        /// message.
        /// </summary>
        public void UpdateTroopOfActiveOperation(int troopNumber, int troopType, int selectedDutyTime, int selectedDutyTimeId, int selectedAirtankPressure, int selectedAirtankReserve, string airtankPressureUnit)
        {
            int dbOperationId = GetActualActiveOperationId();
            if (dbOperationId == -1)
            {
                throw new InvalidOperationException("No operation active!");
            }

            int dbTroopId = GetTroopId(troopNumber);
            if (dbTroopId == -1)
            {
                throw new InvalidOperationException($"Troop with {troopNumber} is not added!");
            }

            ExecuteSqlCommand($"UPDATE 'Troops' AS 't' SET 'TroopType'='{troopType}', 'SelectedDutyTime'='{selectedDutyTime}', 'SelectedDutyTimeId'='{selectedDutyTimeId}', 'SelectedAirtankPressure'='{selectedAirtankPressure}', 'SelectedAirtankReserve'='{selectedAirtankReserve}', 'SelectedAirtankVolume'='12', 'AirtankPressureUnit'=@airtankPressureUnit\r\n" +
                                                    $"WHERE 't'.'Id' = '{dbTroopId}'",
                                                    new SqliteParameter("@airtankPressureUnit", airtankPressureUnit ?? string.Empty));
        }

        /// <summary>
        /// Adds a member to the troop with this number in the newest active operation and throws
        /// InvalidOperationException when the troop is missing. Text fields are bound as parameters
        /// with null as empty text, a missing expiry date is stored as DateTimeOffset.MinValue in
        /// round-trip format, and isBosNumber becomes 1 or 0.
        /// </summary>
        public void AddTroopMember(int troopNumber, int memberNumber, string name = "", string transponderSerial = "", string transponderUid = "", DateTimeOffset? expiryDate = null, bool isBosNumber = false)
        {
            int dbTroopId = GetTroopId(troopNumber);
            if (dbTroopId == -1)
            {
                throw new InvalidOperationException($"No such troop with number {troopNumber} available!");
            }

            ExecuteSqlCommand($"INSERT INTO 'TroopMember' ('MemberNumber', 'Name', 'TransponderSerial', 'TransponderUid', 'ExpiryDate', 'IsBosNumber', 'CbDbTroopId')\r\n" +
                               $"VALUES ('{memberNumber}', @name, @transponderSerial, @transponderUid, '{expiryDate.GetValueOrDefault(DateTimeOffset.MinValue):O}', '{(isBosNumber ? 1 : 0)}', '{dbTroopId}')",
                               new SqliteParameter("@name", name ?? string.Empty),
                               new SqliteParameter("@transponderSerial", transponderSerial ?? string.Empty),
                               new SqliteParameter("@transponderUid", transponderUid ?? string.Empty));
        }

        /// <summary>
        /// Deletes the member's attribute values before the member row. When the member is not
        /// found, the first delete targets id -1 and the second finds no member row. Without
        /// StartTransaction the two deletes commit separately; events belong to the troop and are
        /// kept.
        /// </summary>
        public void RemoveTroopMember(int troopNumber, int memberNumber)
        {
            int dbTroopId = GetTroopId(troopNumber);
            if (dbTroopId == -1)
            {
                throw new InvalidOperationException($"No such troop with number {troopNumber} available!");
            }

            int dbTroopMemberId = GetTroopMemberId(troopNumber, memberNumber);

            ExecuteSqlCommand($"DELETE FROM 'Attributes' as 'a'\r\n" +
                                 $"WHERE ('a'.'CbDbTroopMemberId' = {dbTroopMemberId});");

            ExecuteSqlCommand($"DELETE FROM 'TroopMember' as 'm'\r\n" +
                                 $"WHERE (('m'.'CbDbTroopId' = {dbTroopId}) AND ('m'.'MemberNumber' = {memberNumber}));");
        }

        /// <summary>
        /// Looks up the member in the newest active operation and rewrites all its fields by row
        /// Id; throws InvalidOperationException when no such member exists. Text fields are bound
        /// as parameters, null becoming empty text.
        /// </summary>
        public void UpdateTroopMember(int troopNumber, int memberNumber, string name, string transponderSerial, string transponderUid, DateTimeOffset expiryDate, bool isBosNumber)
        {
            int dbTroopMemberId = GetTroopMemberId(troopNumber, memberNumber);
            if (dbTroopMemberId == -1)
            {
                throw new InvalidOperationException($"No such member {memberNumber} in troop {troopNumber} available!");
            }

            ExecuteSqlCommand($"UPDATE 'TroopMember' AS 'm' SET 'Name'=@name, 'TransponderSerial'=@transponderSerial, 'TransponderUid'=@transponderUid, 'ExpiryDate'='{expiryDate:O}', 'IsBosNumber'='{(isBosNumber ? 1 : 0)}'\r\n" +
                               $"WHERE 'm'.'Id' = '{dbTroopMemberId}'",
                               new SqliteParameter("@name", name ?? string.Empty),
                               new SqliteParameter("@transponderSerial", transponderSerial ?? string.Empty),
                               new SqliteParameter("@transponderUid", transponderUid ?? string.Empty));
        }

        /// <summary>
        /// Records an event for a troop of the active operation. Unlike the other writers it throws
        /// nothing: troop number -1 or an unknown troop drops the event silently. The event type is
        /// stored as its integer value and missing args as empty text.
        /// </summary>
        public void AddEvent(DateTimeOffset timeStamp, int troopNumber, CbxEventType eventType, string? eventArgs = null)
        {
            if (troopNumber != -1)
            {
                int dbTroopId = GetTroopId(troopNumber);
                if (dbTroopId != -1)
                {
                    ExecuteSqlCommand("INSERT INTO 'Events' ('TimeStamp', 'EventType', 'EventArgs', 'CbDbTroopId')\r\n" +
                                 $"VALUES ('{timeStamp:O}', '{(int)eventType}', @eventArgs, '{dbTroopId}')",
                                 new SqliteParameter("@eventArgs", eventArgs ?? string.Empty));
                }
            }
        }

        /// <summary>
        /// Writes a value for the definition's scope: the operation, a troop or a member of the
        /// active operation. All ids are resolved first, but only the one matching the scope is
        /// checked, and -1 there throws InvalidOperationException. REPLACE INTO with the unique
        /// indexes from the constructor replaces an earlier value of the same attribute for the
        /// same owner. Example: setting Einsatzort on troop 2 to UG and then EG leaves one row
        /// holding EG.
        /// </summary>
        public void AddAttribute(CbDbAttributeDef attributeDef, string value, int troopNumber = -1, int memberNumber = -1)
        {
            int dbOperationId = GetActualActiveOperationId();
            int dbTroopId = -1;
            int dbTroopMemberId = -1;

            if (troopNumber != -1)
            {
                dbTroopId = GetTroopId(troopNumber);

                if (memberNumber != -1)
                {
                    dbTroopMemberId = GetTroopMemberId(troopNumber, memberNumber);
                }
            }

            switch (attributeDef.Scope)
            {
                case AttributeScope.Operation:
                    if (dbOperationId == -1)
                    {
                        throw new InvalidOperationException("Could not add attribute to active operation, because no operation is active!");
                    }

                    ExecuteSqlCommand("REPLACE INTO 'Attributes' ('AttributeId', 'Value', 'CbDbOperationId')\r\n" +
                                                $"VALUES ('{attributeDef.Id}', @value, '{dbOperationId}')",
                                                new SqliteParameter("@value", value ?? string.Empty));
                    break;                   

                case AttributeScope.Troop:
                    if (dbTroopId == -1)
                    {
                        throw new InvalidOperationException("Could not add attribute to troop, because no active operation has a troop with passed troop number!");
                    }

                    ExecuteSqlCommand("REPLACE INTO 'Attributes' ('AttributeId', 'Value', 'CbDbTroopId')\r\n" +
                                                $"VALUES ('{attributeDef.Id}', @value, '{dbTroopId}')",
                                                new SqliteParameter("@value", value ?? string.Empty));
                    break;

                case AttributeScope.Member:
                    if (dbTroopMemberId == -1)
                    {
                        throw new InvalidOperationException("Could not add attribute to troop member, because no active operation has a troopmember with passed troop member number!");
                    }

                    ExecuteSqlCommand("REPLACE INTO 'Attributes' ('AttributeId', 'Value', 'CbDbTroopMemberId')\r\n" +
                                                $"VALUES ('{attributeDef.Id}', @value, '{dbTroopMemberId}')",
                                                new SqliteParameter("@value", value ?? string.Empty));
                    break;

                // A scope outside the three handled values writes nothing.
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the active operation with the highest Id by writing the end time and clearing
        /// IsActive. Throws InvalidOperationException when none is active; any other active rows
        /// stay active.
        /// </summary>
        public void EndOperation(DateTimeOffset endTimeStamp)
        {
            int dbOperationId = GetActualActiveOperationId();
            if (dbOperationId == -1)
            {
                throw new InvalidOperationException("No operation active!");
            }

            ExecuteSqlCommand($"UPDATE 'Operations' AS 'o' SET 'EndTimeStamp' = '{endTimeStamp:O}', 'IsActive' = '0'\r\n" +
                                 $"WHERE 'o'.'Id' = '{dbOperationId}'");
        }

        /// <summary>
        /// Replaces all attribute definitions from data["ATTRIBUTES"] in one transaction on its own
        /// connection, independent of StartTransaction. Any exception before Commit leaves the
        /// transaction uncommitted, and disposing it rolls back, so the old definitions remain.
        /// Values already stored in Attributes keep their old AttributeId.
        /// </summary>
        public void AddAttributeDefs(TTKeyValueStr data)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    // Clean up first
                    var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM AttributeDefsListText";
                    command.ExecuteNonQuery();

                    command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM AttributeDefs";
                    command.ExecuteNonQuery();

                    // Fill the table's again
                    List<TTKeyValueStr> attributeDefsList = data["ATTRIBUTES"].ToKeyValueStrArray().ToList();
                    // Each item supplies TYPE, MIN, INIT, MAX, STEPS, SCOPE, PRESENCE, VIEWPOS and
                    // TRIGGER as numbers via ToUInt, plus NAME, ISEDIT and ONE bound as the text
                    // form of their values.
                    foreach (TTKeyValueStr anAttriDefs in attributeDefsList)
                    {
                        command = connection.CreateCommand();
                        command.Transaction = transaction;
                        command.CommandText =
                            $"INSERT INTO 'AttributeDefs' ('Type', 'Name', 'IsEditable', 'IsOnetime', 'MinValue', 'InitialValue', 'MaxValue', 'ValueSteps', 'Scope', 'Presence', 'ViewPosition', 'WizardTriggerTransition')\r\n" +
                            $"VALUES ('{anAttriDefs["TYPE"].ToUInt()}', @name, @isEdit, @one, '{anAttriDefs["MIN"].ToUInt()}', '{anAttriDefs["INIT"].ToUInt()}', '{anAttriDefs["MAX"].ToUInt()}', '{anAttriDefs["STEPS"].ToUInt()}', '{anAttriDefs["SCOPE"].ToUInt()}', '{anAttriDefs["PRESENCE"].ToUInt()}', '{anAttriDefs["VIEWPOS"].ToUInt()}', '{anAttriDefs["TRIGGER"].ToUInt()}')";
                        command.Parameters.AddWithValue("@name", $"{anAttriDefs["NAME"]}");
                        command.Parameters.AddWithValue("@isEdit", $"{anAttriDefs["ISEDIT"]}");
                        command.Parameters.AddWithValue("@one", $"{anAttriDefs["ONE"]}");
                        command.ExecuteNonQuery();

                        // The new row's Id is read back as the highest Id in the table; inside
                        // this transaction that is the row just inserted as long as ids grow with
                        // each insert. -1 means no row was found and aborts the whole batch.
                        var lastInsertedDefId = -1;
                        var readAttributDef = connection.CreateCommand();
                        readAttributDef.Transaction = transaction;
                        readAttributDef.CommandText =
                        "SELECT 'a'.'Id' \r\n" +
                        "                                                    FROM 'AttributeDefs' AS 'a'\r\n" +
                        "                                                    ORDER BY 'a'.'Id' DESC\r\n" +
                        "                                                    LIMIT 1";
                        using (var reader = readAttributDef.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                lastInsertedDefId = reader.GetInt32(0);
                            }
                        }

                        if (lastInsertedDefId == -1)
                        {
                            throw new InvalidOperationException("No attribute-definition found to which list texts can be added!");
                        }

                        // TEXTS lists this definition's list texts; each TEXT is inserted pointing
                        // at the id just read.
                        List<TTKeyValueStr> attributListTexts = anAttriDefs["TEXTS"].ToKeyValueStrArray().ToList();
                        foreach (TTKeyValueStr aText in attributListTexts)
                        {
                            command = connection.CreateCommand();
                            command.Transaction = transaction;
                            command.CommandText =
                                $"INSERT INTO 'AttributeDefsListText' ('Text', 'CbDbAttributeDefId')\r\n" +
                                $"VALUES (@text, '{lastInsertedDefId}')";
                            command.Parameters.AddWithValue("@text", $"{aText["TEXT"]}");
                            command.ExecuteNonQuery();
                        }
                    }

                    // Commit is reached only after every definition and text is written; the
                    // deletes above become visible to other connections only now.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Opens the shared connection and transaction that the routing overloads use until
        /// EndTransaction. A second call while one is open does nothing, so the first
        /// EndTransaction then finishes the whole batch.
        /// </summary>
        public void StartTransaction()
        {
            if (actualtransaction == null)
            {
                actualConnection = new SqliteConnection(_connectionString);
                actualConnection.Open();
                actualtransaction = actualConnection.BeginTransaction();
            }
        }

        /// <summary>
        /// revertChanges true rolls back, false commits. Both fields are disposed and cleared in
        /// either case, so the next statement opens its own connection again; with no open
        /// transaction the call only clears fields that are already null.
        /// </summary>
        public void EndTransaction(bool revertChanges)
        {
            if (revertChanges)
            {
                actualtransaction?.Rollback();
            }
            else
            {
                actualtransaction?.Commit();
            }

            actualtransaction?.Dispose();
            actualtransaction = null;

            actualConnection?.Dispose();
            actualConnection = null;
        }

        /// <summary>
        /// Removes one attribute definition with its list texts (Workbench: remove attribute).
        /// </summary>
        public void RemoveAttributeDef(int attributeDefId)
        {
            ExecuteSqlCommand("DELETE FROM AttributeDefsListText WHERE CbDbAttributeDefId = @id", new SqliteParameter("@id", attributeDefId));
            ExecuteSqlCommand("DELETE FROM AttributeDefs WHERE Id = @id", new SqliteParameter("@id", attributeDefId));
        }

        /// <summary>
        /// Removes all operations with their troops, members, events and attribute values (Workbench:
        /// reset protocols).
        /// </summary>
        public void RemoveAllOperations()
        {
            ExecuteSqlCommand("DELETE FROM Attributes");
            ExecuteSqlCommand("DELETE FROM Events");
            ExecuteSqlCommand("DELETE FROM TroopMember");
            ExecuteSqlCommand("DELETE FROM Troops");
            ExecuteSqlCommand("DELETE FROM Operations");
        }
    }
}
