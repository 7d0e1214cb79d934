/*
 * Reads the tables of an older Access database through Jet OLE DB into one DataSet and writes
 * their rows to the current database through DbInterface as organisations, CheckBoxes, tallies,
 * users and protocols. Migrate is the only entry point. It loads the tables, requires SYSINFOWERTE
 * to hold exactly DB-Version 1.97.0.1030, and may clear the target. It then runs the step methods
 * in an order where each later step reads lists or target rows filled by an earlier one. Progress
 * reaches the caller through a status callback kept in a static field, and the public cancelFlag
 * stops a step after its current row.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvteNex;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Every member is static, so each call to Migrate overwrites ShowStatus and resets cancelFlag;
    /// any runs that overlap would share both.
    /// </summary>
    public class MigrationManager
    {
        /// <summary>
        /// Receives the table-loading and connection messages; load failures inside Migrate are
        /// reported only here.
        /// </summary>
        private static readonly ILog log =
            LogManager.GetLogger(typeof(MigrationManager));

        /// <summary>
        /// Checked after every processed row in each step and after each step in Migrate; setting
        /// it to true ends the run without sending that step's Completed status. Migrate resets it
        /// to false at its start, so a value set before the call has no effect.
        /// </summary>
        public static bool cancelFlag = false;

        /// <summary>
        /// Required tables, loaded in this order inside one try block; the first failure stops
        /// loading the rest, and the first later lookup of a table that is not loaded throws into
        /// Migrate's outer catch.
        /// </summary>
        private static string[] _cTablesToLoad =
        {"SYSINFOWERTE",
        "adrPersonen",
        "chkBox",
        "chkEinsatz",
        "chkEinsatzTrupp",
        "chkFeuerwehr",
        "chkProtokollPersonen",
        "chkProtokollTrupp",
        "chkTally",
        "chkAbbruchgrund",
        "chkAbbruchgrundZusatz",
        "chkAdresse"
        };

        /// <summary>
        /// Optional tables; each loads in its own try, and a failure is only logged at Info level
        /// and leaves that table out of the DataSet.
        /// </summary>
        private static string[] _cTablesWouldBeNice = { "hisBoxImportDaten" };

        /// <summary>
        /// Delegate type whose signature matches Migrate.
        /// </summary>
        public delegate void MigrateDelegate(string filename, Action<string, string> showStatus);

        /// <summary>
        /// Progress callback taking a category and a message; Migrate sets it before any step runs,
        /// and every step method calls it.
        /// </summary>
        private static Action<string, string> ShowStatus;

        /// <summary>
        /// Fills a DataTable with every row and column of the named table. The DataTable gets the
        /// table's name, which is what the step methods later index with ds.Tables[name]. The name
        /// is concatenated into the SQL, and only the fixed names from the two arrays above are
        /// passed in.
        /// </summary>
        private static DataTable LoadTable(string table, OleDbConnection con)
        {
            log.InfoFormat("Loading table {0}", table);
            var dtTable = new DataTable(table);
            var cmd = new OleDbCommand(@"SELECT * FROM  " + table,
                                           con);
            var adapter = new OleDbDataAdapter(cmd);
            adapter.Fill(dtTable);
            log.InfoFormat("Loaded table {0} containing {1} rows", table, dtTable.Rows.Count);
            return dtTable;
        }

        /// <summary>
        /// Resolves the path against the current working directory and returns null when the file
        /// is absent. Otherwise it returns a Jet 4.0 connection that is already open and is owned
        /// by the caller. Share Deny None lets other processes keep the file open while it is read.
        /// </summary>
        private static OleDbConnection GetConnection(string filename)
        {
            log.InfoFormat("Connecting to DB {0}", filename);
            filename = Path.GetFullPath(filename);
            log.Info(string.Format("Connecting to DB {0}", filename));
            if (!File.Exists(filename))
            {
                log.ErrorFormat("File {0} does not exist.", filename);
                // A null result makes the first LoadTable call throw, and the loading try in
                // Migrate only logs that.
                return null;
            }

            var connectionString =
                "Provider=Microsoft.Jet.OLEDB.4.0; " +
                "Persist Security Info=False; Mode= Share Deny None; " +
                "Data Source=" + filename + ";Jet OLEDB:Database Password=<DATABASE_PASSWORD>;";

            var connection = new OleDbConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Any exception from the version check or a step is caught at the end and passed to
        /// ErrorHandler.ShowException; rows already written by earlier steps stay in the target.
        /// </summary>
        public static void Migrate(string filename, Action<string, string> showStatus)
        {
            ShowStatus = showStatus;
            // The lists carry migrated models between steps: checkBoxList and tallyList are filled
            // first and read later, and MigrateUsers fills userList for MigrateProtocolls.
            var userList = new System.Collections.Generic.List<DbUserModel>();
            var tallyList = new System.Collections.Generic.List<DbTallyModel>();
            var protocolList = new System.Collections.Generic.List<DbProtocolModel>();
            var checkBoxList = new System.Collections.Generic.List<DbCheckBoxModel>();
            cancelFlag = false;
            try
            {
                // Load the old tables
                var ds = new DataSet();

                // Load errors are only logged here; the code goes on, and the first access to a
                // missing table throws into the outer catch.
                try
                {
                    var con = GetConnection(filename);
                    foreach (var fileInfo in _cTablesToLoad)
                    {
                        ds.Tables.Add(LoadTable(fileInfo, con));
                    }
                    foreach (var fileInfo in _cTablesWouldBeNice)
                    {
                        try
                        {
                            ds.Tables.Add(LoadTable(fileInfo, con));
                        }
                        catch (Exception ex)
                        {
                            log.Info("Could not load " + fileInfo, ex);
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }

                // The DB-Version row of SYSINFOWERTE gates the import; without it the run ends
                // with a message and nothing is written.
                var VersionRow = ds.Tables["SYSINFOWERTE"].Select("Element = 'DB-Version'", "").FirstOrDefault();

                if (VersionRow == null)
                {
                    MessageBox.Show("Veraltete Datenbankversion!\r\n Bitte aktualisieren Sie zuerst die Einsatzverwaltung.");
                    return;
                }

                // TWERT is read as a string and its first character is dropped before parsing it
                // as a Version. An empty or NULL TWERT yields an empty string, on which Remove
                // throws into the outer catch.
                var szDBVersion = ((string)GetDbValue(VersionRow["TWERT"], typeof(string))).Remove(0, 1);

                // Only an exact match with 1.97.0.1030 passes, and older and newer versions get
                // the same message. Version compares all four parts, so a three-part value such as
                // 1.97.0 has Revision -1 and is rejected.
                if (new Version(szDBVersion).CompareTo(new Version(1, 97, 0, 1030)) != 0)
                {
                    MessageBox.Show("Veraltete Datenbankversion!\r\n Bitte aktualisieren Sie zuerst die Einsatzverwaltung.");
                    return;
                }

                // Yes calls DbInterface.ClearDatabase before importing; any other answer imports
                // on top of what the target already holds.
                if (MessageBox.Show("Soll die bestehende Datenbank vor dem Import gelöscht werden?", "Date Import", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3) == System.Windows.Forms.DialogResult.Yes)
                {   // Delete all tables in target database
                    DbInterface.ClearDatabase();
                }

                // Do the migration
                MigrateOrganisation(ds);
                if (cancelFlag) return;

                // The steps must keep this order. Users look up organisations by name in the
                // target, and protocols take CheckBox names from checkBoxList. Users link tallies
                // from tallyList, and protocols resolve leader and protocolist names from
                // userList.
                MigrateCheckBox(ds, checkBoxList);
                if (cancelFlag) return;

                MigrateTallies(ds,tallyList);
                if (cancelFlag) return;

                MigrateUsers(ds, tallyList, userList);
                if (cancelFlag) return;

                MigrateProtocolls(ds, userList, checkBoxList);
            }
            catch (Exception exception)
            {
                ErrorHandler.ShowException(exception);
            }
        }


        /// <summary>
        /// Migrates Checkboxen
        /// </summary>
        private static void MigrateCheckBox(DataSet ds, System.Collections.Generic.List<DbCheckBoxModel> checkBoxList)
        {
            // Rows are processed in ascending serial number order; each gets a new Guid and is
            // written at once, so a cancel leaves the CheckBoxes written so far in the target.
            var checkboxRows = ds.Tables["chkBox"].Select("", "BoxSeriennummer ASC");
            int Index = 1;

            foreach (DataRow row in checkboxRows)
            {
                var dbCheckBox = new DbCheckBoxModel();

                dbCheckBox.Id = Guid.NewGuid();

                // A NULL or unreadable cell becomes 0, an empty string or 1900-01-01 through
                // GetDbValue instead of failing the row.
                dbCheckBox.SerialNr = (int)GetDbValue(row["BoxSeriennummer"], typeof(int));
                dbCheckBox.FwVersion = (String)GetDbValue(row["FirmwareVersion"], typeof(String));
                dbCheckBox.Name = (String)GetDbValue(row["Bezeichnung"], typeof(String));
                dbCheckBox.LastConnect = (DateTime)GetDbValue(row["LetztesUpdateDatum"], typeof(DateTime));
                dbCheckBox.LastDutyNr = (int)GetDbValue(row["LetzteUebertrageneEinsatznummer"], typeof(int));

                DbInterface.AddCheckBox(dbCheckBox, false);

                // MigrateProtocolls later takes the first entry with a matching SerialNr to set a
                // protocol's CheckBoxName.
                checkBoxList.Add(dbCheckBox);

                ShowStatus("CheckBoxen", $"{Index} von {checkboxRows.Count()} verarbeitet");
                Index++;
                if (cancelFlag)
                {
                    return;
                }
            }
            ShowStatus("CheckBoxenCompleted", String.Empty);
        }

        /// <summary>
        /// Migrates protocolls
        /// </summary>
        private static void MigrateProtocolls(DataSet ds, System.Collections.Generic.List<DbUserModel> userList, 
                                              System.Collections.Generic.List<DbCheckBoxModel> checkBoxList)
        {
            // Groups the inserted protocols by DutyNr, so that protocols sharing an EinsatzNummer
            // can be merged after all rows are inserted.
            var mergeDictionary = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DbProtocolModel>>();

            // Protocols are built in ascending ID order of chkEinsatz, which is also the order
            // inside each merge group.
            var protocolRows = ds.Tables["chkEinsatz"].Select("", "ID ASC");
            int Index = 1;

            foreach (DataRow row in protocolRows)
            {
                var newProtocoll = new DbProtocolModel();
                newProtocoll.Id = Guid.NewGuid();
                
                newProtocoll.DutyNr = (String)GetDbValue(row["EinsatzNummer"], typeof(String));
                newProtocoll.SerialNr = (int)GetDbValue(row["boxSeriennummer"], typeof(int));

                // find the checkbox for the protocoll
                var newCheckbox = checkBoxList.FirstOrDefault((f) => f.SerialNr == newProtocoll.SerialNr);
                // Without a CheckBox of the same serial number, the protocol keeps no
                // CheckBoxName.
                if (newCheckbox != null)
                {
                    newProtocoll.CheckBoxName = newCheckbox.Name;
                }

                var date = (DateTime)GetDbValue(row["EinsatzDatum"], typeof(DateTime));
                var startTime = (DateTime)GetDbValue(row["EinsatzBeginn"], typeof(DateTime));
                var endTime = (DateTime)GetDbValue(row["EinsatzEnde"], typeof(DateTime));

                // Access keeps a time of day as a date on 1899-12-30, the OLE Automation day zero,
                // so subtracting that date leaves only the time span, which is added to
                // EinsatzDatum. Example: EinsatzBeginn 1899-12-30 14:30 gives a span of 14:30, so
                // StartTime becomes the EinsatzDatum day at 14:30. An unreadable time falls back
                // to 1900-01-01 and so adds two days.
                TimeSpan dateEinsatzBeginn = startTime.Subtract(new DateTime(1899, 12, 30));
                TimeSpan dateEinsatzEnde = endTime.Subtract(new DateTime(1899, 12, 30));

                newProtocoll.StartTime = date.Add(dateEinsatzBeginn);
                newProtocoll.EndTime = date.Add(dateEinsatzEnde);
                newProtocoll.Description = (String)GetDbValue(row["Einsatzbeschreibung"], typeof(String));

                // find the adress for the duty
                int AdressCode = (int)GetDbValue(row["AdressCode"], typeof(int));

                // The first chkAdresse row with the same AdressCode supplies the duty name and
                // address; with no such row these fields stay unset.
                DataRow AdressRow = ds.Tables["chkAdresse"].Select(
                    $"AdressCode = {AdressCode}").FirstOrDefault();
                if (AdressRow != null)
                {
                    newProtocoll.Duty = (String)GetDbValue(AdressRow["EinsatzName"], typeof(String));
                    newProtocoll.PLZ = (String)GetDbValue(AdressRow["EinsatzPLZ"], typeof(String));
                    newProtocoll.City = (String)GetDbValue(AdressRow["EinsatzOrt"], typeof(String));
                    newProtocoll.Street = (String)GetDbValue(AdressRow["EinsatzStrasse"], typeof(String));
                    newProtocoll.StreetNr = (String)GetDbValue(AdressRow["EinsatzHausnummer"], typeof(String));
                }

                // find cancellation
                var cancelId = (int)GetDbValue(row["Abbruchgrund"], typeof(int));
                // Abbruchgrund 1 means the duty was not cancelled; every other id is looked up in
                // chkAbbruchgrund for its text, which stays unset when no row matches.
                if (cancelId == 1)
                {
                    newProtocoll.IsCanceled = false;
                }
                else
                {
                    newProtocoll.IsCanceled = true;

                    DataRow cancelRow = ds.Tables["chkAbbruchgrund"].Select(
                       $"Id='{cancelId}'").FirstOrDefault();

                    if (cancelRow != null)
                    {
                        newProtocoll.CancelText = (String)GetDbValue(cancelRow["abbruchgrund"], typeof(String));
                    }
                }

                // squad leader
                DataRow userRow;
                // Einsatzleiter holds an AdressNummer of adrPersonen. That person's AdrName2 and
                // AdrName are matched against FirstName and LastName of the migrated users, and
                // the first user with both names supplies the full name.
                var squadLeaderId = (int)GetDbValue(row["Einsatzleiter"], typeof(int));
                userRow = ds.Tables["adrPersonen"].Select($"AdressNummer='{squadLeaderId}'").FirstOrDefault();
                if (userRow != null)
                {
                    DbUserModel user = userList.FirstOrDefault((f) => (f.FirstName == ((String)GetDbValue(userRow["AdrName2"], typeof(String))) && f.LastName == ((String)GetDbValue(userRow["AdrName"], typeof(String)))));
                    newProtocoll.SquadLeader = user.GetFullUserName();
                }

                // protocollist
                var protocolIstId = (int)GetDbValue(row["Protokollfuehrer"], typeof(int));
                 // Same lookup as for the squad leader, using the Protokollfuehrer id.
                 userRow = ds.Tables["adrPersonen"].Select($"AdressNummer='{protocolIstId}'").FirstOrDefault();
                if (userRow != null)
                {
                    DbUserModel user = userList.FirstOrDefault((f) => (f.FirstName == ((String)GetDbValue(userRow["AdrName2"], typeof(String))) && f.LastName == ((String)GetDbValue(userRow["AdrName"], typeof(String)))));
                    newProtocoll.Protocolist = user.GetFullUserName();
                }

                // Exercise or real deployment
                Int32 dutyType = (Int32)GetDbValue(row["uebung"], typeof(int));
                // uebung 0 becomes DutyType 1 and every other value DutyType 2; an unreadable
                // uebung reads as 0 and so gives 1.
                if (dutyType == 0)
                {
                    newProtocoll.DutyType = 1;
                }
                else
                {
                    newProtocoll.DutyType = 2;
                }

                // squad
                foreach(var squadRow in ds.Tables["chkEinsatzTrupp"].Select($"ChkEinsatzNummer='{((int)GetDbValue(row["chkEinsatznummer"], typeof(int)))}' AND boxSeriennummer={newProtocoll.SerialNr}"))
                {
                    // Each chkEinsatzTrupp row with this protocol's chkEinsatznummer and box
                    // serial becomes one team; ProtocolId ties it to the new protocol's Guid.
                    var newSquad = new DbTeamModel();
                    newSquad.ProtocolId = newProtocoll.Id;
                    newSquad.DutyTime = (int)GetDbValue(squadRow["Einsatzzeitintervall"], typeof(int));
                    newSquad.Pressure = (int)GetDbValue(squadRow["Ausgangsdruck"], typeof(int));
                    newSquad.OnDutyTimeSec = (int)GetDbValue(squadRow["SumEinsatzZeit"], typeof(int));
                    newSquad.StandByTimeSec = (int)GetDbValue(squadRow["SumBereitschaftsZeit"], typeof(int));
                    newSquad.TeamNr = (int)GetDbValue(squadRow["truppNr"], typeof(int));

                    var teamType = (string)GetDbValue(squadRow["truppart"], typeof(string));
                    // Team letters map to numeric TeamType values: C to 2, L to 3, N to 0 and S to
                    // 1; any other letter leaves TeamType as the model sets it.
                    switch (teamType)
                    {
                        case "C":
                            newSquad.TeamType = 2;
                            break;
                        case "L":
                            newSquad.TeamType = 3;
                            break;
                        case "N":
                            newSquad.TeamType = 0;
                            break;
                        case "S":
                            newSquad.TeamType = 1;
                            break;
                    }

                    // Tallies
                    var NoTallies = (int)GetDbValue(squadRow["anzPersonenImTrupp"], typeof(int));

                    // anzPersonenImTrupp says how many numbered person columns to read. For index
                    // 3 the name comes from Personn03 and the tally from person03. The tally
                    // number is turned into hex by GetTallySerialNr so that it matches the
                    // SerialNr of the migrated tallies. A count of 0 or less adds no members.
                    for (int talliesIndex = 1; talliesIndex <= NoTallies; talliesIndex++)
                    {
                        newSquad.TallyNameList.Add((String)GetDbValue(squadRow[$"Personn0{talliesIndex}"], typeof(String)));
                        newSquad.TallyNrList.Add(GetTallySerialNr((int)GetDbValue(squadRow[$"person0{talliesIndex}"], typeof(int))));
                    }
 
                    // Actions
                    string cSelectString = $"ChkEinsatzNummer='{GetDbValue(squadRow["chkEinsatznummer"], typeof(int))}'";
                    cSelectString += $" AND boxSeriennummer = '{GetDbValue(squadRow["boxSeriennummer"], typeof(string))}'";
                    cSelectString += $" AND truppNr = '{newSquad.TeamNr}'";

                    // A team's action rows are those with the same ChkEinsatzNummer, box serial
                    // and truppNr, taken in ascending ID order; Index numbers them from 0 in that
                    // order.
                    var actionRows = ds.Tables["chkProtokollTrupp"].Select(cSelectString, "ID ASC");

                    var index = 0;
                    foreach (var actionRow in actionRows)
                    {
                        var newAction = new DbActionModel();
                        newAction.TeamId = newSquad.Id;
                        newAction.Index = index++;
                        
                        var actionDate = (DateTime)GetDbValue(actionRow["protokollDatum"], typeof(DateTime));
                        var actionTime = (DateTime)GetDbValue(actionRow["protokollZeit"], typeof(DateTime));

                        var actionEndTime = (DateTime)GetDbValue(actionRow["protokollZeitEnde"], typeof(DateTime));

                        // Recovers the time of day the same way as the protocol times:
                        // protokollZeit minus 1899-12-30 is added to protokollDatum.
                        TimeSpan actionDateLogStart = actionTime.Subtract(new DateTime(1899, 12, 30));

                        newAction.Time = actionDate.Add(actionDateLogStart);

                        var sortKey = (int)GetDbValue(actionRow["protokollIdent"], typeof(int));
                        // protokollIdent codes 1, 2, 4, 5, 6, 8, 10 and 11 carry over as the same
                        // Action number. Code 3 is split by protokollAlarm: "1" to "4" give Info 1
                        // with InfoValue 129 to 132, "R" gives Info 3, and anything else gives
                        // Action 3. Codes 7 and 15 store DruckRest as InfoValue with Info 2 or 7.
                        // Code 1500 sets Action 1 with Info 5 and DruckRest.
                        switch (sortKey)
                        {
                            case 1: newAction.Action = 1; break;
                            case 2: newAction.Action = 2; break;
                            case 3:
                                var alarm = (string)GetDbValue(actionRow["protokollAlarm"], typeof(string));
                                switch (alarm)
                                {
                                    case "1": newAction.Info = 1; newAction.InfoValue = 129; break;
                                    case "2": newAction.Info = 1; newAction.InfoValue = 130; break;
                                    case "3": newAction.Info = 1; newAction.InfoValue = 131; break;
                                    case "4": newAction.Info = 1; newAction.InfoValue = 132; break;
                                    case "R": newAction.Info = 3; break;
                                    default:
                                        newAction.Action = 3; break;
                                }
                                break;
                            case 4: newAction.Action = 4; break;
                            case 5: newAction.Action = 5; break;
                            case 6: newAction.Action = 6; break;
                            case 7:
                                newAction.Info = 2;
                                newAction.InfoValue = (int)GetDbValue(actionRow["DruckRest"], typeof(int));
                                break;
                            case 8: newAction.Action = 8; break;
                            case 10: newAction.Action = 10; break;
                            case 11: newAction.Action = 11; break;
                            case 15:
                                newAction.Info = 7;
                                newAction.InfoValue = (int)GetDbValue(actionRow["DruckRest"], typeof(int));
                                break;
                            case 1500:
                                newAction.Action = 1;
                                newAction.Info = 5;
                                newAction.InfoValue = (int)GetDbValue(actionRow["DruckRest"], typeof(int));
                                break;
                            // Any other code still adds the action, with only TeamId, Index and
                            // Time set.
                            default: // 9,12,13,14,1000, 1001
                                break;
                        }
                        newSquad.Actions.Add(newAction);
                    }

                    newProtocoll.Squad.Add(newSquad);
                }

                // Insert the new protocol
                DbInterface.InsertProtocol(newProtocoll, true);

                // Now find protocols to merge
                if (mergeDictionary.ContainsKey(newProtocoll.DutyNr))
                {
                    // A protocol is inserted before it is grouped, so merging works on protocols
                    // already in the target. All protocols whose EinsatzNummer is empty or NULL
                    // share the empty-string key and land in one group.
                    mergeDictionary[newProtocoll.DutyNr].Add(newProtocoll);
                }
                else
                {
                    mergeDictionary.Add(newProtocoll.DutyNr, new System.Collections.Generic.List<DbProtocolModel>() { newProtocoll });
                }

                ShowStatus("Protokolle", $"{Index} von {protocolRows.Count()} verarbeitet");
                Index++;
                // Cancelling here returns before the merge pass, so the protocols inserted so far
                // stay unmerged.
                if (cancelFlag)
                {
                    return;
                }
            }

            // merge where nessesary
            foreach (var item in mergeDictionary)
            {
                // only if more than one protocol matches
                if(item.Value.Count() > 1)
                {
                    // Each group of two or more protocols with the same DutyNr is passed whole to
                    // MergeProtocols; single protocols stay as inserted.
                    DbInterface.MergeProtocols(item.Value);
                }
            }

            ShowStatus("ProtokolleCompleted", String.Empty);
        }

        #region migration-functions

        /// <summary>
        /// Migrates all organisations
        /// </summary>
        private static void MigrateOrganisation(DataSet ds)
        {
            // Organisations are added in ascending Feuerwehrnummer order, each with a new Guid.
            var organisationRows = ds.Tables["chkFeuerwehr"].Select("", "Feuerwehrnummer ASC");
            int Index = 1;
            foreach(DataRow row in organisationRows)
            {
                var dbOrganisation = new DbOrganisationModel();
                dbOrganisation.Id = Guid.NewGuid();
                // set the name
                dbOrganisation.Name = (String)GetDbValue(row["FeuerwehrBezeichnung"], typeof(String));
                // check if this is not the organisation (KEINE) which is the default organisation
                if (!dbOrganisation.Name.Contains("(KEINE)"))
                { 
                    // save the Organisation
                    DbInterface.AddOrganisation(dbOrganisation);
                }
                // Rows whose name contains (KEINE) are not written but are still counted, so the
                // progress total equals the row count.
                ShowStatus("Organisation", $"{Index} von {organisationRows.Count()} verarbeitet");
                Index++;
                if (cancelFlag)
                {
                    return;
                }
            }
            ShowStatus("OrganisationCompleted", String.Empty);
        }

        /// <summary>
        /// Migrates Tallies
        /// </summary>
        private static void MigrateTallies(DataSet ds, System.Collections.Generic.List<DbTallyModel> tallyList)
        {
            // Rows are read newest progDatum first, so when several rows share a serial number the
            // one programmed last is kept.
            var tallyRows = ds.Tables["chkTally"].Select("", "progDatum DESC");
            int Index = 1;
            var newTallyMatrix = new System.Collections.Generic.Dictionary<string, DbTallyModel>();
            foreach (DataRow row in tallyRows)
            {
                var dbTally = new DbTallyModel();
                dbTally.Id = Guid.NewGuid();
                dbTally.UserGuid = Guid.Empty;  // The driver got to link them

                dbTally.Name = (String)GetDbValue(row["Person"], typeof(String));
                // The int TallySNr becomes at least four uppercase hex digits, and that string is
                // the key for detecting duplicates.
                dbTally.SerialNr = GetTallySerialNr((int)GetDbValue(row["TallySNr"], typeof(int)));
                dbTally.AddToUserTimeStamp = (DateTime)GetDbValue(row["progDatum"], typeof(DateTime));

                // check for duplicates (due to bad pressure Plate Checks)
                if(!newTallyMatrix.ContainsKey(dbTally.SerialNr))
                {
                    // Example: two rows with TallySNr 255 both give "00FF"; the one with the later
                    // progDatum comes first and is kept, and the other is dropped.
                    newTallyMatrix.Add(dbTally.SerialNr, dbTally);
                }
            }

            // Only the de-duplicated tallies are written and added to tallyList, and the progress
            // total is their count, not the row count. UserGuid stays empty until MigrateUsers
            // links a user.
            foreach (KeyValuePair<string,DbTallyModel> tally in newTallyMatrix)
            {
                tallyList.Add(tally.Value);

                ShowStatus("Tallies", $"{Index} von {newTallyMatrix.Count()} verarbeitet");
                DbInterface.MigrateTally(tally.Value);
                Index++;
                if (cancelFlag)
                {
                    return;
                }
            }
            ShowStatus("TalliesCompleted", String.Empty);
        }
        /// <summary>
        /// Migrates all users
        /// </summary>
        private static void MigrateUsers(DataSet ds, System.Collections.Generic.List<DbTallyModel> tallyList, System.Collections.Generic.List<DbUserModel> userList)
        {
            // Users are processed in ascending ID order of adrPersonen.
            var userRows = ds.Tables["adrPersonen"].Select("", "ID ASC");
            int Index = 1;
            foreach (DataRow row in userRows)
            {
                var dbUser = new DbUserModel();

                dbUser.BOS = (String)GetDbValue(row["BOSNummer"], typeof(String));
                dbUser.CanLogin = false;
                dbUser.City = (String)GetDbValue(row["Ort"], typeof(String));
                dbUser.Department = (String)GetDbValue(row["AdrAbteilung"], typeof(String));
                dbUser.DrivingLicence = (String)GetDbValue(row["Fuehrerschein"], typeof(String));
                dbUser.DutyNr = (String)GetDbValue(row["Dienstnummer"], typeof(String));
                dbUser.Email = (String)GetDbValue(row["eMail"], typeof(String));
                dbUser.LastName = (String)GetDbValue(row["AdrName"], typeof(String));
                dbUser.GeoInformation = (String)GetDbValue(row["geoStruktur"], typeof(String));
                dbUser.Grade = (String)GetDbValue(row["Dienstgrad"], typeof(String));
                dbUser.Guard = (String)GetDbValue(row["Wache"], typeof(String));
                dbUser.Insurance = (String)GetDbValue(row["Versicherung"], typeof(String));
                dbUser.InsuranceNr = (String)GetDbValue(row["Versicherungsnummer"], typeof(String));
                dbUser.FirstName = (String)GetDbValue(row["AdrName2"], typeof(String));
                dbUser.LDKZ = (String)GetDbValue(row["LDKZ"], typeof(String));
                // Briefing and drill dates have no source column and get 1900-01-01, the same
                // value GetDbValue returns for unreadable dates.
                dbUser.NextBriefing = new DateTime(1900, 01, 01);
                dbUser.LastBriefing = new DateTime(1900, 01, 01);
                dbUser.NextDrill = new DateTime(1900, 01, 01);
                dbUser.LastDrill = new DateTime(1900, 01, 01);
                dbUser.NextExploration = (DateTime)GetDbValue(row["spaetestensNaechsteUntersuchung"], typeof(DateTime));
                dbUser.LastExploration = (DateTime)GetDbValue(row["letzteAtemSchutzUntersuchung"], typeof(DateTime));
                dbUser.NextStressDuty = (DateTime)GetDbValue(row["NaechsteAtemSchutzUebung"], typeof(DateTime));
                dbUser.LastStressDuty = (DateTime)GetDbValue(row["letzteAtemSchutzUebung"], typeof(DateTime));
                dbUser.PassNr = (String)GetDbValue(row["FeuerwehrpassNr"], typeof(String));
                dbUser.Phone1 = (String)GetDbValue(row["Tel01"], typeof(String));
                dbUser.Phone2 = (String)GetDbValue(row["Tel02"], typeof(String));
                dbUser.Phone3 = (String)GetDbValue(row["Tel03"], typeof(String));
                dbUser.PLZ = (String)GetDbValue(row["PLZ"], typeof(String));
                dbUser.ProgrIndex = (int)GetDbValue(row["Arigonnummer"], typeof(int));
                dbUser.Role = (String)GetDbValue(row["Funktion"], typeof(String));
                dbUser.SecondName = String.Empty;
                dbUser.Street = (String)GetDbValue(row["Strasse"], typeof(String));
                dbUser.Title = (String)GetDbValue(row["Titel"], typeof(String));


                // assign organisation
                // old model was with feuerwehrnummer -> must assign the proper feuerwehr
                var FeuerwehrNummer = $"Feuerwehrnummer = '{((String)GetDbValue(row["Feuerwehrnummer"], typeof(String)))}'";
                // The person's Feuerwehrnummer is looked up in chkFeuerwehr, and the organisation
                // is then fetched from the target by FeuerwehrBezeichnung, which
                // MigrateOrganisation wrote earlier. A name containing (KEINE) was not written
                // there but is still looked up here.
                DataRow OrganisationRow = ds.Tables["chkFeuerwehr"].Select(FeuerwehrNummer).FirstOrDefault();
                if (OrganisationRow == null)
                {    // no matching organisation found -> assign default
                    // With no matching chkFeuerwehr row, the organisation is looked up under an
                    // empty name.
                    dbUser.Organisation = DbInterface.GetOrganisationByName(String.Empty);
                }
                else 
                {    // proper organisation found
                    dbUser.Organisation = DbInterface.GetOrganisationByName((String)GetDbValue(OrganisationRow["FeuerwehrBezeichnung"], typeof(String)));
                }

                dbUser.IsMale = true;
                dbUser.HasAbility1 = false;
                dbUser.HasAbility2 = false;
                dbUser.Family = String.Empty;

                // create matching tally
                var tallyName = $"{((String)GetDbValue(row["Tallyname"], typeof(String)))}";
                // The tally whose Person name equals the user's Tallyname is linked, taking the
                // first such tally in tallyList. Without a match, Tally, TallyId and
                // IsRespiratoryCarrier are left unset.
                var existingTally = tallyList.FirstOrDefault(f => f.Name == tallyName);
                if (existingTally != null)
                {
                    dbUser.Tally = existingTally;
                    dbUser.TallyId = existingTally.Id;
                    dbUser.IsRespiratoryCarrier = true;
                    // The tally now points back to the user and is passed to MigrateTally a second
                    // time, this time with the user's Id as UserGuid.
                    existingTally.UserGuid = dbUser.Id;
                    DbInterface.MigrateTally(existingTally);
                }


                DbInterface.AddUser(dbUser);

                // MigrateProtocolls reads userList to turn leader and protocolist ids into full
                // names.
                userList.Add(dbUser);

                ShowStatus("Personen", $"{Index} von {userRows.Count()} verarbeitet");
                Index++;
                if (cancelFlag)
                {
                    return;
                }
            }
            ShowStatus("PersonenCompleted", String.Empty);
        }

        #endregion

        #region helper-Functions

        /// <summary>
        /// Formats the number as uppercase hex padded to at least four digits: 255 gives "00FF",
        /// 4660 gives "1234", and 70000 gives "11170" without truncation. Tallies and team members
        /// both go through this, so their serial strings match.
        /// </summary>
        private static string GetTallySerialNr(int dbValue)
        {
            return $"{dbValue:X4}";
        }

        /// <summary>
        /// Converts a raw DataRow cell to the requested type without throwing on bad content. For
        /// int, DBNull or text that does not parse gives 0; for DateTime, a failed parse gives
        /// 1900-01-01. For string, DBNull becomes an empty string because its ToString is empty,
        /// and the literal text NULL also becomes empty. Any other type returns null, so callers
        /// ask only for int, DateTime or string.
        /// </summary>
        private static Object GetDbValue(Object dbValue, Type valueType)
        {
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Int32:
                    {
                        if (dbValue == null)
                        {
                            return 0;
                        }

                        var i = 0;
                        // Parsing goes through ToString, so a fractional cell such as 2.5 fails to
                        // parse and gives 0 instead of being rounded.
                        if (int.TryParse(dbValue.ToString(), out i))
                            return i;
                        else
                            return 0;
                    }

                case TypeCode.DateTime:
                    {
                        if (valueType == null)
                        {
                            return new DateTime(1900, 1, 1);
                        }

                        var i = new DateTime();
                        // ToString and TryParse both use the current culture, so a DateTime cell
                        // parses back to the same value down to the second; DBNull gives an empty
                        // string and so the fallback date.
                        if (DateTime.TryParse(dbValue.ToString(), out i))
                            return i;
                        else
                            return new DateTime(1900, 1, 1);
                    }

                case TypeCode.String:
                    {
                        if (dbValue == null)
                            return string.Empty;
                        var szStringVal = dbValue.ToString();
                        // Only the exact upper-case text NULL counts as empty; other spellings
                        // such as Null stay as text.
                        if (szStringVal != "NULL")
                            return szStringVal;
                        else return string.Empty;
                    }
                default:
                    {
                        return null;
                    }
            }
        }
        #endregion
    }

    // Helper for Table
    internal class DbTableMigrationInfo
    {
        public string TableName { get; set; }

        public string[] Columns { get; set; }

        public string Type { get; set; }

        public string CompletedType { get; set; }

        public string Message { get; set; }
    }

}
