using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.Windows;
using Ionic.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using EvteNex;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// DbInterface handles the data exchange between the memory lists and the database.
    /// All members are static, so only one interface is used by the whole application.
    /// </summary>
    internal class DbInterface
    {
        #region types
        /// <summary>
        /// Delegate type with the same signature as MigrateSqlCompactToSqlServer, so the migration
        /// can be handed to other code and invoked through it. showStatus receives a status type
        /// first and a message second, as the migration loop calls it.
        /// </summary>
        public delegate void MigrateSqlCompactToSqlServerDelegate(string localDbFilenname, Action<string,string> showStatus);
        #endregion

        #region members

        /// <summary>
        /// Schema version this build expects. Init_DbInterface compares the highest stored
        /// DatabaseInfo version with it: a higher stored value aborts, a lower one runs
        /// UpdateDatabase, which walks one step per version up to this number. Raising it needs a
        /// new case in UpdateDatabase for the previous number, otherwise that step only records the
        /// version.
        /// </summary>
        private const int DatabaseVersion = 8;
        /// <summary>
        /// Mask written over personal fields by MakeAnonoymousUser. GetUserList also searches
        /// LastName for this text to drop masked users when includeAnonymUser is false, so both
        /// places have to keep using the same constant.
        /// </summary>
        private const string AnonymString = "*******";
        /// <summary>
        /// Password placed in every SQL Server Compact connection string built here, both for the
        /// live local file (InitLocalDb) and the migration source (MigrateSqlCompactToSqlServer). A
        /// password-protected Compact file only opens with the password it was created with, so
        /// changing this value makes existing local files unreadable.
        /// </summary>
        private const string CryptPw = "DB_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Row limit for one generated INSERT ... SELECT ... UNION ALL statement in the seeding
        /// methods. When this many rows are buffered the statement is executed and a new one is
        /// started.
        /// </summary>
        private const int MaxInsertRows = 1000;

        /// <summary>
        /// Becomes true only at the end of a successful Init_DbInterface. GetComboText returns an
        /// empty list while it is false, and a database that needs an upgrade or fails to open
        /// leaves it false.
        /// </summary>
        private static bool IsInitDatabase = false;

        /// <summary>
        /// Connection string used by every method and by ExecuteSQLCommand. It is null until
        /// Init_DbInterface fills it from InitExtDb or InitLocalDb, so other members depend on that
        /// call having happened.
        /// </summary>
        private static string _connectionString;

        /// <summary>
        /// log4net logger for this class; here only GetDbInfos writes to it directly, the other
        /// methods report through CbEvents.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DbInterface));
        /// <summary>
        /// Used only by upgrade step 0 in UpdateDatabase to apply a named Entity Framework
        /// migration.
        /// </summary>
        private static DbMigrator _migrator = null;
        /// <summary>
        /// Highest schema version read during Init_DbInterface; 0 before that. After a successful
        /// upgrade it still holds the version found before upgrading, because Init_DbInterface
        /// returns RESTART without reading it again.
        /// </summary>
        private static int _actualDbVersion = 0;

        #endregion

        #region properties
        
        /// <summary>
        /// Read-only access to the version found at startup for other parts of the application.
        /// </summary>
        public static int ActualDbVersion
        {
            get { return _actualDbVersion; }
        }
        #endregion

        #region ctors

        #endregion

        #region methods

        /// <summary>
        /// Runs one raw SQL statement outside Entity Framework on a new connection of the
        /// configured kind, inside its own transaction that is committed after ExecuteNonQuery.
        /// Only the exact string "True" selects SQL Server; any other value, including a missing
        /// one, uses SQL Server Compact. If ExecuteNonQuery throws, Commit is skipped and disposing
        /// the transaction rolls it back, so a statement never half-applies. The seeding methods
        /// use it so their large batches commit independently of any Entity Framework context.
        /// </summary>
        private static void ExecuteSQLCommand(string cmdText)
        {
            if (Config.GetValue(CONFIG.SQL_USE_EXT_SERVER) == "True")
            {
                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    SqlCommand sqlCommand = new SqlCommand(cmdText, sqlConnection);
                    sqlConnection.Open();
                    using (SqlTransaction transaction = sqlConnection.BeginTransaction())
                    {
                        sqlCommand.Transaction = transaction;
                        sqlCommand.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }
            else
            {
                // Compact branch: same sequence on a SqlCeConnection using the same
                // _connectionString, so the string must be in Compact format here.
                using (SqlCeConnection sqlConnection = new SqlCeConnection(_connectionString))
                {
                    SqlCeCommand sqlCommand = new SqlCeCommand(cmdText, sqlConnection);
                    sqlConnection.Open();
                    using (SqlCeTransaction transaction = sqlConnection.BeginTransaction())
                    {
                        sqlCommand.Transaction = transaction;
                        sqlCommand.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Produces a copy of _connectionString fit for the system log by dropping both spellings
        /// of the password key. Remove simply returns false for a key that is not present, so this
        /// works for both the SQL Server and the Compact format; other keys such as the user id
        /// remain.
        /// </summary>
        private static string GetConnectionStringForLog()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = _connectionString;
            builder.Remove("Password");
            builder.Remove("pwd");
            return builder.ConnectionString;
        }

        /// <summary>
        /// Builds a detached tally row with a fresh Guid. It is not added to any context;
        /// AddOrUpdateTally attaches it through AddOrUpdate.
        /// </summary>
        private static DbTallyModel CreateNewTallyModel(string serialNr, string uid, string name)
        {
            DbTallyModel dbTally = new DbTallyModel();
            dbTally.Id = Guid.NewGuid();
            dbTally.SerialNr = serialNr;
            dbTally.Uid = uid;
            dbTally.Name = name;

            return dbTally;
        }

        /// <summary>
        /// Assigns the tally with this serial to userId, or stores it unassigned when userId is
        /// Guid.Empty, inside the caller's context. Rows are never reassigned in place: an open row
        /// that already has an owner is closed and a new row is created, so each row records one
        /// holder and a time window. Example: serial S is open for user X and is given to user Y,
        /// so X's row is closed by FreeTally and a new row for S with owner Y and
        /// AddToUserTimeStamp now is added. Returns the row that now represents the assignment.
        /// </summary>
        private static DbTallyModel AddOrUpdateTally(DbTallyModel tally, Guid userId, bool saveChange, CheckBoxDb dbContext, bool isTallyImport = false)
        {
            if (tally == null) return null;

            try
            {
                // GetUserById goes through GetUserList in another context. If the target user
                // still holds a tally, FreeTally releases it first, so a user never keeps two open
                // tallies through this path.
                DbUserModel user = GetUserById(userId);

                if (user != null)
                    if (user.TallyId != Guid.Empty)
                        FreeTally(user, user.Tally.SerialNr);

                // Only the open row for this serial is relevant: a row whose
                // RemoveFromUserTimeStamp still equals the default stamp has not been released. If
                // none exists, a fresh unassigned row is prepared.
                DbTallyModel tallyModel = dbContext.DbTallyModel.FirstOrDefault(f => f.SerialNr == tally.SerialNr && f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp);
                if (tallyModel == null)
                    tallyModel = CreateNewTallyModel(tally.SerialNr, tally.Uid, tally.Name);

                // The open row belongs to someone. From here on, user refers to that previous
                // owner (or null), so the log entry below names the previous owner when there was
                // one and the target user otherwise.
                if (tallyModel.UserGuid != Guid.Empty)
                {
                    user = GetUserById(tallyModel.UserGuid);
                    // The recorded owner no longer exists, so the row is closed in this context
                    // and saved together with the new row. An existing owner is released through
                    // FreeTally in its own context instead.
                    if (user == null)
                    {
                        tallyModel.RemoveFromUserTimeStamp = DateTime.Now;
                        tallyModel.LastSeen = DateTime.Now;
                    }
                    else
                        FreeTally(user, tallyModel.SerialNr);

                    // The closed row stays as history, and the assignment continues on a brand-new
                    // row with the same serial, uid and name.
                    tallyModel = CreateNewTallyModel(tally.SerialNr, tally.Uid, tally.Name);
                }

                // The assignment time is only stamped when the owner actually changes. With userId
                // empty, the row is stored without an owner.
                if (userId != Guid.Empty && tallyModel.UserGuid != userId)
                {
                    tallyModel.UserGuid = userId;
                    // Imports keep the assignment time carried by the argument unless it is still
                    // the default stamp; every other case uses the current time.
                    if (isTallyImport && tally.AddToUserTimeStamp != Context.RuntimeContext.DefaultTimeStamp)
                    {
                        tallyModel.AddToUserTimeStamp = tally.AddToUserTimeStamp;
                    }
                    else
                        tallyModel.AddToUserTimeStamp = DateTime.Now;
                }

                tallyModel.LastSeen = DateTime.Now;
                // AddOrUpdate without a key expression matches on the entity key Id, so a new row
                // is inserted and a row loaded from this context is updated.
                dbContext.DbTallyModel.AddOrUpdate(tallyModel);
                // user is non-null either when a previous owner was found or when the target user
                // was found at the start; otherwise the tally is logged as merely added.
                if (user != null)
                {
                    CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' assigned to user '{1}'.",
                        tallyModel.SerialNr, user.GetFullUserName()), TraceLevel.Info);
                }
                else
                    CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' added to database.",
                        tallyModel.SerialNr), TraceLevel.Info);

                return tallyModel;
            }
            finally
            {
                // Saving in finally writes whatever is already tracked even when a step above
                // throws; the original exception still propagates afterwards unless SaveChanges
                // throws too. With saveChange false the caller has to save.
                if (saveChange) dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Adds the protocol to the caller's context and logs it. With saveChanges false nothing is
        /// written until the caller saves, which lets the list overload insert many protocols with
        /// a single SaveChanges.
        /// </summary>
        private static void InsertProtocol(DbProtocolModel protocol, bool saveChanges, CheckBoxDb dbContext)
        {
            dbContext.DbProtocolModel.Add(protocol);
            CbEvents.AddSystemLogEntry(string.Format("Insert protocol '{0}'.",
                protocol.DutyNr), TraceLevel.Info);
            if (saveChanges) dbContext.SaveChanges();
        }

        /// <summary>
        /// Fallback values for the app settings. GetAppSettings starts from this dictionary and
        /// only overwrites keys that already exist in it, so a setting missing here is never
        /// returned even when a value is stored for it.
        /// </summary>
        private static Dictionary<Appsettings, string> InitDefaultAppSettings()
        {
            Dictionary<Appsettings, string> dict = new Dictionary<Appsettings, string>()
            {
                {Appsettings.Layout, "Office2k7Black"},
                {Appsettings.DateTimeMask, string.Empty},
                {Appsettings.DbCreateBackup, "2"},
                {Appsettings.DbRemoveBackup, "6"},
                {Appsettings.DbBackupPath, Context.RuntimeContext.DatabaseBackupPath},
                {Appsettings.ReportImageName, "TORVEDEX_Logo.png"},
                {Appsettings.ReportTitle, "BTF GARMERIO"},
                {Appsettings.DispDrillProtocol, Convert.ToString(true)},
                {Appsettings.DispDutyProtocol, Convert.ToString(true)},
                {Appsettings.DispTestProtocol, Convert.ToString(true)},
                {Appsettings.UserAlarmMonth, "3"},
                {Appsettings.AutoSetNextDutyInMonth, "0"},
                {Appsettings.AutoSetNextInstructionInMonth, "0"},
                {Appsettings.AutoSetNextStressDutyInMonth, "0"},
            };
            // Flags are stored as the strings produced by bool.ToString, i.e. "False" and "True".
            dict.Add(Appsettings.AdminLogin, false.ToString());
            dict.Add(Appsettings.UseTransponderUidForExport, false.ToString());

            // The default admin password is kept as the MD5 hash of "admin", converted to text by
            // Utils.GetString, not as plain text.
            byte[] md5 = Utils.GetMd5ByteArr("admin");
            dict.Add(Appsettings.AdminPw, Utils.GetString(md5));

            return dict;
        }

        /// <summary>
        /// Overwrites name, e-mail and address fields on the in-memory entity only. GetUserList
        /// calls it on entities from a context that is disposed without SaveChanges, so the stored
        /// data keeps the real values. SecondName is emptied rather than masked.
        /// </summary>
        private static void MakeAnonoymousUser(DbUserModel user)
        {
            user.FirstName = AnonymString;
            user.SecondName = string.Empty;
            user.LastName = AnonymString;
            user.Email = AnonymString;
            user.Street = AnonymString;
            user.City = AnonymString;
        }

        /// <summary>
        /// Stages an insert or update of a user in the given context without saving. Locked users
        /// (IsLooked) and users without a last name are skipped and false is returned. Four date
        /// fields earlier than year 1900 are raised to 1900-01-01, so an unset DateTime.MinValue
        /// (year 1) never reaches the database.
        /// </summary>
        private static bool AddOrUpdateUserModel(DbUserModel userModel, CheckBoxDb dbContext)
        {
            if (userModel.IsLooked) return false;
            if (userModel.LastName == null) return false;

            if (userModel.LastDrill.Year < 1900) userModel.LastDrill = new DateTime(1900, 1, 1);
            if (userModel.NextDrill.Year < 1900) userModel.NextDrill = new DateTime(1900, 1, 1);
            if (userModel.NextExploration.Year < 1900) userModel.NextExploration = new DateTime(1900, 1, 1);
            if (userModel.LastExploration.Year < 1900) userModel.LastExploration = new DateTime(1900, 1, 1);

            // Organisation and Tally are reloaded from this context by id. First throws
            // InvalidOperationException when the referenced row is missing, so every user has to
            // point at an existing organisation and tally; the Guid.Empty placeholders created in
            // InitDbModels stand for none.
            userModel.Organisation = dbContext.DbOrganisationModel.First(f => f.Id == userModel.OrganisationId);
            userModel.Tally = dbContext.DbTallyModel.First(f => f.Id == userModel.TallyId);
            dbContext.DbUserModel.AddOrUpdate(userModel);

            return true;
        }

        /// <summary>
        /// Looks a parameter number up in the device parameter list and returns -1 when it is
        /// absent; for example, a list without parameter 10 gives Par10 = -1.
        /// </summary>
        private static short GetParValue(Dictionary<int, short> parList, int parNr)
        {
            short value = -1;
            if (parList.TryGetValue(parNr, out value))
            {
                return value;
            }
            return -1;
        }

        /// <summary>
        /// Returns the DatabaseInfo rows. When the table does not exist it returns one synthetic
        /// row with version 0 dated 2000-01-01, which makes Init_DbInterface run every upgrade step
        /// from 0. A table that exists but is empty is taken as a broken earlier update and raises
        /// InvalidOperationException. Every exception is logged and rethrown.
        /// </summary>
        private static List<DbInfo> GetDbInfos(CheckBoxDb dbContext)
        {
            try
            {
                // Asks INFORMATION_SCHEMA first because querying DbInfo against a database without
                // the table would fail before the empty-table case could be told apart.
                IEnumerable<string> UpdateResult = dbContext.Database.SqlQuery<string>(
                    @"SELECT TABLE_NAME
                                                FROM INFORMATION_SCHEMA.TABLES
                                                WHERE TABLE_NAME = 'DatabaseInfo'");
                if (UpdateResult != null && UpdateResult.Any())
                {
                    if (dbContext.DbInfo.Any())
                        return dbContext.DbInfo.ToList();
                    else
                        throw new InvalidOperationException("Error during database-loading occurred! It seems that a previous database-update was not successful. Please contact TORVEDEX-support for further help.");
                }

                List<DbInfo> list = new List<DbInfo>();
                DbInfo info = new DbInfo();
                info.Version = 0;
                info.UpdateOn = new DateTime(2000, 1, 1);
                list.Add(info);
                return list;
            }
            catch (Exception ex)
            {
                log.Error("no database info found, try to create one", ex);
                throw;
            }
        }

        /// <summary>
        /// Appends a new DatabaseInfo row instead of updating one, so the table grows into a
        /// history and readers take the highest Version. It saves immediately, so each finished
        /// upgrade step is recorded even if a later one fails.
        /// </summary>
        private static void AddDbVersion(int version, CheckBoxDb dbContext)
        {
            DbInfo info = new DbInfo();
            info.Version = version;
            info.UpdateOn = DateTime.Now;
            dbContext.DbInfo.Add(info);
            dbContext.SaveChanges();
            CbEvents.AddSystemLogEntry(string.Format("Database version set to '{0}'.",
                version), TraceLevel.Info);
        }

        /// <summary>
        /// Fills the Sex column from the old IsMale flag for every user in its own context with one
        /// SaveChanges at the end; any value other than true becomes FEMALE. Upgrade step 5 calls
        /// it right after adding the Sex column.
        /// </summary>
        private static void MigrateUsersSexFromIsMale()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbUserModel user in dbContext.DbUserModel.Select(user => user))
                {
                    if (user.IsMale == true)
                    {
                        user.Sex = (int)SEX.MALE;
                    }
                    else
                        user.Sex = (int)SEX.FEMALE;
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Returns all country codes as a detached list.
        /// </summary>
        public static List<DbCountryCode> GetCountryCodes()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.CountryCodes.ToList(); ;
            }
        }

        /// <summary>
        /// Exact match on both the country code text and the post code. Include loads the country
        /// entity so callers can still read it after the context is disposed.
        /// </summary>
        public static List<DbAddress> GetAddresses(string countryCode, string postCode)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {

                return dbContext.Addresses.Include(a => a.CountryCode).Where(a => a.CountryCode.CountryCode == countryCode && a.PostCode == postCode).ToList();
            }
        }

        /// <summary>
        /// Seeds ComboTextList from the embedded titles.txt resource with raw SQL. Each line is
        /// split on commas into key and value, single quotes are doubled, and the rows are chained
        /// as SELECT ... UNION ALL SELECT ... under one INSERT. After MaxInsertRows rows the
        /// statement is executed and restarted, so 2,350 lines run as statements of 1000, 1000 and
        /// 350 rows. Each line needs at least one comma, otherwise indexing values[1] throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static void AddUsersTitles()
        {
            Assembly a = Assembly.GetExecutingAssembly();

            using (Stream stream = a.GetManifestResourceStream("CheckBox5_1_Workbench.titles.txt"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    try
                    {
                        // Splitting on '\n' with RemoveEmptyEntries drops blank lines between and
                        // after entries.
                        string[] result = reader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("INSERT INTO [ComboTextList] ([Key], [Value])");
                        int i = 0;
                        foreach (string row in result)
                        {
                            string[] values = row.Split(',');

                            // Every row after the first of a statement is joined with UNION ALL,
                            // so the first row never starts with it.
                            if (i > 0)
                                sb.AppendLine("UNION ALL");

                            // Doubling single quotes keeps a value such as O'Neil a valid SQL
                            // literal.
                            sb.AppendLine("SELECT '" + values[0].Replace("'", "''") + "', '" + values[1].Replace("'", "''") + "'");

                            //sql server not allow more than 1000 rows within values
                            if (++i == MaxInsertRows)
                            {
                                // A full statement is sent at once and the builder starts over
                                // with only the INSERT header.
                                ExecuteSQLCommand(sb.ToString());
                                sb.Clear();
                                sb.AppendLine("INSERT INTO [ComboTextList] ([Key], [Value])");
                                i = 0;
                            }
                        }

                        // Sends the last partial statement. When the line count is an exact
                        // multiple of MaxInsertRows, i is 0 here and the header left in the
                        // builder is never executed.
                        if (i > 0)
                            ExecuteSQLCommand(sb.ToString());
                    }
                    finally
                    {
                        if (reader != null) reader.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Inserts the country code AT through raw SQL on a separate connection, then reads its
        /// generated Id back through the given context and uses it as the foreign key for every
        /// line of the embedded addressesAT.txt resource, batched like AddUsersTitles. Calling it a
        /// second time adds another AT row, after which SingleOrDefault throws
        /// InvalidOperationException because two rows match.
        /// </summary>
        private static void AddATAddresses(CheckBoxDb dbContext)
        {
            ExecuteSQLCommand(@"INSERT INTO [CountryCode] ([CountryCode])
                                VALUES('AT')");

            // The lookup goes to the database, so it sees the row that ExecuteSQLCommand committed
            // on its own connection.
            DbCountryCode countryModel = dbContext.CountryCodes.SingleOrDefault(c => c.CountryCode == "AT");
            if (countryModel == null)
            {
                // Reached only when the insert above did not leave an AT row visible to this
                // context.
                throw new InvalidOperationException("No valid country id was found!");
            }

            int countryId = countryModel.Id;

            Assembly a = Assembly.GetExecutingAssembly();

            using (Stream stream = a.GetManifestResourceStream("CheckBox5_1_Workbench.addressesAT.txt"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    try
                    {
                        string[] result = reader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("INSERT INTO [Address] ([PostCode], [Site], [CountryCode_Id])");
                        int i = 0;
                        foreach (string row in result)
                        {
                            // The first field is the post code, the second the site; further
                            // fields are ignored.
                            string[] values = row.Split(',');

                            if (i > 0)
                                sb.AppendLine("UNION ALL");

                            // The country id is written as a quoted literal; the database converts
                            // it for the int column.
                            sb.AppendLine(string.Format("SELECT '{0}', '{1}', '{2}'", values[0].Replace("'", "''"), values[1].Replace("'", "''"), countryId));

                            //sql server not allow more than 1000 rows within values
                            if (++i == MaxInsertRows)
                            {
                                ExecuteSQLCommand(sb.ToString());
                                sb.Clear();
                                sb.AppendLine("INSERT INTO [Address] ([PostCode], [Site], [CountryCode_Id])");
                                i = 0;
                            }
                        }

                        if (i > 0)
                            ExecuteSQLCommand(sb.ToString());
                    }
                    finally
                    {
                        if (reader != null) reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as AddATAddresses for country DE and the addressesDE.txt resource. Each of
        /// the two inserts its own country row first, so the order in which they are called decides
        /// which country gets the lower identity value.
        /// </summary>
        private static void AddDEAddresses(CheckBoxDb dbContext)
        {
            ExecuteSQLCommand(@"INSERT INTO [CountryCode] ([CountryCode])
                                VALUES('DE')");

            // Reads the generated Id of the DE row; it must be unique, or SingleOrDefault throws.
            DbCountryCode countryModel = dbContext.CountryCodes.SingleOrDefault(c => c.CountryCode == "DE");
            if (countryModel == null)
            {
                throw new InvalidOperationException("No valid country id was found!");
            }

            int countryId = countryModel.Id;

            Assembly a = Assembly.GetExecutingAssembly();

            using (Stream stream = a.GetManifestResourceStream("CheckBox5_1_Workbench.addressesDE.txt"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    try
                    {
                        string[] result = reader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("INSERT INTO [Address] ([PostCode], [Site], [CountryCode_Id])");
                        int i = 0;
                        foreach (string row in result)
                        {
                            string[] values = row.Split(',');

                            if (i > 0)
                                sb.AppendLine("UNION ALL");

                            // Each address row carries the DE id, so GetAddresses can later find
                            // it by country code and post code.
                            sb.AppendLine(string.Format("SELECT '{0}', '{1}', '{2}'", values[0].Replace("'", "''"), values[1].Replace("'", "''"), countryId));

                            //sql server not allow more than 1000 rows within values
                            if (++i == MaxInsertRows)
                            {
                                ExecuteSQLCommand(sb.ToString());
                                sb.Clear();
                                sb.AppendLine("INSERT INTO [Address] ([PostCode], [Site], [CountryCode_Id])");
                                i = 0;
                            }
                        }

                        if (i > 0)
                            ExecuteSQLCommand(sb.ToString());
                    }
                    finally
                    {
                        if (reader != null) reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Seeds a freshly created database: a DatabaseInfo row at the current DatabaseVersion,
        /// titles and AT/DE addresses via raw SQL, combo texts, default parameters, and the
        /// Guid.Empty placeholder tally and organisation. The raw-SQL seeding commits on its own
        /// connections before this context's SaveChanges, so a failure later in this method leaves
        /// those rows stored while the rest is lost.
        /// </summary>
        private static void InitDbModels(CheckBoxDb dbContext)
        {
            // Recording the current version means Init_DbInterface sees a new database as up to
            // date and runs no upgrade steps.
            dbContext.DbInfo.Add(new DbInfo(DatabaseVersion));

            AddUsersTitles();

            AddATAddresses(dbContext);
            AddDEAddresses(dbContext);

            #region ComboTextList

            // Default choices for two user-edit combo boxes, grouped by key; GetComboText returns
            // the values of one key sorted by value.
            dbContext.DbComboTextModel.AddOrUpdate(new DbComboTextModel("UserEditBelonging", "Eigener Mitarbeiter"));
            dbContext.DbComboTextModel.AddOrUpdate(new DbComboTextModel("UserEditBelonging", "Fremdpersonal"));
            dbContext.DbComboTextModel.AddOrUpdate(new DbComboTextModel("UserEditBelonging", "Gast"));

            dbContext.DbComboTextModel.AddOrUpdate(new DbComboTextModel("UserEditFamily", "Ledig"));
            dbContext.DbComboTextModel.AddOrUpdate(new DbComboTextModel("UserEditFamily", "Verheiratet"));
            #endregion

            #region ParameterList

            // Default device parameters, each given as parameter number, default value and
            // PARGROUP. GetParameterList filters by that group. The numbers are not contiguous: 9,
            // 18 to 21, 50, 52 and 87 to 113 are not seeded.
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(1, 30, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(2, 60, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(3, 33, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(4, 66, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(5, 5, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(6, 5, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(7, 2, PARGROUP.SQUAD));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(8, 3, PARGROUP.SQUAD));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(10, 20, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(11, 1, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(12, 5, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(13, 10, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(14, 0, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(15, 0, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(16, 0, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(17, 240, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(22, 650, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(23, 15, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(24, 600, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(25, 15, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(26, 150, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(27, 75, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(28, 25, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(29, 6000, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(30, 4000, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(31, 0, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(32, 80, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(33, 100, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(34, 200, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(35, 25, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(36, 5, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(37, 0, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(38, 0, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(39, 35, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(40, 300, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(41, 0, PARGROUP.DUTY_TIME_1));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(42, 10, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(43, 1, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(44, 0, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(45, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(46, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(47, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(48, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(49, 0, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(51, 135, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(53, 0, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(54, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(55, 1, PARGROUP.COMMON));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(56, 0, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(57, 33, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(58, 66, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(59, 0, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(60, 0, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(61, 33, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(62, 66, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(63, 0, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(64, 0, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(65, 33, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(66, 66, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(67, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(68, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(69, 0, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(70, 0, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(71, 0, PARGROUP.DUTY_TIME_4));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(72, 6, PARGROUP.SQUAD));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(73, 10, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(74, 0, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(75, 0, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(76, 10, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(77, 10, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(78, 10, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(79, 0, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(80, 200, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(81, 300, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(82, 50, PARGROUP.PRESSURE));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(83, 0, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(84, 2, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(85, 1, PARGROUP.ALL));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(86, 0, PARGROUP.ALL));

            // fixpar
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(114, 0, PARGROUP.DUTY_TIME_1));
            // These four entries are listed under the fixpar heading, one per duty-time group.
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(115, 0, PARGROUP.DUTY_TIME_2));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(116, 0, PARGROUP.DUTY_TIME_3));
            dbContext.DbParameterModel.AddOrUpdate(new DbParameterModel(117, 0, PARGROUP.DUTY_TIME_4));

            #endregion

            //Add or update all needed tables with default data
            DbTallyModel tally = new DbTallyModel();
            // Placeholder tally with Guid.Empty. Users without a transponder point at it,
            // AddOrUpdateUserModel and FreeTally look it up with First, and the tally list methods
            // filter it out by Id.
            tally.Id = Guid.Empty;
            // Both dates are set explicitly to 1900-01-01 instead of the DateTime default of year
            // 1.
            tally.ExpiryDate = new DateTime(1900, 01, 01);
            tally.LastSeen = new DateTime(1900, 01, 01);

            dbContext.DbTallyModel.Add(tally);

            DbOrganisationModel organisation = new DbOrganisationModel();
            // Placeholder organisation with Guid.Empty. GetOrganisationByName and
            // GetOrganisationById fall back to it, RemoveUserById and RemoveOrganisationById point
            // users at it, and GetOrganisationList hides it.
            organisation.Id = Guid.Empty;
            dbContext.DbOrganisationModel.Add(organisation);

            // One SaveChanges stores everything staged in this context, including the DatabaseInfo
            // row added at the start.
            dbContext.SaveChanges();
            CbEvents.AddSystemLogEntry(string.Format("Parameter set to default values."), TraceLevel.Info);
        }

        /// <summary>
        /// Builds a SQL Server connection string from config with SQL authentication; the stored
        /// password is decrypted by Utils.DecryptData. MultipleActiveResultSets is enabled because
        /// several methods, such as GetTallyList and CalculateDutyDates, query the same context
        /// while still reading the results of another query.
        /// </summary>
        private static string InitExtDb()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = Config.GetValue(CONFIG.SQL_SERVER_NAME);
            builder.InitialCatalog = Config.GetValue(CONFIG.SQL_DB_NAME);
            builder.UserID = Config.GetValue(CONFIG.SQL_USER);
            builder.Password = Utils.DecryptData(Config.GetValue(CONFIG.SQL_USER_PW));
            builder.MultipleActiveResultSets = true;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Resolves the configured local file to a UNC path, makes sure its directory exists so the
        /// database file can be created there, and builds a password-protected SQL Server Compact
        /// connection string for it.
        /// </summary>
        private static string InitLocalDb()
        {
            string fileName = Utils.GetUNCPath(Context.RuntimeContext.DatabaseFilePath);
            string directory = Path.GetDirectoryName(fileName);

            // The path is logged in full; unlike the connection string, it carries no password.
            log.Info("DatabasePath=" + fileName);
            Utils.EnsurePathExists(directory);

            SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder();
            builder.DataSource = fileName;
            builder.Password = CryptPw;
            return builder.ToString();
        }

        /// <summary>
        /// Upgrades the schema one version at a time. Each loop pass runs the case for the current
        /// version, then increments the version and records it through AddDbVersion. For stored
        /// version 5 and target 8, cases 5, 6 and 7 run and versions 6, 7 and 8 are written. A
        /// failure throws out of the loop; versions already recorded stay, so a later start resumes
        /// at the failed step.
        /// </summary>
        private static void UpdateDatabase(int actVersion, int newVersion, CheckBoxDb dbContext)
        {
            while (actVersion < newVersion)
            {
                switch (actVersion)
                {
                    // Step 0 applies the named Entity Framework migration, then re-derives team
                    // types for every top-level protocol from its raw records.
                    case 0:
                        //1.0.0.19 Migration of DUTY-Protocols
                        _migrator.Update("201305160827517_V1.0.0.19");
                        // Both lists come from separate contexts; the protocols are reloaded one
                        // by one below with squad, actions and attributes.
                        List<DbProtocolModel> unloadedProtocolModels = DbInterface.GetUnloadedProtocolList();
                        List<DbRawProtocolDataModel> rawDataModel = DbInterface.GetRawProtocolList();
                        foreach (DbProtocolModel prot in unloadedProtocolModels)
                        {
                            DbProtocolModel loadedProt = GetProtocol(prot.Id);
                            // Builds the yyMMdd key used in raw records: year 2013 becomes "13" by
                            // cutting the first two characters, so month 5 and day 16 give
                            // "130516".
                            string date = loadedProt.StartTime.Year.ToString("0000").Remove(0, 2) +
                                      loadedProt.StartTime.Month.ToString("00") +
                                      loadedProt.StartTime.Day.ToString("00");

                            // Raw rows of the same device and day; the query is deferred and
                            // re-evaluated for each team.
                            var query = rawDataModel.Where(f => f.Date == date && f.SerialNr == loadedProt.SerialNr);
                            // A team is marked FIRE_DRILL when its matching raw row has bit 0 set
                            // in its type field; teams without a matching row keep their current
                            // type.
                            foreach (DbTeamModel team in loadedProt.GetTeamMembers())
                            {

                                foreach (DbRawProtocolDataModel rawProt in query)
                                {
                                    string[] rowData = rawProt.RawData.Split(',');
                                    // Both duty numbers are parsed as integers, so "0012" and "12"
                                    // compare equal; a non-numeric value throws and stops the
                                    // upgrade.
                                    if (int.Parse(rowData[0]) == int.Parse(loadedProt.DutyNr))
                                    {
                                        // Team numbers are compared as two digits, so team 3
                                        // matches "03".
                                        if ((rowData[1]) == team.TeamNr.ToString("00"))
                                        {
                                            // Field 11 must have at least six characters:
                                            // Remove(2, 4) takes out the four characters after the
                                            // first two, and the remaining text is parsed as a
                                            // decimal byte whose bit 0 is tested.
                                            if (!Utils.IsBitSet(Byte.Parse(rowData[11].Remove(2, 4)), 0))
                                            {
                                                //Bit set => true : UEBUNG; false DUTY
                                                break;
                                            }
                                            team.TeamType = (int)TEAM_TYPE.FIRE_DRILL;
                                            // Only the first raw row for this duty and team is
                                            // considered, whether or not the bit was set.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        dbContext.SaveChanges();
                        break;
                    // Step 1 adds the assignment columns to Tallies and links every existing user
                    // tally with an owner and an assignment date.
                    case 1:
                        //1.1.1.68
                        //Tallies: Add Timestamp for AssignMember
                        try
                        {
                            // Each ALTER runs in its own try so any error, such as the column
                            // already existing, is ignored and the other statements still run.
                            dbContext.Database.ExecuteSqlCommand(
                                string.Format(@"ALTER TABLE Tallies ADD AddToUserTimeStamp DateTime NOT NULL DEFAULT '{0}'",
                                          Context.RuntimeContext.DefaultTimeStamp));
                        }
                        catch (Exception)
                        { }

                        try
                        {
                            dbContext.Database.ExecuteSqlCommand(
                                string.Format(@"ALTER TABLE Tallies ADD RemoveFromUserTimeStamp DateTime NOT NULL DEFAULT '{0}'",
                                          Context.RuntimeContext.DefaultTimeStamp));
                        }
                        catch (Exception)
                        { }

                        try
                        {
                            // Existing rows get Guid.Empty as owner through the column default.
                            dbContext.Database.ExecuteSqlCommand(
                                string.Format(@"ALTER TABLE Tallies ADD UserGuid uniqueidentifier NOT NULL DEFAULT '{0}'",
                                          Guid.Empty));
                        }
                        catch (Exception)
                        { }

                        // Recreates the Guid.Empty placeholder tally if it is missing, because
                        // AddOrUpdateUserModel looks it up with First for every user it saves.
                        if (dbContext.DbTallyModel.FirstOrDefault(f => f.Id == Guid.Empty) == null)
                        {
                            DbTallyModel tallyModel = new DbTallyModel();
                            tallyModel.Id = Guid.Empty;

                            dbContext.DbTallyModel.Add(tallyModel);
                            dbContext.SaveChanges();
                        }

                        // Deferred query over real tallies; each FirstOrDefault on it below sends
                        // a new query to the database.
                        var tallyList = dbContext.DbTallyModel.Where(f => f.Id != Guid.Empty).OrderBy(f => f.Name);

                        // GetUserList loads users in a separate context and masks them by the
                        // current display authorization; Init_DbInterface switches that to ALL
                        // before calling this method, so the users written back through AddUser
                        // keep their real data.
                        foreach (var user in DbInterface.GetUserList(true))
                        {
                            DbTallyModel tallyModel = tallyList.FirstOrDefault(f => f.Id == user.TallyId);
                            if (tallyModel != null)
                            {
                                // Existing links are dated 2000-01-01. AddOrUpdateTally receives
                                // these values as an import, so that date rather than the current
                                // time becomes the assignment time of the row it stores.
                                tallyModel.AddToUserTimeStamp = new DateTime(2000, 1, 1);
                                tallyModel.UserGuid = user.Id;
                                tallyModel.LastSeen = DateTime.Now;

                                DbInterface.AddOrUpdateTally(tallyModel, user.Id, false, dbContext, true);
                            }

                            // tallyModel is null when the user's TallyId matched no real tally.
                            // AddUser saves the user in its own context, where
                            // AddOrUpdateUserModel reloads Tally from TallyId.
                            user.Tally = tallyModel;
                            DbInterface.AddUser(user);
                        }

                        dbContext.SaveChanges();
                        break;
                    // Step 2 creates the Attribute table and adds CustomReportText to ActionInfo.
                    // Unlike step 1 there is no try around these statements, so an object that
                    // already exists makes the whole upgrade fail at this step.
                    case 2:
                        //1.1.1.80
                        dbContext.Database.ExecuteSqlCommand(
                            "CREATE TABLE Attribute(Id uniqueidentifier,ParentId uniqueidentifier,Name nvarchar(255),Nr int,Value nvarchar(255), MinValue int, MaxValue int, Type int, Organisation int);");
                        dbContext.Database.ExecuteSqlCommand(
                            "ALTER TABLE ActionInfo ADD CustomReportText nvarchar(1000)");
                        dbContext.SaveChanges();
                        break;
                    // Step 3 creates the Cbx20Attribute tables with index and foreign key, then
                    // DeviceTypes and Devices. Tables are created before the constraints that
                    // reference them; reversing that order would fail.
                    case 3:
                        //1.1.1.84
                        dbContext.Database.ExecuteSqlCommand(
                            @"CREATE TABLE [Cbx20AttributeListText] (
                                    [Id] [int] NOT NULL IDENTITY,
                                    [Text] [nvarchar](4000),
                                    [Cbx20Attribute_Id] [int],
                                    CONSTRAINT [PK_dbo.Cbx20AttributeListText] PRIMARY KEY ([Id])
                                )");
                        dbContext.Database.ExecuteSqlCommand(
                            @"CREATE TABLE [Cbx20Attribute] (
                                    [Id] [int] NOT NULL IDENTITY,
                                    [OrderId] [int] NOT NULL,
                                    [IsEnabled] [bit] NOT NULL,
                                    [TypeBackfield] [int] NOT NULL,
                                    [Name] [nvarchar](4000),
                                    [OrganisationId] [int] NOT NULL,
                                    [IsEditable] [bit] NOT NULL,
                                    [IsOnetime] [bit] NOT NULL,
                                    [MinValue] [int] NOT NULL,
                                    [InitialValue] [int] NOT NULL,
                                    [MaxValue] [int] NOT NULL,
                                    [ValueSteps] [int] NOT NULL,
                                    [ScopeBackfield] [int] NOT NULL,
                                    [PresenceBackfield] [int] NOT NULL,
                                    [ViewPositionBackfield] [int] NOT NULL,
                                    [WizardTriggerTransitionBackfield] [int] NOT NULL,
                                    CONSTRAINT [PK_dbo.Cbx20Attribute] PRIMARY KEY ([Id])
                                )");

                        // Index and foreign key are added only after both attribute tables exist.
                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_Cbx20Attribute_Id] ON [Cbx20AttributeListText]([Cbx20Attribute_Id])");
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [Cbx20AttributeListText] ADD CONSTRAINT [FK_dbo.Cbx20AttributeListText_dbo.Cbx20Attribute_Cbx20Attribute_Id] FOREIGN KEY ([Cbx20Attribute_Id]) REFERENCES [Cbx20Attribute] ([Id])");

                        //1.1.1.103
                        dbContext.Database.ExecuteSqlCommand(@"CREATE TABLE [DeviceTypes] (
                                                                    [Id] [uniqueidentifier] NOT NULL,
                                                                    [Name] [nvarchar](4000),
                                                                    CONSTRAINT [PK_dbo.DeviceTypes] PRIMARY KEY ([Id]))");

                        // Devices references both DeviceTypes and Organisationen; the constraints
                        // follow below.
                        dbContext.Database.ExecuteSqlCommand(@"CREATE TABLE [Devices] (
                                                                    [Id] [uniqueidentifier] NOT NULL,
                                                                    [Name] [nvarchar](4000),
                                                                    [Manufacturer] [nvarchar](4000),
                                                                    [Serial] [nvarchar](4000),
                                                                    [MaintenanceDate] [datetime] NOT NULL,
                                                                    [Organisation_Id] [uniqueidentifier],
                                                                    [DbDeviceTypeModel_Id] [uniqueidentifier],
                                                                    CONSTRAINT [PK_dbo.Devices] PRIMARY KEY ([Id]))");

                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [Devices] ADD CONSTRAINT [FK_dbo.Devices_dbo.DeviceTypes_DbDeviceTypeModel_Id] FOREIGN KEY ([DbDeviceTypeModel_Id]) REFERENCES [DeviceTypes] ([Id])");
                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_Organisation_Id] ON [Devices]([Organisation_Id])");
                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_DbDeviceTypeModel_Id] ON [Devices]([DbDeviceTypeModel_Id])");
                        // Organisationen must already exist in the database for this constraint to
                        // be created.
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [Devices] ADD CONSTRAINT [FK_dbo.Devices_dbo.Organisationen_Organisation_Id] FOREIGN KEY ([Organisation_Id]) REFERENCES [Organisationen] ([Id])");
                        dbContext.SaveChanges();
                        break;
                    // Step 4 adds a NOT NULL column to DeviceTypes; the default 3 gives existing
                    // rows a value so the ALTER succeeds on a filled table.
                    case 4:
                        //1.1.1.166
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [DeviceTypes] ADD WizardTriggerTransitionBackfield int NOT NULL DEFAULT 3");
                        break;
                    // Step 5 adds Sex with default 0 and the CountryCode and Address tables, then
                    // fills Sex from IsMale and seeds titles and addresses. The helpers use their
                    // own connections, so the tables have to exist before they are called.
                    case 5:
                        //1.1.1.178
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [Users] ADD Sex INTEGER NOT NULL DEFAULT 0");

                        dbContext.Database.ExecuteSqlCommand(@"CREATE TABLE [CountryCode] (
                                                                    [Id] [int] NOT NULL IDENTITY,
                                                                    [CountryCode] [nvarchar](4000),
                                                                    CONSTRAINT [PK_dbo.CountryCode] PRIMARY KEY ([Id]))");

                        dbContext.Database.ExecuteSqlCommand(@"CREATE TABLE [Address] (
                                                                    [Id] [int] NOT NULL IDENTITY,
                                                                    [PostCode] [nvarchar](4000),
                                                                    [Site] [nvarchar](4000),
                                                                    [CountryCode_Id] [int],
                                                                    CONSTRAINT [PK_dbo.Address] PRIMARY KEY ([Id]))");

                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_CountryCode_Id] ON [Address]([CountryCode_Id])");
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [Address] ADD CONSTRAINT [FK_dbo.Address_dbo.CountryCode_CountryCode_Id] FOREIGN KEY ([CountryCode_Id]) REFERENCES [CountryCode] ([Id])");

                        // Must run after the Sex column exists, because the context maps that
                        // column.
                        MigrateUsersSexFromIsMale();
                        AddUsersTitles();

                        // Inserts the country rows AT and DE and their addresses into the tables
                        // created just above.
                        AddATAddresses(dbContext);
                        AddDEAddresses(dbContext);

                        break;
                    // Step 6 creates ProtocolAttributes, then its primary key, indexes and foreign
                    // keys to Protocol and Team as separate statements.
                    case 6:
                        //1.2.1.206
                        dbContext.Database.ExecuteSqlCommand(@"CREATE TABLE [ProtocolAttributes] (
                                                                        [Id] int IDENTITY (1,1) NOT NULL,
                                                                        [TimeStamp] datetime NOT NULL,
                                                                        [Scope] int NOT NULL, 
                                                                        [Name] nvarchar(4000) NULL,
                                                                        [Value] nvarchar(4000) NULL, 
                                                                        [MemberSerial] nvarchar(4000) NULL,
                                                                        [IsModified] bit NOT NULL,
                                                                        [Troop_Id] uniqueidentifier NULL,
                                                                        [DbProtocolModel_Id] uniqueidentifier NULL)");

                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [ProtocolAttributes] ADD CONSTRAINT [PK_dbo.ProtocolAttributes] PRIMARY KEY ([Id])");

                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_DbProtocolModel_Id] ON [ProtocolAttributes] ([DbProtocolModel_Id] ASC)");
                        dbContext.Database.ExecuteSqlCommand(@"CREATE INDEX [IX_Troop_Id] ON [ProtocolAttributes] ([Troop_Id] ASC)");
                        // NO ACTION means deleting a protocol that still has attribute rows is
                        // rejected by the database.
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [ProtocolAttributes] ADD CONSTRAINT [FK_dbo.ProtocolAttributes_dbo.Protocol_DbProtocolModel_Id] FOREIGN KEY ([DbProtocolModel_Id]) REFERENCES [Protocol]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION");
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE [ProtocolAttributes] ADD CONSTRAINT [FK_dbo.ProtocolAttributes_dbo.Team_Troop_Id] FOREIGN KEY ([Troop_Id]) REFERENCES [Team]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION");

                        break;
                    // Step 7 adds a nullable Uid column to Tallies and is the step that brings a
                    // database from version 7 to DatabaseVersion 8.
                    case 7:
                        dbContext.Database.ExecuteSqlCommand(@"ALTER TABLE Tallies ADD Uid nvarchar(1000)");
                        break;
                        
                }
                // The version is incremented after the step and stored immediately, so each
                // finished step is persisted before the next begins.
                actVersion++;
                AddDbVersion(actVersion, dbContext);
            }
        }

        /// <summary>
        /// Reads the highest version from a SQL Server Compact file and compares it with
        /// DatabaseVersion; an empty table gives false. The migration uses it to refuse a local
        /// file that has not been upgraded to this build's schema.
        /// </summary>
        private static bool DoesDatabaseVersionMatch(string connectionString)
        {
            string sqlCommand = @"SELECT d.Version
                    FROM DatabaseInfo d 
                    ORDER BY d.Version DESC";
            using (SqlCeConnection connection = new SqlCeConnection(connectionString))
            {
                using (SqlCeCommand command = new SqlCeCommand(sqlCommand, connection))
                {
                    connection.Open();
                    using (SqlCeDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int dbVersion = reader.GetInt32(0);
                            return dbVersion == DatabaseVersion;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parameterized INFORMATION_SCHEMA check on a new connection per call; CopyTable calls it
        /// once for every listed column.
        /// </summary>
        private static bool DoesColumnExist(string connectionString, string tableName, string columnName)
        {
            string sqlCommand = @"SELECT COUNT(*) 
                     FROM INFORMATION_SCHEMA.COLUMNS 
                     WHERE TABLE_NAME = @TableName 
                     AND COLUMN_NAME = @ColumnName";
            using (SqlCeConnection connection = new SqlCeConnection(connectionString))
            {
                using (SqlCeCommand command = new SqlCeCommand(sqlCommand, connection))
                {
                    command.Parameters.AddWithValue("@TableName", tableName);
                    command.Parameters.AddWithValue("@ColumnName", columnName);
                    connection.Open();
                    return (int)command.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Counts INFORMATION_SCHEMA.TABLES entries with this name on its own connection, so it
        /// also works while the caller has another connection open.
        /// </summary>
        private static bool DoesTableExist(string connectionString, string tableName)
        {
            if (tableName == "ProtocolAttributes")
                Console.WriteLine("ProtocolAttributes");
            string sqlCommand = @"SELECT COUNT(*) 
                     FROM INFORMATION_SCHEMA.TABLES 
                     WHERE TABLE_NAME = @TableName";
            using (SqlCeConnection connection = new SqlCeConnection(connectionString))
            {
                using (SqlCeCommand command = new SqlCeCommand(sqlCommand, connection))
                {
                    command.Parameters.AddWithValue("@TableName", tableName);
                    connection.Open();
                    return (int)command.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Streams one table from the Compact source into the same-named destination table with
        /// SqlBulkCopy inside the caller's transaction. Only listed columns that exist in the
        /// source are mapped, and a table missing in the source is skipped. KeepIdentity keeps
        /// source identity values so references such as Address.CountryCode_Id still match, and
        /// CheckConstraints makes the destination check constraints during the insert, which is why
        /// parent tables must be copied before their children.
        /// </summary>
        private static void CopyTable(SqlCeConnection sourceConnection, SqlConnection destinationConnection, SqlTransaction transaction, DbTableMigrationInfo tableInfo)
        {
            if (DoesTableExist(sourceConnection.ConnectionString, tableInfo.TableName))
            {
                using (SqlCeCommand command = new SqlCeCommand("SELECT * FROM " + tableInfo.TableName, sourceConnection))
                {
                    using (SqlCeDataReader reader = command.ExecuteReader())
                    {
                        // The destination connection and transaction come from the caller, so all
                        // tables commit or roll back together.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints, transaction))
                        {
                            bulkCopy.DestinationTableName = tableInfo.TableName;
                            foreach (string columnName in tableInfo.Columns)
                            {
                                // A listed column absent from the source is left unmapped rather
                                // than failing the copy.
                                if (DoesColumnExist(sourceConnection.ConnectionString, tableInfo.TableName, columnName))
                                {
                                    bulkCopy.ColumnMappings.Add(columnName, columnName);
                                }
                            }
                            bulkCopy.WriteToServer(reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a local database to the configured external server: opens the local file with
        /// CryptPw, refuses unless its version equals DatabaseVersion, points Entity Framework's
        /// default connection factory at the server, drops and recreates the external database by
        /// catalog name so its schema matches this build, then copies the tables in order within
        /// one transaction. Any failure rolls the copy back and is shown through ErrorHandler
        /// instead of being thrown, so callers cannot detect failure by catching exceptions.
        /// </summary>
        public static void MigrateSqlCompactToSqlServer(string localDbFilenname, Action<string, string> showStatus)
        {
            try
            {
                string fileName = Utils.GetUNCPath(localDbFilenname);

                string localConnectionString = new SqlCeConnectionStringBuilder
                {
                    DataSource = fileName,
                    Password = CryptPw
                }.ToString();

                string extConnectionString = InitExtDb();

                // A local file of an older version has to be upgraded first by starting with it as
                // the local database.
                if (!DoesDatabaseVersionMatch(localConnectionString))
                {
                    throw new InvalidOperationException("Database version mismatch: The database version does not match the expected version. Please start this application with local database to update it before migration.");
                }

                // DefaultConnectionFactory is process-wide and stays set after this method
                // returns. CheckBoxDb is then constructed with just the catalog name, which Entity
                // Framework turns into a connection on the external server through this factory.
                Database.DefaultConnectionFactory =
                    new SqlConnectionFactory(extConnectionString);

                using (CheckBoxDb dbContext = new CheckBoxDb(Config.GetValue(CONFIG.SQL_DB_NAME)))
                {
                    try
                    {
                        // Initialize(true) forces initialization, then Delete and Create replace
                        // any existing external database of that name, discarding its data.
                        dbContext.Database.Initialize(true);
                        dbContext.Database.Delete();
                        dbContext.Database.Create();
                    }
                    finally
                    {
                        dbContext.Database.Connection.Close();
                    }

                }

                using (SqlCeConnection sourceConnection = new SqlCeConnection(localConnectionString))
                {
                    sourceConnection.Open();

                    using (SqlConnection destinationConnection = new SqlConnection(extConnectionString))
                    {
                        destinationConnection.Open();

                        using (SqlTransaction transaction = destinationConnection.BeginTransaction())
                        {
                            try
                            {
                                // Parent tables come before their children, such as DeviceTypes
                                // before Devices, Tallies and Organisationen before Users, and
                                // CountryCode before Address, so foreign keys are satisfied as
                                // rows arrive. Type selects which status line showStatus updates;
                                // CompletedType, when set, is sent with an empty message after
                                // that table.
                                DbTableMigrationInfo[] tables =
                                {
                                    new DbTableMigrationInfo{TableName = "__MigrationHistory", Columns = new string[]{"MigrationId", "ContextKey", "Model", "ProductVersion"}, Type = "Organisation", Message = "transfer database info..."},
                                    new DbTableMigrationInfo{TableName = "DatabaseInfo", Columns = new string[]{"Id", "Version", "UpdateOn"}, Type = "Organisation", Message = "transfer database info..."},
                                    new DbTableMigrationInfo{TableName = "LicInfo", Columns = new string[]{"Id", "IsValid", "IsExpired", "ExpireOn"}, Type = "Organisation", Message = "transfer database info..."},
                                    new DbTableMigrationInfo{TableName = "AppSettings", Columns = new string[]{"Key", "Value"}, Type = "Organisation", Message ="transfer app settings..."},
                                    new DbTableMigrationInfo{TableName = "Events", Columns = new string[]{ "Id", "Timestamp", "EventType", "Category", "Level", "Format", "NeedsConfimation", "IsConfirmed", "Username", "Param1", "Param2", "Param3", "Param4", "Param5", "Param6", "Param7", "Param8" }, Type = "Organisation", Message = "transfer events..."},
                                    new DbTableMigrationInfo{TableName = "ComboTextList", Columns = new string[] { "Id", "Key", "Value" }, Type = "Organisation", Message = "transfer combobox texts..."},
                                    new DbTableMigrationInfo{TableName = "FormatStrings", Columns = new string[] { "Id", "Language", "FormatString" }, Type = "Organisation", Message = "transfer parameter..."},
                                    new DbTableMigrationInfo{TableName = "Checkboxes", Columns = new string[] { "Id", "SerialNr", "Name", "LastConnect", "FwVersion", "LastDutyNr" }, Type = "Checkboxes", Message = "transfer checkboxes...", CompletedType = "CheckboxesCompleted"},
                                    new DbTableMigrationInfo{TableName = "Attribute", Columns = new string[] { "Id", "ParentId", "Name", "Nr", "Value", "MinValue", "MaxValue", "Type", "Organisation" }, Type = "Organisation", Message = "transfer attributes..."},
                                    new DbTableMigrationInfo{TableName = "AssigendTally", Columns = new string[] { "Id", "TallySerialNr", "ProtocolId", "UserId" }, Type = "Transponder", Message = "transfer transponder...", CompletedType = "TransponderCompleted"},
                                    new DbTableMigrationInfo{TableName = "Parameter", Columns = new string[] { "Id", "OrganisationId", "ParameterNr", "OrganisationValue", "OrganisationValue2", "OrganisationValue3", "DefaultValue", "ParameterGroup" }, Type = "Organisation", Message = "transfer parameter..."},
                                    new DbTableMigrationInfo{TableName = "RawProtocolData", Columns = new string[] { "Id", "RawData", "SerialNr", "Date", "FirmwareVersion", "Index", "Par1", "Par2", "Par10", "Par17", "Par41", "Par42", "Par45", "Par46", "Par69", "Par70", "Par71", "Par79", "Par80", "Par81", "Par82" }, Type = "Protocols", Message = "transfer protocols..."},
                                    new DbTableMigrationInfo{TableName = "Protocol", Columns = new string[] { "Id", "DutyNr", "DutyType", "StartTime", "EndTime", "CancelText", "SquadLeader", "Protocolist", "Duty", "PLZ", "City", "Street", "StreetNr", "IsCompleted", "IsCanceled", "SerialNr", "CheckBoxName", "Description", "ParentId" }, Type = "Protocols", Message = "transfer protocols..."},
                                    new DbTableMigrationInfo{TableName = "Team", Columns = new string[] { "Id", "ProtocolId", "TeamNr", "DutyTime", "Pressure", "PressureUnitInteger", "OnDutyTimeSec", "StandByTimeSec","TeamType", "TallyNrSerialized", "TallyNameSerialized" }, Type = "Protocols", Message = "transfer protocols..."},
                                    new DbTableMigrationInfo{TableName = "ActionInfo", Columns = new string[] { "Id", "TeamId", "Action", "Info", "InfoValue", "MemberId", "Index", "CustomReportText", "Time" }, Type = "Protocols", Message = "transfer protocols..."},
                                    new DbTableMigrationInfo{TableName = "ProtocolAttributes", Columns = new string[] { "Id", "TimeStamp", "Scope", "Name", "Value","MemberSerial", "IsModified", "Troop_Id", "DbProtocolModel_Id"}, Type = "Protocols", Message = "transfer protocols...", CompletedType = "ProtocolsCompleted"},
                                    new DbTableMigrationInfo{TableName = "Cbx20Attribute", Columns = new string[] { "Id", "OrderId", "IsEnabled", "TypeBackfield", "Name", "OrganisationId", "IsEditable", "IsOnetime", "MinValue", "InitialValue", "MaxValue", "ValueSteps", "ScopeBackfield", "PresenceBackfield", "ViewPositionBackfield", "WizardTriggerTransitionBackfield" }, Type = "Organisation", Message = "transfer attributes..."},
                                    new DbTableMigrationInfo{TableName = "Cbx20AttributeListText", Columns = new string[] { "Id", "Text", "Cbx20Attribute_Id" }, Type = "Organisation", Message = "transfer attributes..."},
                                    new DbTableMigrationInfo{TableName = "Organisationen", Columns = new string[] { "Id", "Name", "PLZ", "City", "Street", "TelNr", "FaxNr" }, Type = "Organisation", Message = "transfer organisations..."},
                                    new DbTableMigrationInfo{TableName = "DeviceTypes", Columns = new string[] { "Id", "Name", "WizardTriggerTransitionBackfield" }, Type = "Organisation", Message = "transfer devices..."},
                                    new DbTableMigrationInfo{TableName = "Devices", Columns = new string[] { "Id", "Name", "Manufacturer", "Serial", "MaintenanceDate", "Organisation_Id", "DbDeviceTypeModel_Id" }, Type = "Organisation", Message = "transfer devices..."},
                                    new DbTableMigrationInfo{TableName = "Tallies", Columns = new string[] { "Id", "Name", "ExpiryDate", "SerialNr", "Uid", "LastSeen", "AddToUserTimeStamp", "RemoveFromUserTimeStamp", "UserGuid" }, Type = "Persons", Message = "transfer tallies..."},
                                    new DbTableMigrationInfo{TableName = "Users", Columns = new string[] { "Id", "Title", "FirstName", "SecondName", "LastName", "Grade", "Department", "Role", "Street", "LDKZ", "PLZ", "City", "IsMale", "Sex", "Phone1", "Phone2", "Phone3", "Email", "BOS", "DutyNr", "Guard", "ProgrIndex", "GeoInformation", "PassNr", "DrivingLicence", "HasAbility1", "HasAbility2", "IsRespiratoryCarrier", "LastExploration", "NextExploration", "LastDrill", "NextDrill", "LastBriefing", "NextBriefing", "LastStressDuty", "NextStressDuty", "Family", "Insurance", "InsuranceNr", "CanLogin", "Userlevel", "PwHash", "DispUserData", "TallyId", "OrganisationId" }, Type = "Persons", Message = "transfer persons...", CompletedType = "PersonsCompleted"},
                                    new DbTableMigrationInfo{TableName = "CountryCode", Columns = new string[] { "Id", "CountryCode" }, Type = "Organisation", Message = "transfer country codes..."},
                                    new DbTableMigrationInfo{TableName = "Address", Columns = new string[] { "Id", "PostCode", "Site", "CountryCode_Id" }, Type = "Organisation", Message = "transfer addresses...", CompletedType = "OrganisationCompleted"},
                                  };

                                foreach (DbTableMigrationInfo tableInfo in tables)
                                {
                                    // Status is reported before each table so the caller can show
                                    // what is being copied.
                                    showStatus(tableInfo.Type, tableInfo.Message);
                                    CopyTable(sourceConnection, destinationConnection, transaction, tableInfo);
                                    if (tableInfo.CompletedType != null)
                                        showStatus(tableInfo.CompletedType, string.Empty);
                                }

                                // Commit only after every table is copied; until then the
                                // destination sees none of the rows.
                                transaction.Commit();
                            }
                            catch
                            {
                                // Rollback undoes all copied tables, but the recreated empty
                                // database stays.
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        /// <summary>
        /// Removes all stored protocol data.
        /// </summary>
        public static void ClearProtocols()
        {
            // Loads every protocol, team and action into memory, marks them deleted and removes
            // them all with one SaveChanges. Protocol attributes, raw records and assigned-tally
            // rows are not touched here.
            using (CheckBoxDb db = new CheckBoxDb(_connectionString))
            {
                db.DbProtocolModel.ToList().ForEach(f => db.DbProtocolModel.Remove(f));
                db.DbTeamModel.ToList().ForEach(f => db.DbTeamModel.Remove(f));
                db.DbActionModel.ToList().ForEach(f => db.DbActionModel.Remove(f));
                db.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("All Protocols cleared!"),
                                   TraceLevel.Info);
            }
        }

        /// <summary>
        /// Drops the current database and rebuilds it like a first start: Entity Framework creates
        /// the schema, then InitDbModels seeds it at DatabaseVersion. The deletion is logged
        /// between the two steps.
        /// </summary>
        public static void ClearDatabase()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                dbContext.Database.Delete();
                CbEvents.AddSystemLogEntry(string.Format("Database {0} deleted!",
                                    GetConnectionStringForLog()), TraceLevel.Info);
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // A second context is used for creation, because the first one belonged to the
                // database that was just deleted.
                dbContext.Database.Create();
                if (Config.GetValue(CONFIG.SQL_USE_EXT_SERVER) == "True")
                    InitExtDb();
                else
                    InitLocalDb();

                InitDbModels(dbContext);
            }
        }

        /// <summary>
        /// Stages the user through AddOrUpdateUserModel and saves. The log entry is written even
        /// when the user was skipped as locked or nameless.
        /// </summary>
        public static void AddUser(DbUserModel userModel)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                AddOrUpdateUserModel(userModel, dbContext);
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("User '{0}' updated.",
                                                         userModel.GetFullUserName()),
                                           TraceLevel.Info);
            }
        }

        /// <summary>
        /// Rejects a nameless type with ArgumentException before any change; otherwise it is
        /// inserted or updated by key.
        /// </summary>
        public static void AddOrUpdateDeviceType(DbDeviceTypeModel deviceTypeModel)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                if (string.IsNullOrEmpty(deviceTypeModel.Name))
                    throw new ArgumentException("DeviceType has no name!");
                dbContext.DeviceTypes.AddOrUpdate(deviceTypeModel);
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry("Device type " +
                                                         deviceTypeModel.Name + " updated.",
                                           TraceLevel.Info);
            }
        }

        /// <summary>
        /// Devices are reached through their type: the type is loaded with its Devices, a device
        /// with the same Id gets its fields updated in place, and otherwise the model is added to
        /// the type's collection, which links it to that type. Maintenance dates before year 1900
        /// become 1900-01-01. An unknown type id raises ArgumentException before any change.
        /// </summary>
        public static void AddOrUpdateDevice(Guid deviceTypeId, DbDeviceModel deviceModel)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbDeviceTypeModel deviceType;
                if (string.IsNullOrEmpty(deviceModel.Name))
                    throw new ArgumentException("Device has no name!");
                if (deviceModel.MaintenanceDate.Year < 1900)
                {
                    deviceModel.MaintenanceDate = new DateTime(1900, 1, 1);
                }
                deviceType = dbContext.DeviceTypes.Include(dt => dt.Devices).SingleOrDefault(dt => dt.Id == deviceTypeId);
                if (deviceType == null)
                    throw new ArgumentException(string.Format("devicetype with id {0} does not exist!", deviceTypeId));

                if (deviceType.Devices.Any(d => d.Id == deviceModel.Id))
                {
                    // Any has already shown a match, so SingleOrDefault returns that device here.
                    var dev = deviceType.Devices.SingleOrDefault(d => d.Id == deviceModel.Id);
                    dev.MaintenanceDate = deviceModel.MaintenanceDate;
                    dev.Name = deviceModel.Name;
                    dev.Manufacturer = deviceModel.Manufacturer;
                    dev.Organisation = deviceModel.Organisation;
                    dev.Serial = deviceModel.Serial;
                }
                else
                {
                    deviceType.Devices.Add(deviceModel);
                }

                // One SaveChanges covers both the update and the insert case.
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry("Device " +
                                                         deviceModel.Name + "(" + deviceModel.Serial + ") updated.",
                                           TraceLevel.Info);
            }
        }

        /// <summary>
        /// Imports users without progress reporting.
        /// </summary>
        public static void AddUser(List<DbUserModel> userList)
        {
            AddUser(userList, null);
        }

        /// <summary>
        /// Saves each user in its own context and SaveChanges, so a failure partway leaves the
        /// earlier users stored. messageHandler, if given, receives a progress text with the
        /// 1-based position and the total, such as 3 and 10, and a final save message.
        /// </summary>
        public static void AddUser(List<DbUserModel> userList, Action<string> messageHandler)
        {
            int i = 1;
            foreach (DbUserModel userModel in userList)
            {
                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    if (messageHandler != null)
                    {
                        messageHandler.Invoke(
                            string.Format(CbLanguage.CbLanguage.GetText("CommonImportDataStatus"), i, userList.Count));
                        // The counter only advances when a handler is given, because it is only
                        // used for the progress text.
                        i++;
                    }

                    AddOrUpdateUserModel(userModel, dbContext);
                    dbContext.SaveChanges();
                    CbEvents.AddSystemLogEntry(string.Format("User '{1}' added.", userModel.Id, userModel.GetFullUserName()),
                                               TraceLevel.Info);
                }
            }

            if (messageHandler != null)
                messageHandler.Invoke(CbLanguage.CbLanguage.GetText("CommonSaveChanges"));
        }

        /// <summary>
        /// Finds an existing organisation by name or by id. The first match has name, address and
        /// phone fields overwritten from the argument while its own Id stays; without a match the
        /// argument is inserted. So a renamed organisation is found by its Id, and an imported one
        /// with a new id but a known name updates the stored one.
        /// </summary>
        public static void AddOrganisation(DbOrganisationModel organisation)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbOrganisationModel _Organisation =
                    dbContext.DbOrganisationModel.FirstOrDefault(f => f.Name == organisation.Name || f.Id == organisation.Id);
                if (_Organisation == null)
                {
                    dbContext.DbOrganisationModel.Add(organisation);
                    CbEvents.AddSystemLogEntry(string.Format("Organisation '{0}' added.", organisation.Name, organisation.Id),
                                               TraceLevel.Info);
                }
                else
                {
                    _Organisation.Name = organisation.Name;
                    _Organisation.PLZ = organisation.PLZ;
                    _Organisation.Street = organisation.Street;
                    _Organisation.City = organisation.City;
                    _Organisation.FaxNr = organisation.FaxNr;
                    _Organisation.TelNr = organisation.TelNr;
                    CbEvents.AddSystemLogEntry(string.Format("Organisation '{0}' updated.", organisation.Name, organisation.Id),
                                             TraceLevel.Info);
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Makes the given license the only valid stored one. Null or an already passed ExpireOn
        /// throws before any change. Every stored license is first marked invalid; the given one is
        /// then inserted, or, if already stored, marked valid again unless it has been marked
        /// expired, which throws and leaves nothing saved.
        /// </summary>
        public static void AddLic(DbLIC lic)
        {
            if (lic == null) throw new Exception("LIC ist ungültig!");

            if (lic.ExpireOn < DateTime.Now)
                throw new Exception("LIC ist bereits abgelaufen!");

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // Clearing IsValid on every row first means no other stored license remains valid
                // after this call.
                dbContext.DbLic.ToList().ForEach(f => f.IsValid = false);

                DbLIC dbLic = dbContext.DbLic.Where(f => f.Id == lic.Id).FirstOrDefault();
                if (dbLic == null)
                {
                    dbContext.DbLic.Add(lic);
                }
                else
                {
                    if (dbLic.IsExpired)
                        throw new Exception("LIC wurde bereits deaktiviert!");

                    dbLic.IsValid = true;
                }

                // Invalidation and insert or re-validation are saved together.
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("LIC '{0}' added.",
                                                             lic.Id), TraceLevel.Info);
            }
        }

        /// <summary>
        /// With addUpdate the protocol and each of its attributes are upserted by key; without it
        /// both are inserted and SaveChanges fails on keys that already exist. With saveChanges
        /// false nothing is written, since the context is disposed right afterwards; the log line
        /// is written either way.
        /// </summary>
        public static void AddOrUpdateProtocol(DbProtocolModel protocol, bool addUpdate = true, bool saveChanges = true)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                if (addUpdate)
                {
                    dbContext.DbProtocolModel.AddOrUpdate(protocol);
                    dbContext.ProtocolAttributes.AddOrUpdate(protocol.Attributes.ToArray());
                }
                else
                {
                    dbContext.DbProtocolModel.Add(protocol);
                    dbContext.ProtocolAttributes.AddRange(protocol.Attributes.ToArray());
                }

                if (saveChanges)
                    dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("Protocol '{0}' updated.",
                                                   protocol.DutyNr), TraceLevel.Info);
            }
        }

        /// <summary>
        /// Upserts and saves.
        /// </summary>
        public static void AddOrUpdateProtocol(DbProtocolModel protocol)
        {
            AddOrUpdateProtocol(protocol, true, true);
        }

        /// <summary>
        /// Imports a batch of protocols from one device, identified by the serial of the first
        /// entry. With checkDutyNr the device must already be registered, because its LastDutyNr is
        /// read: if the highest duty number differs from LastDutyNr and LastDutyNr + 1 is not in
        /// the batch, a gap is assumed and the user may cancel. Example: LastDutyNr 41 and numbers
        /// 45 to 50, so 50 is not 41 and 42 is missing, and the warning appears.
        /// </summary>
        public static void InsertProtocol(List<DbProtocolModel> protocolList, bool checkDutyNr = true)
        {
            //const int checkBoxIsInvalid => dutyNr 99999
            if (protocolList == null || protocolList.Count == 0) return;

            int dutyNrStop = 0;

            DbCheckBoxModel checkBoxModel = GetCheckBoxList().FirstOrDefault(f => f.SerialNr == protocolList.First().SerialNr);
            if (checkDutyNr)
            {
                // Duty numbers are ordered numerically, so "9" sorts below "10".
                int firstDutyNr = int.Parse(protocolList.OrderByDescending(f => int.Parse(f.DutyNr)).FirstOrDefault().DutyNr);
                // The last entry of the descending order is the lowest duty number; this value is
                // stored as LastDutyNr after the import.
                dutyNrStop = int.Parse(protocolList.OrderByDescending(f => int.Parse(f.DutyNr)).LastOrDefault().DutyNr);

                int nextDutyNr = checkBoxModel.LastDutyNr + 1;


                if (firstDutyNr != checkBoxModel.LastDutyNr &&
                    protocolList.FirstOrDefault(f => f.DutyNr == nextDutyNr.ToString()) == null)
                {
                    //DUTY_NR INTERRUPT!
                    if (Progress.Instance?.ShowMessageBox(CbLanguage.CbLanguage.GetText("WarnDutyNrInterrupt"),
                                    String.Empty, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        return;
                }
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (var protocol in protocolList)
                {
                    // A protocol with the same serial and start time already in the database is
                    // skipped; the check looks at the database only, so two such entries within
                    // the same batch are both added.
                    if (dbContext.DbProtocolModel.FirstOrDefault(f => f.SerialNr == protocol.SerialNr && f.StartTime == protocol.StartTime) == null)
                    {
                        InsertProtocol(protocol, false, dbContext);
                        CbEvents.AddSystemLogEntry(string.Format("New protocol '{0}' added.",
                                       protocol.DutyNr), TraceLevel.Info);
                    }
                }

                // UpdateCheckBoxLastDutyNr saves in its own context before this context's
                // SaveChanges, so the duty number is stored even if saving the protocols then
                // fails.
                if (checkDutyNr)
                    UpdateCheckBoxLastDutyNr(checkBoxModel.SerialNr, dutyNrStop);

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Inserts one protocol; with saveChanges false nothing is stored, since this context is
        /// disposed right after.
        /// </summary>
        public static void InsertProtocol(DbProtocolModel protocol, bool saveChanges)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                InsertProtocol(protocol, saveChanges, dbContext);
            }
        }

        /// <summary>
        /// Matches raw records by device serial and the yyMMdd date key, built as years since 2000,
        /// so year 2021, month 3, day 3 gives "210303". Years before 2000 give a negative year part
        /// such as "-01" and match nothing.
        /// </summary>
        public static List<DbRawProtocolDataModel> GetRowProtocols(DateTime dateTime, int serial)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                string date = (dateTime.Year - 2000).ToString("00") +
                                          dateTime.Month.ToString("00") +
                                          dateTime.Day.ToString("00");

                return dbContext.DbRawProtocolDataModel.Where(f => f.SerialNr == serial && f.Date == date).ToList();
            }
        }

        /// <summary>
        /// Raw records in Index order, i.e. the order in which AddRowProtocols numbered them.
        /// </summary>
        public static List<DbRawProtocolDataModel> GetRawProtocolList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbRawProtocolDataModel.OrderBy(f => f.Index).ToList();
            }
        }

        /// <summary>
        /// Stores raw record lines from a device together with its firmware version, serial, a
        /// snapshot of selected parameters and a running index. Field 0 of a line is the duty
        /// number and field 4 the yyMMdd date. Lines of a duty already contained in stored records
        /// of the same serial and date are skipped.
        /// </summary>
        public static void AddRowProtocols(string[] rows, DbCheckBoxModel checkBox, Dictionary<int, short> parameterList)
        {
            string currentDutyNr = string.Empty;
            bool copyOfData = false;

            int index = 0;

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // The running index continues from the Index of the row FirstOrDefault returns.
                DbRawProtocolDataModel rawDataModelFirst = dbContext.DbRawProtocolDataModel.FirstOrDefault();
                if (rawDataModelFirst != null)
                {
                    index = rawDataModelFirst.Index;
                }

                // Snapshot of the stored records for the duplicate check; rows added during this
                // call are not part of it.
                DbRawProtocolDataModel[] DbRawProtocolToChecks = dbContext.DbRawProtocolDataModel.ToArray();
                foreach (string row in rows)
                {
                    // The index also advances for lines that are skipped as duplicates.
                    index++;
                    // RemoveEmptyEntries drops empty fields, so a line containing ",," shifts
                    // later positions; every line needs at least five non-empty fields for
                    // rowData[4].
                    string[] rowData = row.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    DbRawProtocolDataModel rawData = new DbRawProtocolDataModel();
                    rawData.RawData = row;
                    rawData.FirmwareVersion = checkBox.FwVersion;
                    rawData.SerialNr = checkBox.SerialNr;
                    rawData.Date = rowData[4];
                    rawData.Index = index;

                    Version fwVer = new Version(rawData.FirmwareVersion.Replace("V", string.Empty));
                    // Parameters absent from the device list are stored as -1 through GetParValue.
                    rawData.Par1 = GetParValue(parameterList, 1);
                    rawData.Par2 = GetParValue(parameterList, 2);
                    rawData.Par10 = GetParValue(parameterList, 10);
                    rawData.Par17 = GetParValue(parameterList, 17);
                    rawData.Par41 = GetParValue(parameterList, 41);
                    rawData.Par42 = GetParValue(parameterList, 42);
                    rawData.Par45 = GetParValue(parameterList, 45);
                    rawData.Par46 = GetParValue(parameterList, 46);
                    rawData.Par69 = GetParValue(parameterList, 69);
                    rawData.Par70 = GetParValue(parameterList, 70);
                    rawData.Par71 = GetParValue(parameterList, 71);
                    rawData.Par79 = GetParValue(parameterList, 79);
                    rawData.Par80 = GetParValue(parameterList, 80);
                    rawData.Par81 = GetParValue(parameterList, 81);
                    rawData.Par82 = GetParValue(parameterList, 82);

                    // The duplicate check runs only when the duty number changes between
                    // consecutive lines and its result applies to all following lines of that
                    // duty. For duties 7, 7, 8 it runs on the first 7 and on 8.
                    if (currentDutyNr != rowData[0])
                    {
                        currentDutyNr = rowData[0];
                        var localDbRawProtocols = DbRawProtocolToChecks.Where(f => f.SerialNr == rawData.SerialNr && f.Date == rawData.Date).ToArray();
                        copyOfData = false;
                        if (localDbRawProtocols != null)
                        {
                            foreach (DbRawProtocolDataModel dbRawProtocol in localDbRawProtocols)
                            {
                                // Contains is a substring test, so the line counts as present when
                                // it occurs anywhere within a stored record text.
                                if (dbRawProtocol.RawData.Contains(row))
                                {
                                    copyOfData = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (copyOfData)
                        continue;

                    dbContext.DbRawProtocolDataModel.Add(rawData);
                }
                // All lines kept are saved with one SaveChanges.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Registers a device by serial or, with updateIfExists, refreshes name and firmware and
        /// moves LastConnect forward only, so an older LastConnect never replaces a newer one.
        /// Without updateIfExists a known device is left unchanged. Returns false on every path.
        /// </summary>
        public static bool AddCheckBox(DbCheckBoxModel checkBox, bool updateIfExists)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbCheckBoxModel checkboxModel =
                    dbContext.DbCheckBoxModel.FirstOrDefault(f => f.SerialNr == checkBox.SerialNr);
                if (checkboxModel == null)
                {
                    dbContext.DbCheckBoxModel.Add(checkBox);
                    CbEvents.AddSystemLogEntry(string.Format("New CheckBox '{0}' connected.", checkBox.SerialNr),
                                               TraceLevel.Info);
                }
                else if (updateIfExists)
                {
                    checkboxModel.Name = checkBox.Name;
                    checkboxModel.FwVersion = checkBox.FwVersion;
                    if (checkboxModel.LastConnect < checkBox.LastConnect) //new data
                        checkboxModel.LastConnect = checkBox.LastConnect;

                    CbEvents.AddSystemLogEntry(string.Format("CheckBox '{0}' connected.", checkBox.SerialNr),
                                     TraceLevel.Info);
                }
                dbContext.SaveChanges();
                return false;
            }
        }

        /// <summary>
        /// ToDictionary throws ArgumentException if two devices share a serial number.
        /// </summary>
        public static Dictionary<int, DbCheckBoxModel> GetCheckBoxesBySerialNr()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbCheckBoxModel.ToDictionary(f => f.SerialNr);
            }
        }

        /// <summary>
        /// Adds the key and value only when that exact pair is not stored yet, so repeated calls
        /// create no duplicates.
        /// </summary>
        public static void AddComboText(string key, string value)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbComboTextModel textModel =
                    dbContext.DbComboTextModel.Where(f => f.Key == key && f.Value == value).FirstOrDefault();
                if (textModel == null)
                {
                    DbComboTextModel comboTextModel = new DbComboTextModel();
                    comboTextModel.Key = key;
                    comboTextModel.Value = value;
                    dbContext.DbComboTextModel.Add(comboTextModel);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Assigns a tally to a user, or stores it unassigned when userId is Guid.Empty. The flag
        /// is passed on as AddOrUpdateTally's import flag, so a non-default AddToUserTimeStamp on
        /// the argument is kept. AddOrUpdateTally does not save here; the single SaveChanges
        /// follows.
        /// </summary>
        public static DbTallyModel InsertUserTally(DbTallyModel tally, Guid userId, bool useTallyAddToUserDateTime = false)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbTallyModel tally1 = AddOrUpdateTally(tally, userId, false, dbContext, useTallyAddToUserDateTime);
                dbContext.SaveChanges();

                return tally1;
            }
        }

        /// <summary>
        /// All stored events as a detached list.
        /// </summary>
        public static List<EventModel> GetEventModelList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.EventModel.ToList();
            }
        }

        public static List<FormatStringModel> GetFormatStringModelList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.FormatStringModel.ToList();
            }
        }

        /// <summary>
        /// Returns the first license that is valid and not marked expired. If its ExpireOn has
        /// passed, it is marked expired and saved and null is returned, so later calls no longer
        /// find it.
        /// </summary>
        public static DbLIC GetValidLic()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbLIC dbLic = dbContext.DbLic.Where(f => f.IsValid && f.IsExpired == false).FirstOrDefault();
                if (dbLic != null)
                {
                    if (dbLic.ExpireOn < DateTime.Now)
                    {
                        dbLic.IsExpired = true;
                        dbContext.SaveChanges();
                        return null;
                    }

                    return dbLic;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies each attribute of one organisation into a new object, so the list holds plain
        /// values without any link to the context.
        /// </summary>
        public static List<DbAttributModel> GetAttributList(int organisation)
        {
            List<DbAttributModel> list = new List<DbAttributModel>();
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach(var f in dbContext.DbAttributModel.Where(f => f.Organisation == organisation))
                {
                    DbAttributModel attr = new DbAttributModel();
                    attr.Id = f.Id;
                    attr.MaxValue = f.MaxValue;
                    attr.MinValue = f.MinValue;
                    attr.Name = f.Name;
                    attr.Nr = f.Nr;
                    attr.Organisation = f.Organisation;
                    attr.ParentId = f.ParentId;
                    attr.Type = f.Type;
                    attr.Value = f.Value;
                    list.Add(attr);
                }
                
                dbContext.SaveChanges();
            }

            return list;
        }

        /// <summary>
        /// Retrieves a list of all configured <see cref="Cbx20Attribute"/>s by including it's children (<see cref="Cbx20AttributeListText"/>).
        /// </summary>
        public static List<Cbx20Attribute> GetCbx20Attributes()
        {
            // Ordered by the identity Id, which follows the order in which attributes were
            // inserted.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.Cbx20Attributes
                    .Include(a => a.ListTexts)
                    .OrderBy(a => a.Id).ToList();
            }
        }

        /// <summary>
        /// Adding a new or updating an existing <see cref="Cbx20Attribute"/>.
        /// If the ID exists, the underlying <see cref="Cbx20AttributeListText"/>s will be removed to avoid duplicates
        /// and preventing the previously removed texts to be part of the new <see cref="Cbx20Attribute"/>!
        /// </summary>
        /// <param name="attribute"></param>
        public static void AddOrUpdateAttribute(Cbx20Attribute attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException("attribute");
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // The stored attribute is loaded with its old texts so they can be replaced below.
                Cbx20Attribute existingAttribute = dbContext.Cbx20Attributes.Include(a => a.ListTexts).FirstOrDefault(a => a.Id == attribute.Id);
                if (existingAttribute != null)
                {
                    //removing old list texts if there are any
                    existingAttribute.ListTexts.Clear();

                    // The argument's texts are moved onto the tracked attribute one by one.
                    foreach (Cbx20AttributeListText txt in attribute.ListTexts)
                    {
                        existingAttribute.ListTexts.Add(txt);
                    }
                }

                // Inserts the attribute when its Id is unknown, otherwise updates the stored one
                // by key.
                dbContext.Cbx20Attributes.AddOrUpdate(attribute);

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes the list texts explicitly before the attribute so no text row is left behind.
        /// ToArray copies the collection because removing texts changes it during the loop. Unknown
        /// attributes are ignored.
        /// </summary>
        public static void RemoveAttribute(Cbx20Attribute attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException("attribute");
            }
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                Cbx20Attribute attr = dbContext.Cbx20Attributes.Include(a => a.ListTexts).FirstOrDefault(a => a.Id == attribute.Id);
                if (attr != null)
                {
                    foreach (Cbx20AttributeListText txt in attr.ListTexts.ToArray())
                    {
                        dbContext.Cbx20AttributeListText.Remove(txt);
                    }

                    dbContext.Cbx20Attributes.Remove(attr);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Loads every attribute with its texts and compares Type in memory; matching attributes
        /// and their texts are deleted in one SaveChanges.
        /// </summary>
        public static void RemoveAllCbx20AttributesOfType(AttributType type)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (Cbx20Attribute attr in dbContext.Cbx20Attributes.Include(a => a.ListTexts).ToList())
                {
                    if (attr.Type == type)
                    {
                        foreach (Cbx20AttributeListText txt in attr.ListTexts.ToArray())
                        {
                            dbContext.Cbx20AttributeListText.Remove(txt);
                        }

                        dbContext.Cbx20Attributes.Remove(attr);
                    }
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Adds six default list attributes, each only when no attribute with the same localized
        /// name exists yet. The names come from CbLanguage, so running under another language adds
        /// a second set under those names. The first three get generated entries such as the name
        /// followed by 1, 2 and 3; the others get localized choices.
        /// </summary>
        public static void AddStandardCbx20Attributes()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                string squadLeader = CbLanguage.CbLanguage.GetText("ProtocolSquadLeader");
                // Any is evaluated in the database against the localized name.
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == squadLeader))
                {
                    Cbx20Attribute squadLeaderEntry = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = squadLeader,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.Footer,
                        Scope = AttributeScope.Operation,
                        Presence = AttributePresence.DuringOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    squadLeaderEntry.ListTexts.Add(new Cbx20AttributeListText() { Text = squadLeader + "1" });
                    squadLeaderEntry.ListTexts.Add(new Cbx20AttributeListText() { Text = squadLeader + "2" });
                    squadLeaderEntry.ListTexts.Add(new Cbx20AttributeListText() { Text = squadLeader + "3" });

                    dbContext.Cbx20Attributes.Add(squadLeaderEntry);
                }

                // Same pattern for the protocol recorder, with ViewPosition None.
                string protocolRecorder = CbLanguage.CbLanguage.GetText("ProtocolProtocolist");
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == protocolRecorder))
                {
                    Cbx20Attribute operationProtocolRecorder = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = protocolRecorder,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.None,
                        Scope = AttributeScope.Operation,
                        Presence = AttributePresence.DuringOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    operationProtocolRecorder.ListTexts.Add(new Cbx20AttributeListText() { Text = protocolRecorder + "1" });
                    operationProtocolRecorder.ListTexts.Add(new Cbx20AttributeListText() { Text = protocolRecorder + "2" });
                    operationProtocolRecorder.ListTexts.Add(new Cbx20AttributeListText() { Text = protocolRecorder + "3" });

                    dbContext.Cbx20Attributes.Add(operationProtocolRecorder);
                }

                // The remaining attributes are troop-scoped, so their values attach to a single
                // troop rather than to the whole operation.
                string callSign = CbLanguage.CbLanguage.GetText("Cbx20AttrCallSign");
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == callSign))
                {
                    Cbx20Attribute troopCallsign = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = callSign,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.TroopList,
                        Scope = AttributeScope.Troop,
                        Presence = AttributePresence.DuringOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    troopCallsign.ListTexts.Add(new Cbx20AttributeListText() { Text = callSign + "1" });
                    troopCallsign.ListTexts.Add(new Cbx20AttributeListText() { Text = callSign + "2" });
                    troopCallsign.ListTexts.Add(new Cbx20AttributeListText() { Text = callSign + "3" });

                    dbContext.Cbx20Attributes.Add(troopCallsign);
                }

                string operationType = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationType");
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == operationType))
                {
                    Cbx20Attribute operationTypeList = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = operationType,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.Header,
                        Scope = AttributeScope.Troop,
                        Presence = AttributePresence.DuringOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    operationTypeList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationTypeTech") });
                    operationTypeList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationTypeFire") });
                    operationTypeList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationTypeABC") });
                    operationTypeList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationTypeRescue") });

                    dbContext.Cbx20Attributes.Add(operationTypeList);
                }

                string operationLocation = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocation");
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == operationLocation))
                {
                    Cbx20Attribute operationLocationList = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = operationLocation,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.Header,
                        Scope = AttributeScope.Troop,
                        Presence = AttributePresence.DuringOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationBM3") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationBM2") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationBM1") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationBM0") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationFF") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationSF0") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationSF1") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationSF2") });
                    operationLocationList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrOperationLocationSF3") });

                    dbContext.Cbx20Attributes.Add(operationLocationList);
                }

                // The end note is the only one set to AfterOperation with no wizard trigger
                // transition.
                string endNote = CbLanguage.CbLanguage.GetText("Cbx20AttrEndNote");
                if (!dbContext.Cbx20Attributes.Any(a => a.Name == endNote))
                {
                    Cbx20Attribute endNoteList = new Cbx20Attribute()
                    {
                        Type = AttributType.List,
                        Name = endNote,
                        IsEditable = true,
                        IsOnetime = false,
                        ViewPosition = AttributViewPosition.None,
                        Scope = AttributeScope.Troop,
                        Presence = AttributePresence.AfterOperation,
                        WizardTriggerTransition = AttributWizardTriggerTransition.None,
                        ListTexts = new List<Cbx20AttributeListText>()
                    };
                    endNoteList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrEndNoteSucFireFight") });
                    endNoteList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrEndNoteSucRescue") });
                    endNoteList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrEndNoteSucIncuredPerson") });
                    endNoteList.ListTexts.Add(new Cbx20AttributeListText() { Text = CbLanguage.CbLanguage.GetText("Cbx20AttrEndNotePrematureDrawback") });

                    dbContext.Cbx20Attributes.Add(endNoteList);
                }

                // All missing defaults are saved together.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Starts from the defaults and overwrites entries with stored values. Stored integer keys
        /// are cast to the Appsettings enum and ignored when they are not among the defaults.
        /// </summary>
        public static Dictionary<Appsettings, string> GetAppSettings()
        {
            Dictionary<Appsettings, string> settings = InitDefaultAppSettings();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbAppSettings setting in dbContext.DbAppSettings)
                {
                    Appsettings enumSetting = (Appsettings) setting.Key;
                    if (settings.ContainsKey(enumSetting))
                        settings[enumSetting] = setting.Value;
                }
                return settings;
            }
        }

        /// <summary>
        /// Loads all settings on every call; the indexer throws KeyNotFoundException for a key
        /// without a default.
        /// </summary>
        public static string GetAppSettings(Appsettings setting)
        {
            return GetAppSettings()[setting];
        }

        /// <summary>
        /// First assignment record for this protocol and tally serial, or null.
        /// </summary>
        public static DbAssignedTallyModel GetAssignedTally(Guid protocolId, string tallyNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbAssignedTallyModel.Where(f => f.ProtocolId == protocolId && f.TallySerialNr == tallyNr).FirstOrDefault();
            }
        }

        public static List<DbAssignedTallyModel> GetAssignedTallyList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbAssignedTallyModel.ToList();
            }
        }

        /// <summary>
        /// Records which user wore a tally in a given protocol, keyed by protocol id and tally
        /// serial. An existing record only gets its user replaced when updateIfExist is true. The
        /// log line looks up user and protocol in other contexts; an unknown user or protocol there
        /// makes the call throw before SaveChanges, so nothing is stored.
        /// </summary>
        public static void AddAssignedTally(DbAssignedTallyModel assignedTally, bool updateIfExist)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbAssignedTallyModel tallyAssigend =
                    dbContext.DbAssignedTallyModel.Where(
                        f => f.ProtocolId == assignedTally.ProtocolId && f.TallySerialNr == assignedTally.TallySerialNr)
                        .FirstOrDefault();

                if (tallyAssigend == null)
                {
                    dbContext.DbAssignedTallyModel.Add(assignedTally);
                    CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' assigned to user '{1}' from protocol '{2}'.",
                                               assignedTally.TallySerialNr, GetUserById(assignedTally.UserId).GetFullUserName(),
                                               GetProtocol(assignedTally.ProtocolId).DutyNr), TraceLevel.Info);
                }
                else if (updateIfExist)
                {
                    tallyAssigend.UserId = assignedTally.UserId;
                    CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' assigned to user '{1}' from protocol '{2}'.",
                                               assignedTally.TallySerialNr, GetUserById(tallyAssigend.UserId).GetFullUserName(),
                                               GetProtocol(tallyAssigend.ProtocolId).DutyNr), TraceLevel.Info);
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Stores one event and saves at once.
        /// </summary>
        public static void AddEvent(EventModel eventModel)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                dbContext.EventModel.Add(eventModel);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Marks every license invalid without deleting any, so AddLic can make one valid again
        /// later.
        /// </summary>
        public static void RemoveLic()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                dbContext.DbLic.ToList().ForEach(f => f.IsValid = false);
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("Remove all LIC."),
                                               TraceLevel.Info);
            }
        }

        /// <summary>
        /// Deletes the assignment record if present, then saves and logs regardless. The log line
        /// calls GetProtocol, so a protocol id that no longer exists makes this throw after the
        /// deletion has been saved.
        /// </summary>
        public static void RemoveAssignedTally(Guid protocolId, string tallyNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbAssignedTallyModel tallyAssigend =
                    dbContext.DbAssignedTallyModel.Where(
                        f => f.ProtocolId == protocolId && f.TallySerialNr == tallyNr)
                        .FirstOrDefault();

                if (tallyAssigend != null)
                {
                    dbContext.DbAssignedTallyModel.Remove(tallyAssigend);
                }
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' removed from protocol '{1}'.",
                                           tallyNr, GetProtocol(protocolId).DutyNr), TraceLevel.Info);
            }
        }

        /// <summary>
        /// Does not delete tallies: each listed tally found by Id has LastSeen reset to 1900-01-01.
        /// The log line is written for every listed tally, found or not.
        /// </summary>
        public static void RemoveTallieLastSeen(List<DbTallyModel> tallieList)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbTallyModel tallie in tallieList)
                {
                    DbTallyModel tallyModel =
                        dbContext.DbTallyModel.Where(f => f.Id == tallie.Id).FirstOrDefault();

                    if (tallyModel != null)
                    {
                        tallyModel.LastSeen = new DateTime(1900, 1, 1);
                    }
                    CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' removed.", tallie.SerialNr), TraceLevel.Info);
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Includes masked users.
        /// </summary>
        public static List<DbUserModel> GetUserList()
        {
            return GetUserList(true);
        }

        /// <summary>
        /// Retrieves a list of all users stored in current database.
        /// If anonymous user (replace name with 'AnonymString') is set, the operation returns at least this one.
        /// </summary>
        /// <returns></returns>
        public static List<DbUserModel> GetUserList(bool includeAnonymUser)
        {
            // Loads all users with tally and organisation, then masks personal data by the current
            // authorization: ALL shows every user, ORGANISATION masks users of other
            // organisations, any other setting masks all of them. Masking happens only in memory;
            // this context is never saved.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                List<DbUserModel> userList = dbContext.DbUserModel.Include(user => user.Tally).Include(user => user.Organisation).ToList();
                var organisationList = dbContext.DbOrganisationModel.ToList();
                var tallyList = dbContext.DbTallyModel.ToList();
                foreach (DbUserModel user in userList)
                {
                    // Organisation and Tally are reassigned from separately loaded lists; a user
                    // whose ids match nothing gets null.
                    user.Organisation =
                        organisationList.FirstOrDefault(f => f.Id == user.OrganisationId);
                    user.Tally = tallyList.FirstOrDefault(f => f.Id == user.TallyId);

                    if (Context.RuntimeContext.Authorization.DispUserData != DISP_USERDATA.ALL)
                    {
                        switch (Context.RuntimeContext.Authorization.DispUserData)
                        {
                            case DISP_USERDATA.ORGANISATION:
                                if (user.OrganisationId != Context.RuntimeContext.Authorization.Organisation)
                                    MakeAnonoymousUser(user);
                                break;
                            default:
                                MakeAnonoymousUser(user);
                                break;
                        }
                    }
                }


                // Without includeAnonymUser, masked users are dropped because their LastName
                // contains AnonymString.
                if (includeAnonymUser)
                    return
                        userList.OrderBy(f => f.LastName).ToList();
                else
                    return userList.Where(f => !f.LastName.Contains(AnonymString)).OrderBy(f => f.LastName).ToList();
            }
        }

        /// <summary>
        /// Device types with their devices loaded, so the collections can be read after the context
        /// is disposed.
        /// </summary>
        public static List<DbDeviceTypeModel> GetDeviceTypesList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DeviceTypes.Include(dt => dt.Devices).ToList();
            }
        }

        /// <summary>
        /// Throws ArgumentException for an unknown type; devices come back with their organisations
        /// loaded.
        /// </summary>
        public static List<DbDeviceModel> GetDeviceList(Guid deviceTypeId)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbDeviceTypeModel deviceType;
                deviceType = dbContext.DeviceTypes.Include(d => d.Devices).Include(d => d.Devices.Select(dd => dd.Organisation)).SingleOrDefault(dt => dt.Id == deviceTypeId);
                if (deviceType == null)
                    throw new ArgumentException(string.Format("Could not find devicetype with id {0}!", deviceTypeId), "deviceType");

                return deviceType.Devices;
            }
        }

        /// <summary>
        /// Retrieves a list of all users stored in current database that are able to login into the application
        /// If anonymous user (replace name with 'AnonymString') is set, the operation returns at least this one.
        /// </summary>
        /// <returns></returns>
        public static List<DbUserModel> GetLoginUserList()
        {
            // Unlike GetUserList, no masking is applied; only users with CanLogin are returned,
            // sorted by last name.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                List<DbUserModel> userList = dbContext.DbUserModel.Include(user => user.Tally).Include(user => user.Organisation).Where(f => f.CanLogin == true).ToList();
                var organisationList = dbContext.DbOrganisationModel.ToList();
                var tallyList = dbContext.DbTallyModel.ToList();
                foreach (DbUserModel user in userList)
                {
                    user.Organisation =
                        organisationList.FirstOrDefault(f => f.Id == user.OrganisationId);
                    user.Tally = tallyList.FirstOrDefault(f => f.Id == user.TallyId);
                }

                return userList.OrderBy(f => f.LastName).ToList();
            }
        }

        /// <summary>
        /// Retrieves a list of all departments stored in current database.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetDepartmentList()
        {
            // Distinct departments are collected in memory; a null department is kept once, and
            // Sort places null first.
            List<string> departments = new List<string>();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbUserModel user in dbContext.DbUserModel)
                {
                    if (!departments.Contains(user.Department))
                        departments.Add(user.Department);
                }
            }

            departments.Sort();
            return departments;
        }

        /// <summary>
        /// Retrieves a list of all functions stored in current database.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetFunctionsList()
        {
            // Same as GetDepartmentList, for the Role field.
            List<string> functions = new List<string>();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbUserModel user in dbContext.DbUserModel)
                {
                    if (!functions.Contains(user.Role))
                        functions.Add(user.Role);
                }
            }

            functions.Sort();
            return functions;
        }

        /// <summary>
        /// Hides the Guid.Empty placeholder and sorts by name.
        /// </summary>
        public static List<DbOrganisationModel> GetOrganisationList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return
                    dbContext.DbOrganisationModel.Where(f => f.Id != Guid.Empty).OrderBy(f => f.Name).ToList();
            }
        }

        /// <summary>
        /// Looks up without creating a new organisation.
        /// </summary>
        public static DbOrganisationModel GetOrganisationByName(string fName)
        {
            return GetOrganisationByName(fName, false);
        }

        /// <summary>
        /// Returns the organisation with exactly this name. Without a match it either creates one
        /// (insertIfNotExist with a non-empty name) through AddOrganisation, which saves in its own
        /// context, or falls back to the Guid.Empty placeholder.
        /// </summary>
        public static DbOrganisationModel GetOrganisationByName(string fName, bool insertIfNotExist)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbOrganisationModel dbOrg =
                    dbContext.DbOrganisationModel.Where(f => f.Name == fName).FirstOrDefault();

                if (dbOrg == null)
                {
                    if (insertIfNotExist && !string.IsNullOrEmpty(fName))
                    {
                        DbOrganisationModel org = new DbOrganisationModel();
                        org.Name = fName;
                        AddOrganisation(org);
                        return org;
                    }
                    else
                        return
                            dbContext.DbOrganisationModel.Where(f => f.Id == Guid.Empty).First();
                }

                return dbOrg;
            }
        }

        /// <summary>
        /// Unknown ids fall back to the placeholder; First throws if the placeholder itself is
        /// missing.
        /// </summary>
        public static DbOrganisationModel GetOrganisationById(Guid Id)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbOrganisationModel dbOrg =
                    dbContext.DbOrganisationModel.Where(f => f.Id == Id).FirstOrDefault();

                if (dbOrg == null)
                {
                    return
                        dbContext.DbOrganisationModel.Where(f => f.Id == Guid.Empty).First();
                }

                return dbOrg;
            }
        }

        /// <summary>
        /// Guid.Empty means all organisations in the overload below.
        /// </summary>
        public static List<DbParameterModel> GetParameterList(PARGROUP pGroup)
        {
            return GetParameterList(Guid.Empty, pGroup);
        }

        /// <summary>
        /// Guid.Empty loads every parameter row; the group filter then runs in memory, and
        /// PARGROUP.ALL means no filter. Parameters seeded with group ALL are therefore only
        /// returned when ALL is requested.
        /// </summary>
        public static List<DbParameterModel> GetParameterList(Guid organisationId, PARGROUP pGroup)
        {
            List<DbParameterModel> parameterModel = new List<DbParameterModel>();
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                if (organisationId == Guid.Empty)
                    parameterModel = dbContext.DbParameterModel.ToList();
                else
                    parameterModel =
                        dbContext.DbParameterModel.Where(f => f.OrganisationId == organisationId).ToList();
            }

            if (pGroup != PARGROUP.ALL)
                parameterModel = parameterModel.Where(f => f.ParameterGroup == (int)pGroup).ToList();

            return parameterModel;
        }

        /// <summary>
        /// Returns a list of protocols which matches the parameters. 
        /// !If no duty or drill is set both values will be ignored.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="addDuty"></param>
        /// <param name="addDrill"></param>
        /// <param name="addAll"></param>
        /// <param name="includeActions">set to false for better performance</param>
        /// <returns></returns>
        public static List<DbProtocolModel> GetProtocolList(DateTime start, DateTime end, bool addDuty = true, bool addDrill = true, bool addAll = true, bool includeActions = true)
        {
            // Only protocols lying entirely inside the range are returned: a start at or after
            // start and an end at or before end.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                IQueryable<DbProtocolModel> models;
                // Without includeActions, Squad.Actions and Attributes are not loaded and cannot
                // be loaded later, because the context is disposed.
                if (includeActions)
                    models = dbContext.DbProtocolModel.Where(f => f.StartTime >= start && f.EndTime <= end).Include("Squad").Include("Squad.Actions").Include("Attributes").OrderBy(f => f.StartTime);
                else
                    models = dbContext.DbProtocolModel.Where(f => f.StartTime >= start && f.EndTime <= end).Include("Squad").OrderBy(f => f.StartTime);

                // With addAll false and one flag set, only that type is kept, so types such as
                // INSTRUCTION are dropped; with both flags set, DRILL and DUTY are kept.
                if (!addAll)
                {
                    if (addDrill && !addDuty)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DRILL);
                    if (addDuty && !addDrill)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DUTY);
                    if (addDrill & addDuty)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DRILL || f.DutyType == (int)PROTOCOL_TYPE.DUTY);
                }

                return models.ToList();
            }
        }

        /// <summary>
        /// A protocol with squad, actions and attributes, or null for an unknown id.
        /// </summary>
        public static DbProtocolModel GetProtocol(Guid id)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbProtocolModel.Include("Squad").Include("Squad.Actions").Include("Attributes").Where(f => f.Id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// The protocol with the latest start time, fully loaded, or null when none exist.
        /// </summary>
        public static DbProtocolModel GetLastProtocol()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbProtocolModel.Include("Squad").Include("Squad.Actions").Include("Attributes").OrderByDescending(p => p.StartTime).FirstOrDefault();
            }
        }

        /// <summary>
        /// Latest EndTime among this device's protocols, or DateTime.MinValue when it has none;
        /// checking Any first keeps First from throwing on an empty set.
        /// </summary>
        public static DateTime GetLastProtocolEndTime(int cbxSerial)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                if (dbContext.DbProtocolModel.Any(p => p.SerialNr == cbxSerial))
                {
                    return dbContext.DbProtocolModel.Where(p => p.SerialNr == cbxSerial).OrderByDescending(p => p.EndTime).First().EndTime;
                }
                else
                    return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns all protocols which are not attached to any group.
        /// </summary>
        /// <returns></returns>
        public static List<DbProtocolModel> GetUnloadedProtocolList()
        {
            // ParentId Guid.Empty marks a protocol that belongs to no group; group protocols
            // created by MergeProtocols have an empty ParentId as well, so they are included.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return
                    dbContext.DbProtocolModel.Include("Squad").Include("Squad.Actions").Include("Attributes").Where(f => f.ParentId == Guid.Empty).OrderByDescending(f => f.StartTime).ToList();
            }
        }

        /// <summary>
        /// Same type filtering as GetProtocolList, but restricted to protocols without a parent and
        /// always loaded with squad, actions and attributes.
        /// </summary>
        public static List<DbProtocolModel> GetDutyListReportData(DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                IQueryable<DbProtocolModel> models =
                    dbContext.DbProtocolModel.Include("Squad").Include("Squad.Actions").Include("Attributes").Where(f => f.ParentId == Guid.Empty);

                models = models.Where(f => f.StartTime >= start && f.EndTime <= end);

                if (!isAll)
                {
                    if (isDrill && !isDuty)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DRILL);
                    if (isDuty && !isDrill)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DUTY);
                    if (isDrill & isDuty)
                        models = models.Where(f => f.DutyType == (int)PROTOCOL_TYPE.DRILL || f.DutyType == (int)PROTOCOL_TYPE.DUTY);
                }

                return models.OrderBy(f => f.StartTime).ToList();
            }
        }

        /// <summary>
        /// Retrieve a dictionary of all protocols where the key is serial number and start time (both serialized as string).
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, DbProtocolModel> GetProtocolAtSerialAndStarttime()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // The key is serial, underscore and the sortable start time, such as
                // "1234_2021-03-03T14:05:00"; two protocols with the same key make ToDictionary
                // throw ArgumentException.
                return dbContext.DbProtocolModel.Where(f => f.ParentId == Guid.Empty).ToDictionary(k => k.SerialNr + "_" + k.StartTime.ToString("s"));
            }
        }

        /// <summary>
        /// Get a protocol list bind to view dependencies
        /// </summary>
        public static List<DbProtocolModel> GetViewProtocolList()
        {
            // Relative paths of the status icons assigned to ImagePath below.
            string greenCheckPath = new System.Uri("Img/GreenCheck.png", System.UriKind.Relative).ToString();
            string redWarningPath = new System.Uri("Img/RedWarning.png", System.UriKind.Relative).ToString();
            string yellowWarningPath = new System.Uri("Img/Warning.png", System.UriKind.Relative).ToString();
            string greenBookPath = new System.Uri("Img/GreenBook.png", System.UriKind.Relative).ToString();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                List<DbProtocolModel> newModelList = new List<DbProtocolModel>();
                // Loads every protocol once, newest first, and builds a one-level tree in memory
                // from these rows.
                var allModels = dbContext.DbProtocolModel.Include("Squad").OrderByDescending(f => f.StartTime).ToArray();
                var models = allModels.Where(f => f.ParentId == Guid.Empty).ToArray();
                for (int i = 0; i < models.Length; i++)
                {
                    DbProtocolModel parentModel = models[i];

                    // Completed takes precedence over canceled; anything else shows the warning
                    // icon.
                    if (parentModel.IsCompleted)
                        parentModel.ImagePath = greenCheckPath;
                    else if (parentModel.IsCanceled)
                        parentModel.ImagePath = redWarningPath;
                    else
                        parentModel.ImagePath = yellowWarningPath;

                    // Children are the protocols whose ParentId equals this protocol's Id, kept in
                    // newest-first order.
                    var childModels = allModels.Where(f => f.ParentId == parentModel.Id);
                    // A protocol with children shows the book icon instead of its own status.
                    if (childModels.Any())
                    {
                        parentModel.ImagePath = greenBookPath;
                        // The list is cleared before refilling so children are only added from
                        // this query.
                        parentModel.ChildProtocols.Clear();
                        foreach (DbProtocolModel childModel in childModels)
                        {
                            if (childModel.IsCompleted)
                                childModel.ImagePath = greenCheckPath;
                            else if (childModel.IsCanceled)
                                childModel.ImagePath = redWarningPath;
                            else
                                childModel.ImagePath = yellowWarningPath;
                            parentModel.ChildProtocols.Add(childModel);
                        }
                    }
                    newModelList.Add(parentModel);
                }

                return newModelList;
            }
        }

        /// <summary>
        /// Builds a display tree from a loaded protocol: operation-scoped attributes at the root,
        /// one node per troop with its troop-scoped attributes, and under each troop one node per
        /// worn tally with its member-scoped attributes, matched by tally serial. The protocol
        /// needs Attributes and Squad loaded, and troop-scoped attributes need their Troop set.
        /// </summary>
        public static AttributeNode GetAttributeTree(DbProtocolModel protocol)
        {
            AttributeNode root = new AttributeNode(CbLanguage.CbLanguage.GetText("ProtocolDuty"));

            foreach (DbProtocolAttributesModel attribute in protocol.Attributes)
            {
                if (attribute.Scope == AttributeScope.Operation)
                {
                    root.DataItems.Add(new AttributeItem(attribute));
                }
            }

            foreach (DbTeamModel troop in protocol.Squad)
            {
                AttributeNode troopNode = new AttributeNode(string.Format("{0} {1}", CbLanguage.CbLanguage.GetText("ParameterTabSquad"), troop.TeamNr));

                foreach (DbProtocolAttributesModel attribute in protocol.Attributes)
                {
                    if (attribute.Scope == AttributeScope.Troop &&
                        attribute.Troop.TeamNr == troop.TeamNr)
                    {
                        troopNode.DataItems.Add(new AttributeItem(attribute));
                    }
                }

                // TallyNameList and TallyNrList are parallel lists: index i of the names belongs
                // to index i of the serials.
                List<string> tallyNames = troop.TallyNameList;
                List<string> tallySerials = troop.TallyNrList;

                for (int i = 0; i < tallyNames.Count; i++)
                {
                    AttributeNode memberNode = new AttributeNode(tallyNames[i]);
                    foreach (DbProtocolAttributesModel attribute in protocol.Attributes)
                    {
                        if (attribute.Scope == AttributeScope.Member &&
                            attribute.MemberSerial == tallySerials[i])
                        {
                            memberNode.DataItems.Add(new AttributeItem(attribute));
                        }
                    }

                    troopNode.Children.Add(memberNode);
                }

                root.Children.Add(troopNode);
            }

            return root;
        }

        /// <summary>
        /// Get a dictionary of all user ids by full user name; of two users with the same name, the
        /// one read last keeps it
        /// </summary>
        public static Dictionary<string, Guid> GetUserIdDict()
        {
            Dictionary<string, Guid> dict = new Dictionary<string, Guid>();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbUserModel user in dbContext.DbUserModel)
                {
                    dict[user.GetFullUserName()] = user.Id;
                }

                return dict;
            }
        }

        /// <summary>
        /// Loads the full user list, masked according to the current authorization, and searches
        /// it; each call costs a full user query.
        /// </summary>
        public static DbUserModel GetUserById(Guid id)
        {
            return GetUserList().FirstOrDefault(f => f.Id == id);
        }

        /// <summary>
        /// Throws ArgumentException through GetDeviceList when the type is unknown.
        /// </summary>
        public static DbDeviceModel GetDeviceById(Guid deviceTypeId, Guid id)
        {
            return GetDeviceList(deviceTypeId).FirstOrDefault(f => f.Id == id);
        }

        /// <summary>
        /// Assignment records take precedence: if any record exists for this serial, its user is
        /// returned straight from the database, unmasked and without Tally or Organisation loaded.
        /// Otherwise the user currently holding the tally is taken from GetUserList(false), which
        /// leaves out masked users.
        /// </summary>
        public static DbUserModel GetUserByTally(string tallyNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbAssignedTallyModel tally =
                    dbContext.DbAssignedTallyModel.Where(f => f.TallySerialNr == tallyNr).FirstOrDefault();

                if (tally != null)
                {
                    return
                        dbContext.DbUserModel.Where(f => f.Id == tally.UserId).FirstOrDefault();
                }
                else
                {
                    DbUserModel dbUser = GetUserList(false).Where(f => f.Tally != null && f.Tally.SerialNr == tallyNr).FirstOrDefault();
                    if (dbUser != null)
                        return dbUser;

                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves a list of all strings stored in the current database by searching the key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static List<string> GetComboText(string key)
        {
            List<string> result = new List<string>();

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                // Before Init_DbInterface has completed, no query is run and the empty list is
                // returned.
                if (!IsInitDatabase)
                    return result;

                foreach (DbComboTextModel combotext in
                    dbContext.DbComboTextModel.Where(f => f.Key == key).OrderBy(f => f.Value))
                {
                    result.Add(combotext.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// The device with this serial, or null.
        /// </summary>
        public static DbCheckBoxModel GetCheckBox(int serialNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return dbContext.DbCheckBoxModel.Where(f => f.SerialNr == serialNr).FirstOrDefault();
            }
        }

        /// <summary>
        /// All devices sorted by name.
        /// </summary>
        public static List<DbCheckBoxModel> GetCheckBoxList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                return
                    dbContext.DbCheckBoxModel.OrderBy(f => f.Name).ToList();
            }
        }

        /// <summary>
        /// Retrieves a list of all tallies stored in current database.
        /// </summary>
        /// <returns></returns>
        public static List<DbTallyModel> GetTallyList()
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                List<DbTallyModel> tallyList = new List<DbTallyModel>();
                // Each real tally gets the FullUserName of its owner by UserGuid, queried per
                // tally, so closed history rows show their former owner too.
                foreach (DbTallyModel tally in dbContext.DbTallyModel.Where(f => f.Id != Guid.Empty).OrderBy(f => f.SerialNr))
                {
                    var user = dbContext.DbUserModel.FirstOrDefault(f => f.Id == tally.UserGuid);
                    if (user != null)
                        tally.FullUserName = user.GetFullUserName();

                    tallyList.Add(tally);
                }

                return tallyList;
            }
        }

        /// <summary>
        /// Retrieves a tally stored in current database by searching the serial number.
        /// </summary>
        /// <param name="serialNr"></param>
        /// <returns></returns>
        public static DbTallyModel GetTallyBySerialNr(string serialNr, Guid userId)
        {
            // Only an open row owned by this user matches. Otherwise the placeholder is returned,
            // or a new unsaved Guid.Empty tally if even that is missing, so callers never receive
            // null.
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbTallyModel dbTally = dbContext.DbTallyModel.FirstOrDefault(f => f.SerialNr == serialNr && f.UserGuid == userId && f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp);
                if (dbTally == null)
                {
                    dbTally = dbContext.DbTallyModel.FirstOrDefault(f => f.Id == Guid.Empty);
                    if (dbTally == null)
                    {
                        dbTally = new DbTallyModel();
                        dbTally.Id = Guid.Empty;
                    }
                }

                return dbTally;
            }
        }

        /// <summary>
        /// Remove on a fresh context needs the entity attached to it; Entity Framework throws
        /// InvalidOperationException for an entity this context does not track.
        /// </summary>
        public static void RemoveCheckBox(DbCheckBoxModel checkBox)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                dbContext.DbCheckBoxModel.Remove(checkBox);
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("CheckBox '{0}' removed.",
                                                         checkBox.SerialNr), TraceLevel.Info);
            }
        }

        /// <summary>
        /// Deletes users one context at a time; First throws for an unknown id, after which the
        /// remaining ids are not processed. Organisation and Tally are pointed at the placeholders
        /// before Remove.
        /// </summary>
        public static void RemoveUserById(List<Guid> idList)
        {
            foreach (Guid id in idList)
            {
                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    DbUserModel userModel = dbContext.DbUserModel.Where(f => f.Id == id).First();

                    userModel.Organisation = dbContext.DbOrganisationModel.Where(f => f.Id == Guid.Empty).First();
                    userModel.Tally = dbContext.DbTallyModel.Where(f => f.Id == Guid.Empty).First();
                    dbContext.DbUserModel.Remove(userModel);
                    dbContext.SaveChanges();
                    CbEvents.AddSystemLogEntry(string.Format("User '{0}' removed.",
                                                        userModel.GetFullUserName()), TraceLevel.Info);
                }
            }
        }

        /// <summary>
        /// Loads the type together with its Devices before removing it. An unknown id deletes
        /// nothing and logs nothing.
        /// </summary>
        public static void RemoveDevicesType(Guid id)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                var deviceType = dbContext.DeviceTypes.Include(x => x.Devices).Where(f => f.Id == id).FirstOrDefault();
                if (deviceType != null)
                    dbContext.DeviceTypes.Remove(deviceType);

                dbContext.SaveChanges();
                if (deviceType != null)
                    CbEvents.AddSystemLogEntry("DeviceType " +
                                                       deviceType.Name + " removed.",
                                         TraceLevel.Info);
            }
        }

        /// <summary>
        /// Deletes devices one context at a time; an unknown id makes First throw and stops the
        /// loop, while earlier deletions stay saved.
        /// </summary>
        public static void RemoveDevicesById(List<Guid> idList)
        {
            foreach (Guid id in idList)
            {
                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    DbDeviceModel deviceModel = dbContext.Devices.Where(f => f.Id == id).First();
                    dbContext.Devices.Remove(deviceModel);
                    dbContext.SaveChanges();
                    CbEvents.AddSystemLogEntry("Device " +
                                                        deviceModel.Name + "(" + deviceModel.Serial + ") removed.",
                                           TraceLevel.Info);
                }
            }
        }

        /// <summary>
        /// Before an organisation is deleted, its users are moved to the Guid.Empty placeholder, so
        /// no user is left pointing at it. All changes are saved together at the end, so a failure
        /// stores none of them.
        /// </summary>
        public static void RemoveOrganisationById(List<Guid> idList)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (Guid id in idList)
                {
                    DbOrganisationModel organisationModel =
                        dbContext.DbOrganisationModel.Where(f => f.Id == id).FirstOrDefault();
                    if (organisationModel != null)
                    {
                        foreach (
                            DbUserModel user in
                                dbContext.DbUserModel.Where(f => f.OrganisationId == organisationModel.Id))
                        {
                            user.OrganisationId = Guid.Empty;
                        }
                        dbContext.DbOrganisationModel.Remove(organisationModel);

                        CbEvents.AddSystemLogEntry(string.Format("Organisation '{0}' removed.",
                                                    organisationModel.Name), TraceLevel.Info);
                    }
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the exact key and value pair when present.
        /// </summary>
        public static void RemoveComboText(string key, string value)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbComboTextModel textModel = dbContext.DbComboTextModel.Where(f => f.Key == key && f.Value == value).FirstOrDefault();
                if (textModel != null)
                {
                    dbContext.DbComboTextModel.Remove(textModel);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Calls the single-item overload for each parameter, and each of those calls saves in its
        /// own context.
        /// </summary>
        public static void UpdateOrganisationParameterValue(List<DbParameterModel> parList)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (var par in parList)
                {
                    UpdateOrganisationParameterValue(par);
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Matches by ParameterNr only, regardless of organisation, and updates the three
        /// organisation values; an unknown number inserts the argument as a new row.
        /// </summary>
        public static void UpdateOrganisationParameterValue(DbParameterModel par)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbParameterModel parModel =
                    dbContext.DbParameterModel.Where(f => f.ParameterNr == par.ParameterNr).FirstOrDefault();
                if (parModel != null)
                {
                    parModel.OrganisationValue = par.OrganisationValue;
                    parModel.OrganisationValue2 = par.OrganisationValue2;
                    parModel.OrganisationValue3 = par.OrganisationValue3;
                }
                else
                {
                    dbContext.DbParameterModel.Add(par);
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Does nothing for an unknown serial; otherwise the value is set and saved
        /// unconditionally, even when it is lower than before.
        /// </summary>
        public static void UpdateCheckBoxLastDutyNr(int serialNr, int dutyNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbCheckBoxModel checkBoxModel =
                    dbContext.DbCheckBoxModel.Where(f => f.SerialNr == serialNr).FirstOrDefault();

                if (checkBoxModel == null)
                    return;

                checkBoxModel.LastDutyNr = dutyNr;
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("Last duty nr set to '{0}'.", dutyNr), TraceLevel.Info);
            }
        }

        /// <summary>
        /// Upsert by the enum value stored as an integer key.
        /// </summary>
        public static void UpdateAppSetting(Appsettings key, string value)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                DbAppSettings appSetting =
                    dbContext.DbAppSettings.Where(f => f.Key == (int)key).FirstOrDefault();
                if (appSetting != null)
                {
                    appSetting.Value = value;
                }
                else
                {
                    dbContext.DbAppSettings.Add(new DbAppSettings(key, value));
                }
                dbContext.SaveChanges();
                CbEvents.AddSystemLogEntry(string.Format("Setting '{0}' changed to '{1}'.", key, value), TraceLevel.Info);
            }
        }

        /// <summary>
        /// Only values that differ are written and logged; unknown keys are inserted. All changes
        /// are saved with one SaveChanges.
        /// </summary>
        public static void UpdateAppSetting(Dictionary<Appsettings, string> settings)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (KeyValuePair<Appsettings, string> pair in settings)
                {
                    DbAppSettings appSetting = dbContext.DbAppSettings.Where(f => f.Key == (int)pair.Key).FirstOrDefault();
                    if (appSetting != null)
                    {
                        if (appSetting.Value != pair.Value)
                        {
                            appSetting.Value = pair.Value;
                            CbEvents.AddSystemLogEntry(string.Format("Setting '{0}' changed to '{1}'.", pair.Key, pair.Value), TraceLevel.Info);
                        }
                    }
                    else
                    {
                        dbContext.DbAppSettings.Add(new DbAppSettings(pair.Key, pair.Value));
                        CbEvents.AddSystemLogEntry(string.Format("Setting '{0}' changed to '{1}'.", pair.Key, pair.Value), TraceLevel.Info);
                    }
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Groups at least two protocols. If none of them has children yet, a new group protocol is
        /// created that spans the earliest start to the latest end, named with the localized group
        /// text plus the first free number, and every listed protocol gets it as parent. Otherwise
        /// the first listed protocol with children becomes the group and the others are attached to
        /// it.
        /// </summary>
        public static void MergeProtocols(List<DbProtocolModel> protocolList)
        {
            if (protocolList == null || protocolList.Count < 2) return;

            // ChildProtocols must be filled by the caller, as GetViewProtocolList does; otherwise
            // every call creates a new group.
            DbProtocolModel parentProtocol =
                protocolList.FirstOrDefault(f => f.ChildProtocols.Any());

            if (parentProtocol == null)
            {
                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    string txt = CbLanguage.CbLanguage.GetText("ProtocolGroupText");
                    string newTxt = string.Empty;

                    var query = dbContext.DbProtocolModel.Where(f => f.DutyNr.Contains(txt));
                    int i = 1;
                    if (query != null)
                    {
                        // Counts up until a name is unused: with text #1 and text #2 already
                        // present, the new group is named text #3.
                        while (true)
                        {
                            newTxt = string.Format("{0} #{1}", txt, i);
                            if (query.FirstOrDefault(f => f.DutyNr.Contains(newTxt)) == null)
                                break;
                            i++;
                        }

                    }

                    DbProtocolModel parentProtocolMerged = new DbProtocolModel()
                    {
                        Id = Guid.NewGuid(),
                        DutyNr = newTxt,
                        StartTime = protocolList.OrderBy(f => f.StartTime).First().StartTime,
                        EndTime = protocolList.OrderBy(f => f.EndTime).Last().EndTime,
                    };

                    foreach (DbProtocolModel row in protocolList)
                    {
                        // ParentId is set on rows tracked by this context; the group itself is
                        // saved first by AddOrUpdateProtocol in its own context, then these
                        // changes are saved.
                        dbContext.DbProtocolModel.First(f => f.Id == row.Id).ParentId = parentProtocolMerged.Id;
                        CbEvents.AddSystemLogEntry(string.Format("Protocol '{0}' merged with new group {1}.",
                                                   row.DutyNr, newTxt), TraceLevel.Info);
                    }

                    AddOrUpdateProtocol(parentProtocolMerged);
                    dbContext.SaveChanges();
                }
            }
            else
            {
                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    foreach (DbProtocolModel row in protocolList)
                    {
                        if (row.Id != parentProtocol.Id)
                        {
                            dbContext.DbProtocolModel.First(f => f.Id == row.Id).ParentId = parentProtocol.Id;
                            CbEvents.AddSystemLogEntry(string.Format("Protocol '{0}' added to group '{1}'.",
                                                 row.DutyNr, parentProtocol.DutyNr), TraceLevel.Info);
                        }
                    }
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Undoes grouping for each listed protocol: a member is detached from its parent, and a
        /// group (one with ChildProtocols) has all its children detached and is deleted itself.
        /// Everything is saved together at the end.
        /// </summary>
        public static void DivideProtocols(List<DbProtocolModel> protocolList)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbProtocolModel protocol in protocolList)
                {
                    // ParentId different from Guid.Empty means the protocol is a member of a
                    // group.
                    if (protocol.ParentId.CompareTo(Guid.Empty) != 0)
                    {
                        dbContext.DbProtocolModel.First(f => f.Id == protocol.Id).ParentId = Guid.Empty;
                    }

                    if (protocol.ChildProtocols.Any())
                    {
                        dbContext.DbProtocolModel.Where(f => f.ParentId == protocol.Id).ToList().ForEach(f => f.ParentId = Guid.Empty);
                        dbContext.DbProtocolModel.Remove(
                               dbContext.DbProtocolModel.FirstOrDefault(
                                   f => f.Id == protocol.Id));
                    }

                    CbEvents.AddSystemLogEntry(string.Format("Protocol group '{0}' devided.",
                                                                 protocol.DutyNr), TraceLevel.Info);
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Releases a user's tally: the user's open row for that serial gets the current time as
        /// removal and last-seen stamp, the user is pointed at the placeholder tally and
        /// IsRespiratoryCarrier is cleared, and everything is saved. The row stays as history. A
        /// locked or nameless user is not updated, because AddOrUpdateUserModel skips such users.
        /// </summary>
        public static void FreeTally(DbUserModel user, string tallyNr)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                var tallyModel = dbContext.DbTallyModel.FirstOrDefault(f => f.SerialNr == tallyNr && f.UserGuid == user.Id && f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp);
                if(tallyModel != null)
                {
                    tallyModel.LastSeen = DateTime.Now;
                    tallyModel.RemoveFromUserTimeStamp = DateTime.Now;
                }

                // The placeholder must exist; otherwise user.Tally is null and reading its Id
                // throws.
                user.Tally = dbContext.DbTallyModel.FirstOrDefault(f => f.Id == Guid.Empty);
                user.TallyId = user.Tally.Id;
                user.IsRespiratoryCarrier = false;
                DbInterface.AddOrUpdateUserModel(user, dbContext);

                dbContext.SaveChanges();

                CbEvents.AddSystemLogEntry(string.Format("Transponder '{0}' removed from user '{1}'.",
                                           tallyNr, user.GetFullUserName()), TraceLevel.Info);
            }
        }

        /// <summary>
        /// True when some user's current tally has this serial; that user is returned through the
        /// out parameter, otherwise it is null.
        /// </summary>
        public static bool CanFreeTally(string tallyNr, out DbUserModel user)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                user = dbContext.DbUserModel.Include(u => u.Tally).Where(f => f.Tally.SerialNr == tallyNr).FirstOrDefault();

                if (user == null)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Lists protocols in which the user took part, paired with the tally serial used, using
        /// only the pre-loaded lists. A protocol counts through an assignment record for this user,
        /// or through the user's tally row whose window covers it. The second way only applies when
        /// no other user has an assignment record in that protocol and the serial appears among its
        /// members, so a protocol can be listed twice.
        /// </summary>
        public static List<KeyValuePair<string, DbProtocolModel>> GetProtocolListWithMember(DbUserModel user, List<DbProtocolModel> protocolList, List<DbTallyModel> dbTallyList, List<DbAssignedTallyModel> dbAssignedTallyList)
        {
            List<KeyValuePair<string, DbProtocolModel>> result = new List<KeyValuePair<string, DbProtocolModel>>();
            foreach (DbProtocolModel protocol in protocolList)
            {
                var assignedTally = dbAssignedTallyList.FirstOrDefault(f => f.ProtocolId == protocol.Id && f.UserId == user.Id);
                if (assignedTally != null)
                {
                    result.Add(new KeyValuePair<string, DbProtocolModel>(assignedTally.TallySerialNr, protocol));
                }

                // A row covers a protocol when it was assigned no later than the start and is
                // either still open or released no earlier than the end: a tally held from the 1st
                // of one month until the 1st of the month after next covers a protocol in between.
                // Only the first such row is checked.
                var tally = dbTallyList.FirstOrDefault(f => f.UserGuid == user.Id && f.AddToUserTimeStamp <= protocol.StartTime &&
                    (f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp || f.RemoveFromUserTimeStamp >= protocol.EndTime));
                
                if (tally != null)
                {
                    if (dbAssignedTallyList.FirstOrDefault(f => f.ProtocolId == protocol.Id && f.UserId != user.Id) == null)
                    {
                        if (protocol.ContainsMember(tally.SerialNr))
                        {
                            result.Add(new KeyValuePair<string, DbProtocolModel>(tally.SerialNr, protocol));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps tally serial to owner name for rows whose window covers the whole range; rows
        /// without an existing owner are left out. Add throws ArgumentException if two covering
        /// rows share a serial.
        /// </summary>
        public static Dictionary<string, string> GetTallyListDuringTimespan(DateTime startTime, DateTime endTime)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                var tallyModel = dbContext.DbTallyModel.Where(f => f.AddToUserTimeStamp <= startTime &&
                    (f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp || f.RemoveFromUserTimeStamp >= endTime));

                foreach (DbTallyModel model in tallyModel)
                {
                    if (model.SerialNr != null)
                    {
                        var user = GetUserById(model.UserGuid);
                        if (user != null)
                        {
                            result.Add(model.SerialNr, user.GetFullUserName());
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds a display name for each tally worn in a protocol. An assignment record's user
        /// comes first; if that user no longer exists, the record is deleted and the name stored in
        /// the protocol is used. Without a record, the owner whose window covers the protocol is
        /// used, and otherwise the stored tally name. The first name found for a serial is kept.
        /// </summary>
        public static Dictionary<string, string> GetTallyNamesFromProtocolSquad(DbProtocolModel protocol)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<DbAssignedTallyModel> listAssignedTally = GetAssignedTallyList();
            List<DbTallyModel> listTally = GetTallyList();
            foreach (DbTeamModel team in protocol.Squad)
            {
                for (int i = 0; i < team.TallyNameList.Count(); i++)
                {
                    var tallySerialNr = team.TallyNrList[i];
                    string tallyName = team.TallyNameList[i];
                    var dbAssignedTally = listAssignedTally.FirstOrDefault(f => f.ProtocolId == protocol.Id && f.TallySerialNr == tallySerialNr);
                    if (dbAssignedTally != null)
                    {
                        DbUserModel dbUser = GetUserById(dbAssignedTally.UserId);
                        if (dbUser != null)
                        {
                            if (!result.ContainsKey(tallySerialNr))
                                result.Add(tallySerialNr, dbUser.GetFullUserName());
                        }
                        else
                        {
                            // This lookup deletes stale assignment records as a side effect, each
                            // in its own context.
                            RemoveAssignedTally(protocol.Id, tallySerialNr);
                            if (!result.ContainsKey(tallySerialNr))
                                result.Add(tallySerialNr, tallyName);
                        }
                    }
                    else
                    {
                        var userModel = listTally.Where(f => f.SerialNr == tallySerialNr && f.AddToUserTimeStamp <= protocol.StartTime &&
                                                                        (f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp || f.RemoveFromUserTimeStamp >= protocol.EndTime)).FirstOrDefault();
                        if (userModel != null)                                
                        {
                            if (!result.ContainsKey(tallySerialNr))
                                result.Add(tallySerialNr, userModel.FullUserName);
                        }
                        else
                        {
                            if (!result.ContainsKey(tallySerialNr))
                                result.Add(tallySerialNr, tallyName);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For every tally worn in the protocol, moves the holder's NextStressDuty to the protocol
        /// end plus the given months, but only forward: an end date on the 10th plus 12 months
        /// gives the 10th twelve months later, and a user already due after that keeps the later
        /// date. 0 months skips the whole update.
        /// </summary>
        public static void CalcUserNextStressDutyDate(DbProtocolModel protocol, int nextStressDutyInMonth)
        {
            if (nextStressDutyInMonth == 0)
            {
                return;
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbTeamModel team in protocol.GetTeamMembers())
                {
                    foreach (string tallySerial in team.TallyNrList)
                    {
                        DbUserModel user = GetUserByTally(tallySerial);
                        if (user != null)
                        {
                            // AddMonths keeps the day where possible and clamps to the month end
                            // otherwise, so the 31st of January plus one month gives the last day
                            // of February.
                            DateTime teamNewDrillDate = protocol.EndTime.AddMonths(nextStressDutyInMonth);
                            //userwerte gleichziehen (neustes Datum wird genommen)
                            if (user.NextStressDuty < teamNewDrillDate)
                            {
                                user.NextStressDuty = teamNewDrillDate;
                                AddOrUpdateUserModel(user, dbContext);
                            }
                        }
                    }
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Same pattern as CalcUserNextStressDutyDate, updating NextBriefing; 0 months skips the
        /// update.
        /// </summary>
        public static void CalcUserNextBriefingDate(DbProtocolModel protocol, int nextBriefingInMonth)
        {
            if (nextBriefingInMonth == 0)
            {
                return;
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbTeamModel team in protocol.GetTeamMembers())
                {
                    foreach (string tallySerial in team.TallyNrList)
                    {
                        DbUserModel user = GetUserByTally(tallySerial);
                        if (user != null)
                        {
                            DateTime teamNewDrillDate = protocol.EndTime.AddMonths(nextBriefingInMonth);
                            //userwerte gleichziehen (neustes Datum wird genommen)
                            if (user.NextBriefing < teamNewDrillDate)
                            {
                                user.NextBriefing = teamNewDrillDate;
                                AddOrUpdateUserModel(user, dbContext);
                            }
                        }
                    }
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Same pattern for NextDrill, but only teams with OnDutyTimeSec above 0 count; 0 months
        /// skips the update.
        /// </summary>
        public static void CalcUserNextDutyDate(DbProtocolModel protocol, int nextDutyMonth)
        {
            if (nextDutyMonth == 0)
            {
                return;
            }

            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                foreach (DbTeamModel team in protocol.GetTeamMembers().Where(f => f.OnDutyTimeSec > 0))
                {
                    foreach (string tallySerial in team.TallyNrList)
                    {
                        DbUserModel user = GetUserByTally(tallySerial);
                        if (user != null)
                        {
                            DateTime teamNewDrillDate = protocol.EndTime.AddMonths(nextDutyMonth);
                            //userwerte gleichziehen (neustes Datum wird genommen)
                            if (user.NextDrill < teamNewDrillDate)
                            {
                                user.NextDrill = teamNewDrillDate;
                                AddOrUpdateUserModel(user, dbContext);
                            }
                        }
                    }
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Upserts the tally by key as given, without any of the checks of AddOrUpdateTally.
        /// </summary>
        public static void MigrateTally(DbTallyModel tally)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                dbContext.DbTallyModel.AddOrUpdate(tally);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Recomputes due dates from past protocols. The look-back window is the largest of the
        /// three month values, so 6, 12 and 24 select protocols of the last 24 months. DRILL and
        /// DUTY push NextDrill by nextDutyMonth for teams with on-duty time, INSTRUCTION pushes
        /// NextBriefing and STRESS_DUTY pushes NextStressDuty; other types are ignored. Dates only
        /// move forward, so protocol order does not matter.
        /// </summary>
        public static void CalculateDutyDates(Guid protocollId, int nextDutyMonth, int nextInstructionMonth, int nextStressDutyMonth)
        {
            using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
            {
                //Take all protocols by applying the sum of next duty months
                int months = nextDutyMonth;
                if (months < nextInstructionMonth)
                    months = nextInstructionMonth;
                if (months < nextStressDutyMonth)
                    months = nextStressDutyMonth;

                // Unlike the single Calc methods, a month value of 0 is not skipped: the due date
                // then becomes the protocol end itself whenever that is later.
                DateTime start = DateTime.Now.AddMonths(months * (-1));
                DateTime end = DateTime.Now;

                IEnumerable<DbProtocolModel> protocols = null;
                // Guid.Empty selects every protocol in the window; any other id selects only that
                // protocol, and only if it lies inside the window.
                if (protocollId == Guid.Empty)
                    protocols = dbContext.DbProtocolModel.Where(f => f.StartTime >= start && f.EndTime <= end);
                else
                    protocols = dbContext.DbProtocolModel.Where(f => f.StartTime >= start && f.EndTime <= end && f.Id == protocollId);

                // GetUserByTally and AddOrUpdateUserModel run queries while this query's results
                // are still being read; on an external server that relies on
                // MultipleActiveResultSets from InitExtDb.
                foreach (DbProtocolModel protocol in protocols)
                {
                    switch ((PROTOCOL_TYPE)protocol.DutyType)
                    {
                        case PROTOCOL_TYPE.DRILL:
                            foreach (DbTeamModel team in protocol.GetTeamMembers().Where(f => f.OnDutyTimeSec > 0))
                            {
                                foreach (string tallySerial in team.TallyNrList)
                                {
                                    DbUserModel user = GetUserByTally(tallySerial);
                                    if (user != null)
                                    {
                                        DateTime teamNewDrillDate = protocol.EndTime.AddMonths(nextDutyMonth);
                                        //userwerte gleichziehen (neustes Datum wird genommen)
                                        if (user.NextDrill < teamNewDrillDate)
                                        {
                                            user.NextDrill = teamNewDrillDate;
                                            AddOrUpdateUserModel(user, dbContext);
                                        }
                                    }
                                }
                            }
                            break;
                        case PROTOCOL_TYPE.DUTY:
                            foreach (DbTeamModel team in protocol.GetTeamMembers().Where(f => f.OnDutyTimeSec > 0))
                            {
                                foreach (string tallySerial in team.TallyNrList)
                                {
                                    DbUserModel user = GetUserByTally(tallySerial);
                                    if (user != null)
                                    {
                                        DateTime teamNewDrillDate = protocol.EndTime.AddMonths(nextDutyMonth);
                                        //userwerte gleichziehen (neustes Datum wird genommen)
                                        if (user.NextDrill < teamNewDrillDate)
                                        {
                                            user.NextDrill = teamNewDrillDate;
                                            AddOrUpdateUserModel(user, dbContext);
                                        }
                                    }
                                }
                            }
                            break;
                        case PROTOCOL_TYPE.INSTRUCTION:
                            foreach (DbTeamModel team in protocol.GetTeamMembers())
                            {
                                foreach (string tallySerial in team.TallyNrList)
                                {
                                    DbUserModel user = GetUserByTally(tallySerial);
                                    if (user != null)
                                    {
                                        DateTime teamNewStressDutyDate = protocol.EndTime.AddMonths(nextInstructionMonth);
                                        //userwerte gleichziehen (neustes Datum wird genommen)
                                        if (user.NextBriefing < teamNewStressDutyDate)
                                        {
                                            user.NextBriefing = teamNewStressDutyDate;
                                            AddOrUpdateUserModel(user, dbContext);
                                        }
                                    }
                                }
                            }
                            break;
                        case PROTOCOL_TYPE.STRESS_DUTY:
                            foreach (DbTeamModel team in protocol.GetTeamMembers())
                            {
                                foreach (string tallySerial in team.TallyNrList)
                                {
                                    DbUserModel user = GetUserByTally(tallySerial);
                                    if (user != null)
                                    {
                                        DateTime teamNewStressDutyDate = protocol.EndTime.AddMonths(nextStressDutyMonth);
                                        //userwerte gleichziehen (neustes Datum wird genommen)
                                        if (user.NextStressDuty < teamNewStressDutyDate)
                                        {
                                            user.NextStressDuty = teamNewStressDutyDate;
                                            AddOrUpdateUserModel(user, dbContext);
                                        }
                                    }
                                }
                            }
                            break;
                    }


                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Must run before any other method. It picks the backend, creates and seeds the database
        /// on first use, empties __MigrationHistory and compares the stored version with
        /// DatabaseVersion. A newer database aborts with NotSupportedException and INIT_FAILED; an
        /// older one is upgraded after confirmation in UpdateDatabaseWindow and returns RESTART,
        /// while declining or a failed upgrade returns INIT_FAILED. Only an up-to-date database
        /// sets IsInitDatabase and returns INIT_COMPLETED.
        /// </summary>
        public static DB_INIT_STATUS Init_DbInterface()
        {
            try
            {
                if (Config.GetValue(CONFIG.SQL_USE_EXT_SERVER) == "True")
                    _connectionString = InitExtDb();
                else
                    _connectionString = InitLocalDb();

                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    // CreateIfNotExists returns true only when it created the database, so seeding
                    // happens once per database.
                    if (dbContext.Database.CreateIfNotExists())
                    {
                        CbEvents.AddSystemLogEntry(string.Format("Initialize local sql database. (Name:{0}, Version:{1})", GetConnectionStringForLog(), DatabaseVersion), TraceLevel.Info);
                        InitDbModels(dbContext);
                    }
                }

                ExecuteSQLCommand("DELETE FROM __MigrationHistory"); //exist only in migriation and if db was created (don`t need it and blocks db creation)

                using (CheckBoxDb dbContext = new CheckBoxDb(_connectionString))
                {
                    // Highest stored version: ascending order, then the last entry.
                    _actualDbVersion = GetDbInfos(dbContext).OrderBy(f => f.Version).LastOrDefault().Version;

                    // A database written by a newer build is refused rather than opened with an
                    // older schema.
                    if (_actualDbVersion > DatabaseVersion)
                    {
                        throw new NotSupportedException(
                            CbLanguage.CbLanguage.GetText("ErrorNotCompatibleWithDb"));
                    }
                    if (_actualDbVersion < DatabaseVersion)
                    {
                        if (new UpdateDatabaseWindow().ShowDialog().GetValueOrDefault() == true)
                        {
                            CbEvents.AddSystemLogEntry(string.Format("Update database from V:{0} to V:{1} ",
                                                                     _actualDbVersion, DatabaseVersion), TraceLevel.Info);
                            try
                            {
                                // The upgrade runs with full visibility and admin level, so step 1
                                // reads unmasked users through GetUserList and writes them back
                                // unchanged. Both values are set to NONE once UpdateDatabase
                                // returns.
                                Context.RuntimeContext.Authorization.DispUserData = DISP_USERDATA.ALL;
                                Context.RuntimeContext.Authorization.Userlevel = USERLEVEL.ADMIN;
                                UpdateDatabase(_actualDbVersion, DatabaseVersion, dbContext);
                                Context.RuntimeContext.Authorization.DispUserData = DISP_USERDATA.NONE;
                                Context.RuntimeContext.Authorization.Userlevel = USERLEVEL.NONE;
                                // IsInitDatabase stays false on this path; the caller gets RESTART
                                // instead of INIT_COMPLETED.
                                return DB_INIT_STATUS.RESTART;
                            }
                            catch (Exception ex)
                            {
                                // The full exception text is shown in a message box with only an
                                // OK button; confirming it returns INIT_FAILED.
                                if (System.Windows.Forms.MessageBox.Show(ex.ToString(), string.Empty, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.OK)
                                {
                                    return DB_INIT_STATUS.INIT_FAILED;
                                }
                            }
                        }
                        else
                            return DB_INIT_STATUS.INIT_FAILED;
                    }
                }

                IsInitDatabase = true;
                return DB_INIT_STATUS.INIT_COMPLETED;
            }
            catch (Exception ex)
            {
                // Any other failure, including the version check and the seeding, is shown to the
                // user and reported as INIT_FAILED.
                ErrorHandler.ShowException(ex);
                return DB_INIT_STATUS.INIT_FAILED;
            }

        }

        #endregion

    }
}
