/*
 * Builds List & Label reports from protocol, user, device and tally data, and opens them in the
 * designer or in a print or preview run. Protocol reports start in CreateProtocolReport, which
 * loads settings and the protocol into static fields and turns each team into a row, its actions
 * parsed by GetReportProtocol and one of two parsers chosen by action code. The page callback
 * Protocol_AutoDefineNewPage later reads those same static fields, so they must be filled before
 * the layout is printed or designed. Most entry points queue the List & Label work on the main
 * window's dispatcher and pick a German or English .lst layout under ReportsPath; the generic
 * report instead takes its layout file from a CbxReportMeta. After a designer or print call
 * returns without throwing, LlClosed is raised. Cancel and missing-storage exceptions are
 * swallowed, and other errors go to the error handler wherever a catch covers them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evrilix.Reporting;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.CbLanguage;
using Syvetra.Tools;
using System.IO;
using CheckBox5_1_Workbench.Util;

namespace CheckBox5_1_Workbench.Reports
{
    /// <summary>
    /// All members are static, so the fields below are shared by every report run in the process,
    /// whichever thread or entry point started it.
    /// </summary>
    class PrintReport
    {
        /// <summary>
        /// Raised through OnLlClosed only after Design or Print returns normally; a canceled or
        /// failed run skips it, because the call sits after Design or Print inside the try.
        /// </summary>
        public static event EventHandler LlClosed;
        /// <summary>
        /// Protocol whose header fields the protocol page callback writes into page variables.
        /// CreateProtocolReport overwrites it with a fresh load by Id, so the value set in
        /// EditProtocolReport only serves to pick which Id to load.
        /// </summary>
        private static DbProtocolModel _dbProtocol = null;

        /// <summary>
        /// Rows of the protocol report currently being built, one per team of the parent and child
        /// protocols, handed to the ObjectDataProvider in CreateProtocolReport.
        /// </summary>
        private static List<ReportProtocolModel> _cbProtocolList = null;
        /// <summary>
        /// Application settings read by the page callbacks and the generic reports for the title
        /// and logo file name; several entry points reload it before use.
        /// </summary>
        private static Dictionary<Appsettings, string> _settings = new Dictionary<Appsettings, string>();

        /// <summary>
        /// Matches PreviewDutyListReport so BeginInvoke can start it on a thread-pool thread.
        /// </summary>
        private delegate void PreviewDutyListReportDelegate(List<DbProtocolModel> pList);

        /// <summary>
        /// Matches PreviewUserDutyReport, including the date range and the three filter flags that
        /// are passed on to GetProtocolList.
        /// </summary>
        private delegate void PreviewUserDutyReportDelegate(List<DbUserModel> uList,
            DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll);

        /// <summary>
        /// Matches PrintProtocolReportList for the fire-and-forget start in
        /// PrintProtocolReportListAsync.
        /// </summary>
        private delegate void PrintProtocolReportListDelegate(List<DbProtocolModel> protocolList);

        #region LicenseInfo

        /// <summary>
        /// Assigned to LicensingInfo on every ListLabel created in this class.
        /// </summary>
        private const string LLLicenseInfo = "<LL_LICENSING_INFO>";

        #endregion

        #region Designer

        /// <summary>
        /// Designs the protocol report using sample data. A completed protocol is preferred,
        /// otherwise any protocol is used, and an empty database throws before the designer opens.
        /// </summary>
        public static void EditProtocolReport()
        {
            // .. to design a report we need a protocol with at least one report in it

            _dbProtocol = DbInterface.GetUnloadedProtocolList()
                .FirstOrDefault(f => f.IsCompleted);
            // A null here means no protocol in the list is marked IsCompleted; the fallback then
            // takes the first protocol in list order, whatever its state.
            if (_dbProtocol == null)
            {
                _dbProtocol = DbInterface.GetUnloadedProtocolList()
                    .FirstOrDefault();
            }
            if (_dbProtocol == null)
            {
                // Thrown on the caller's thread before anything is queued, so unlike errors inside
                // the dispatcher action this one reaches the caller.
                throw new Exception("Report designer needs at least one protocol in the database!");
            }

            // List & Label dialogs must run on the UI thread, so the work is queued on the main
            // window's dispatcher. Exceptions thrown there do not reach the caller.
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This try covers CreateProtocolReport as well as the designer, so a failure in
                // the team parsers (a team without actions, an unknown tally serial) is shown
                // through the error handler instead of opening the designer.
                try
                {
                    // The language-specific .lst file is opened from ReportsPath. The German
                    // layout is used only when German is selected.
                    using (ListLabel ll = CreateProtocolReport(_dbProtocol))
                    {
                        // Only a bare file name is chosen here; the full path is built below by
                        // joining ReportsPath, a backslash and this name.
                        string filename = string.Empty;
                        // The layout file follows the selected language separately from
                        // GetLanguage, which sets only the List & Label UI language; both use DE
                        // as the only German case.
                        if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                        {
                            filename = "protocol_default.lst";
                        }
                        else
                        {
                            filename = "protocol_default_eng.lst";
                        }

                        // The empty first argument is passed as the designer title; the layout
                        // path is the language-specific protocol file.
                        ll.Design(string.Empty, LlProject.List,
                            Context.RuntimeContext.ReportsPath + @"\" + filename,
                            false);

                        // Called inside the using block, so listeners are notified before the
                        // ListLabel is disposed.
                        OnLlClosed();
                    }
                }
                catch (evrilix.Reporting.LL_User_Aborted_Exception)
                {
                }
                catch (LLSTG_NoStorage_Exception)
                {
                }
                catch (Exception exc)
                {
                    // Any other error from loading data, building rows or running the designer
                    // ends here and is shown to the user.
                    EvteNex.ErrorHandler.ShowException(exc);
                }
            }));
        }

        /// <summary>
        /// Builds the protocol report and runs it in Export mode on the calling thread; unlike the
        /// other entry points it does not queue on the dispatcher, so the caller must already be on
        /// the UI thread for the List &amp; Label dialogs.
        /// </summary>
        public static void PreviewProtocolReport(DbProtocolModel protocol)
        {
            // Errors from CreateProtocolReport, including those thrown by the action parsers, are
            // caught by the handlers below rather than reaching the caller.
            try
            {
                using (ListLabel ll = CreateProtocolReport(protocol))
                {
                    string filename = string.Empty;
                    // Same language test as in the designer: DE selects the German layout, every
                    // other language the English one.
                    if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                    {
                        filename = "protocol_default.lst";
                    }
                    else
                    {
                        filename = "protocol_default_eng.lst";
                    }

                    // The preview window title is set through the DefinePrintOptions callback
                    // before printing starts.
                    ll.DefinePrintOptions += new DefinePrintOptionsHandler(ll_DefinePrintOptions);
                    // Export mode is what separates this preview from PrintProtocolReportList,
                    // which passes LlPrintMode.Normal with otherwise the same arguments.
                    ll.Print(LlProject.List,
                        Context.RuntimeContext.ReportsPath + @"\" + filename,
                        false, LlPrintMode.Export, LlBoxType.BoxNone,
                        string.Empty, false, Context.RuntimeContext.ReportsPath);

                    // Not reached when the user cancels, since the abort exception skips straight
                    // to its empty catch.
                    OnLlClosed();
                }
            }
            catch (LL_User_Aborted_Exception)
            {
            }
            catch (LLSTG_NoStorage_Exception)
            {
            }
            catch (Exception exc)
            {
                // Shown errors leave the ListLabel already disposed by the using block.
                EvteNex.ErrorHandler.ShowException(exc);
            }
        }

        /// <summary>
        /// Sets the preview window title of the ListLabel that raised the callback.
        /// </summary>
        private static void ll_DefinePrintOptions(object sender, EventArgs e)
        {
            (sender as ListLabel).Core.LlPrintSetOptionString(LlPrintOptionString.PreviewTitle, "PRV");
        }

        /// <summary>
        /// Starts PrintProtocolReportList on a thread-pool thread without waiting. EndInvoke is
        /// never called.
        /// </summary>
        public static void PrintProtocolReportListAsync(List<DbProtocolModel> protocolList)
        {
            // The delegate binds to the private PrintProtocolReportList so it can be started
            // asynchronously through BeginInvoke.
            PrintProtocolReportListDelegate printer = new PrintProtocolReportListDelegate(PrintProtocolReportList);
            // The thread-pool thread only queues the dispatcher action in PrintProtocolReportList,
            // so it finishes almost at once and the actual printing happens on the UI thread.
            printer.BeginInvoke(protocolList, null, null);
        }

        /// <summary>
        /// The list reference given by the caller is enumerated later on the UI thread; adding or
        /// removing items before the queued action runs changes the batch, or makes the foreach
        /// throw if done during it.
        /// </summary>
        private static void PrintProtocolReportList(List<DbProtocolModel> protocolList)
        {
            // The whole batch runs in one dispatcher call. A cancel or error stops all remaining
            // protocols, and LlClosed fires once per printed protocol.
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // One try around the whole loop: an exception for one protocol skips every
                // protocol after it, as the summary comment above states.
                try
                {
                    foreach (DbProtocolModel protocol in protocolList)
                    {
                        // Each protocol gets its own ListLabel, and CreateProtocolReport refills
                        // the static fields first, so every page of this protocol reads only its
                        // own header data.
                        using (ListLabel ll = CreateProtocolReport(protocol))
                        {
                            string filename = string.Empty;
                            if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                            {
                                filename = "protocol_default.lst";
                            }
                            else
                            {
                                filename = "protocol_default_eng.lst";
                            }

                            // Normal mode sends the output to the printer; the preview entry
                            // points use Export with the same layout and arguments.
                            ll.Print(LlProject.List,
                                Context.RuntimeContext.ReportsPath + @"\" + filename,
                                false, LlPrintMode.Normal, LlBoxType.BoxNone,
                                string.Empty, false, Context.RuntimeContext.ReportsPath);

                            // Fired once per protocol that printed without throwing.
                            OnLlClosed();
                        }
                    }
                }
                catch (LL_User_Aborted_Exception)
                {
                }
                catch (LLSTG_NoStorage_Exception)
                {
                }
                catch (Exception exc)
                {
                    // Shown once for the failing protocol; the rest of the batch is not attempted.
                    EvteNex.ErrorHandler.ShowException(exc);
                }
            }));
        }

        #endregion

        #region Protocol Report

        /// <summary>
        /// Fills the static fields _settings, _dbProtocol and _cbProtocolList, which
        /// Protocol_AutoDefineNewPage reads later. Building two reports at once would make them
        /// overwrite each other.
        /// </summary>
        private static ListLabel CreateProtocolReport(DbProtocolModel protocol)
        {
            // Creates the reports folder if needed before any layout path under it is handed to
            // List & Label.
            Utils.EnsurePathExists(Context.RuntimeContext.ReportsPath);
            // Settings are loaded before the ListLabel exists, so the page callback finds the
            // current title and logo name when the first page is defined.
            _settings = DbInterface.GetAppSettings();
            // The protocol is reloaded by Id for the main teams. Child protocols are taken from
            // the passed object as it is.
            _dbProtocol = DbInterface.GetProtocol(protocol.Id);

            #region generate dataset

            // A new list per call, so rows of a previously built protocol are not carried into
            // this report.
            _cbProtocolList = new List<ReportProtocolModel>();
            // Parent teams come first, each list sorted by TeamNr inside GetReportProtocol.
            _cbProtocolList.AddRange(GetReportProtocol(_dbProtocol));
            // Child protocol teams are appended after the parent's, each in TeamNr order.
            foreach (DbProtocolModel childProtocol in protocol.ChildProtocols)
            {
                // Rows from a child protocol carry that child's DutyNr as ProtocolNr, so the
                // layout can tell parent and child teams apart.
                _cbProtocolList.AddRange(GetReportProtocol(childProtocol));
            }
            
            #endregion

            // LicensingInfo is set before Language, the page handler and the data source are
            // attached below.
            ListLabel ll = new ListLabel
            {
                LicensingInfo = LLLicenseInfo,
            };

            // Designer and preview UI language: German for DE, English otherwise.
            ll.Language = GetLanguage();
            // The page handler fills header variables from _settings and _dbProtocol, which this
            // method has just set.
            ll.AutoDefineNewPage += new AutoDefineNewPageHandler(Protocol_AutoDefineNewPage);
            // The team rows are wrapped in an ObjectDataProvider so the layout can read the
            // ReportProtocolModel objects as its data.
            ll.DataSource = new evrilix.Reporting.DataProviders.ObjectDataProvider(_cbProtocolList);

            // Ownership passes to the caller; every caller in this class wraps the result in a
            // using block.
            return ll;
        }

        /// <summary>
        /// Maps 0 to empty, 1 to Bar, 2 to PSI and 3 to %, and any other value to "undefined".
        /// </summary>
        private static string GetPressureUnit(int pUnit)
        {
            // Example: 2 returns "PSI", while -1 or 4 fall to the default text.
            switch (pUnit)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return "Bar";
                case 2:
                    return "PSI";
                case 3:
                    return "%";
                default:
                    return "undefined";
            }
        }

        /// <summary>
        /// Builds one ReportProtocolModel per team with summary fields, member lines and parsed
        /// action lines, in ascending TeamNr order.
        /// </summary>
        private static List<ReportProtocolModel> GetReportProtocol(DbProtocolModel protocol)
        {
            List<ReportProtocolModel> reportSquadList = new List<ReportProtocolModel>();
            // OrderBy is a stable sort, so teams with the same TeamNr keep their stored order.
            foreach (DbTeamModel teams in protocol.Squad.OrderBy(f => f.TeamNr))
            {
                ReportProtocolModel repSquad = new ReportProtocolModel();

                repSquad.DutyTime = teams.DutyTime;
                // The unit text is looked up by "Common" plus the numeric unit. Example: Pressure
                // 300 with PressureUnit 1 gives "300 " followed by the language text for Common1.
                repSquad.Pressure = string.Format("{0} {1}",
                    teams.Pressure,
                    CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                // OnDutyTimeSec and StandByTimeSec are copied as stored; GetUserDutyReportData
                // sums the same fields per user.
                repSquad.OnDutyTimeSec = teams.OnDutyTimeSec;
                repSquad.StandByTimeSec = teams.StandByTimeSec;
                // A team without tallies gets 0 here and an empty member list below.
                repSquad.SquadCount = teams.TallyNrList.Count();
                repSquad.SquadNr = teams.TeamNr;
                // The protocol passed in, which for child teams is the child protocol, supplies
                // the number.
                repSquad.ProtocolNr = protocol.DutyNr;
                // First() throws InvalidOperationException for a team without actions, which
                // aborts the whole report.
                repSquad.SquadStartTime = teams.Actions.OrderBy(f => f.Time).First().Time.ToShortTimeString();
                // ToShortTimeString uses the current culture, so the format follows the system
                // settings; the action lines use the long form with seconds.
                repSquad.SquadEndTime = teams.Actions.OrderBy(f => f.Time).Last().Time.ToShortTimeString();

                // TeamType 1 and 4 get a bracketed label. Example: type 1 gives "(" plus the
                // ProtocolProtectionTeam text plus ")".
                switch (teams.TeamType)
                {
                    case 1:
                        repSquad.SquadType = string.Format("({0})", CbLanguage.CbLanguage.GetText(@"ProtocolProtectionTeam"));
                        break;
                    case 4:
                        repSquad.SquadType = string.Format("({0})", CbLanguage.CbLanguage.GetText(@"ProtocolANMTeam"));
                        break;
                    default:
                        repSquad.SquadType = string.Empty;
                        break;
                }

                // The same dictionary is fetched again for every team. It covers the whole
                // protocol, not only this team.
                Dictionary<string, string> tallyDict = DbInterface.GetTallyNamesFromProtocolSquad(protocol);

                // TallyNrList and TallyNameList are read by the same index, so TallyNameList must
                // be at least as long. Every serial must be a key in tallyDict, or
                // KeyNotFoundException is thrown.
                for (int i = 0; i < teams.TallyNrList.Count(); i++)
                {
                    // The serial at index i identifies the tally; it is the key into tallyDict
                    // below.
                    string serial = teams.TallyNrList[i];
                    string name = teams.TallyNameList[i];
                    // Each looked-up name is appended with a trailing semicolon. Example: two
                    // tallies mapped to A and B give "A;B;".
                    repSquad.MemberListSerialized += (tallyDict[serial] + @";");
                    // A stored name equal to the looked-up value means no user is linked to the
                    // tally. The placeholder text is shown instead, padded to 30 characters.
                    if (name == tallyDict[serial])
                    {
                        // Same layout as the line below, with the placeholder text in the padded
                        // first field and the stored name after the comma.
                        repSquad.MemberList.Add(string.Format(@"{0,-30}, {1}",
                            CbLanguage.CbLanguage.GetText(@"InfoNoTallyUserAssigned"), name));
                    }
                    else
                    {
                        // The looked-up name is left-aligned in a 30-character field. Example: a
                        // 5-character name is followed by 25 spaces, then ", " and the stored
                        // name.
                        repSquad.MemberList.Add(string.Format(@"{0,-30}, {1}", tallyDict[serial], name));
                    }
                    
                }

                // Action codes of 1000 and above mark a team recorded by a Checkbox 2.0 device.
                // Such teams use the event-type parser; all others use the USB action parser.
                var cb20Actions = teams.Actions.FirstOrDefault(f => f.Action >= 1000);
                // FirstOrDefault stops at the first action with code 1000 or more, so a single
                // such action routes the whole team to the Checkbox 2.0 parser.
                if (cb20Actions != null)
                {
                    // This parser does not take tallyDict; member names come from each event's
                    // CustomReportText instead.
                    ParseCheckbox20Events(protocol, teams, repSquad);
                }
                else
                {
                    // tallyDict is passed on so Info 6, 7 and 34 can name the member a reading
                    // belongs to.
                    ParseCheckboxUsbEvents(protocol, teams, repSquad, tallyDict);
                }

                // The row is added only after its actions were parsed; any exception in the
                // parsers stops the whole list and the report.
                reportSquadList.Add(repSquad);
            }
            return reportSquadList;
        }

        /// <summary>
        /// Writes the team's USB-device actions as lines into report.ActionList and sets
        /// report.StartPressure and EndPressure from Info 6 and 7 entries. Each action passes the
        /// Info switch first and then the Action switch.
        /// </summary>
        private static void ParseCheckboxUsbEvents(DbProtocolModel protocol, DbTeamModel teams, ReportProtocolModel report, Dictionary<string,string> tallyDict)
        {
            // lastIndex starts at -1 so the first action is always interpreted. Once a matching
            // pressure entry is folded into action 1, lastIndex is set to that entry's Index so
            // its own line is skipped.
            int lastIndex = -1;
            // lastTempEvent starts at 3, which no case below reacts to, so the first occurrence of
            // actions 1, 2, 10 or 11 is always shown. Each later repeat of the same code in a row
            // is dropped until a different one of those codes is seen.
            int lastTempEvent = 3;

            // OrderBy followed by a second OrderBy sorts by Index as the primary key; the stable
            // sort keeps Time order only between actions that share an Index. Index order is what
            // the lastIndex skip below depends on.
            foreach (DbActionModel action in teams.Actions.OrderBy(f => f.Time).OrderBy(f => f.Index))
            {
                // One line object per action; it is kept only when a switch gives it text.
                ReportProtocolActionModel repAction = new ReportProtocolActionModel();
                // ToLongTimeString includes seconds, unlike the short start and end times of the
                // team row.
                repAction.ActionTime = action.Time.ToLongTimeString();

                #region CustomText for Action

                // Ids from CustomReportText are referenced by Info 9 actions through InfoValue.
                Dictionary<int, string> customText = new Dictionary<int, string>();
                // Custom text is parsed per action and only for actions that carry any, so the
                // dictionary is empty for all others.
                if (!string.IsNullOrEmpty(action.CustomReportText))
                {
                    // Entries have the form "id=value" (attribute) or "id=serial=label" (member).
                    // int.Parse throws FormatException on a non-numeric id, and the whole report
                    // aborts.
                    string[] bResults = action.CustomReportText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    // Serial-to-name lookup is limited to tallies known between the protocol's
                    // start and end time. An unknown serial is printed as-is.
                    Dictionary<string, string> tList = DbInterface.GetTallyListDuringTimespan(protocol.StartTime, protocol.EndTime);
                    // Example: "4=Water;7=1234=Leader" yields an attribute entry for id 4 and a
                    // member entry for id 7.
                    foreach (string bStr in bResults)
                    {
                        // RemoveEmptyEntries also drops empty parts, so "5=" gives one part and
                        // adds nothing, while "5==x" counts as two parts and becomes an attribute.
                        string[] bInfo = bStr.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        // An entry without any "=" still yields its whole text as bInfo[0], which
                        // must then be a number.
                        int id = int.Parse(bInfo[0]);

                        // When an id appears twice, the first entry is kept.
                        if (!customText.ContainsKey(id))
                        {
                            // Only two or three parts are used; an entry with one part or four or
                            // more adds nothing, which leaves its id free for a later entry.
                            switch (bInfo.Length)
                            {
                                case 2: // Attribut
                                    // The "Attribut" label is a fixed string and is not taken from
                                    // the language table.
                                    customText.Add(id, string.Format(@"{0}: {1}", 
                                        @"Attribut", 
                                        bInfo[1]));
                                    break;
                                case 3: // Member
                                    // Example: "7=1234=Leader" with 1234 known in the time span
                                    // gives "Leader: " followed by that tally's name.
                                    if (tList.ContainsKey(bInfo[1]))
                                    {
                                        customText.Add(id, string.Format(@"{0}: {1}",
                                        bInfo[2],
                                        tList[bInfo[1]]));
                                    }
                                    else
                                    {
                                        customText.Add(id, string.Format(@"{0}: {1}",
                                        bInfo[2],
                                        bInfo[1]));
                                    }
                                    
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                #endregion // CustomText for Action

                #region Interpret Actions

                // Every action sharing an Index is interpreted once. A later action with the same
                // Index yields no text and is dropped at the end of the loop.
                if (lastIndex != action.Index) // do it only once per index (att for bracket response)
                {
                    // Text keys are built as "ReportInfo" plus the Info number. Example: Info 5
                    // uses ReportInfo5 with the value as {0} and the unit text as {1}.
                    switch (action.Info)
                    {
                        case 1:
                            // Info 1 values are offset by 128 to build the text key. Example:
                            // InfoValue 130 gives the key "ReportInfo1_2".
                            int infoIndex = action.InfoValue - 128;
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString() 
                                + @"_" + infoIndex.ToString());
                            break;
                        // Info 2 and Info 5 share the same pattern: value and unit text formatted
                        // into their own ReportInfo key.
                        case 2:
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString()),
                                action.InfoValue,
                                CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                            break;
                        case 3:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString());
                            break;
                        case 5:
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString()),
                                action.InfoValue,
                                CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                            break;
                        case 6:
                            // MemberId 0 or below means a reading for the whole team and uses the
                            // team text key in the else branch.
                            if (action.MemberId > 0)
                            {
                                // MemberId is 1-based into the team's tally list, so MemberId 1
                                // maps to TallyNrList[0]. A value above the list count throws
                                // ArgumentOutOfRangeException, and a serial missing from tallyDict
                                // throws KeyNotFoundException.
                                string sn = teams.TallyNrList[(int)action.MemberId - 1];
                                string person = tallyDict[sn];
                                // The member version gets a third format argument, the member's
                                // name from tallyDict.
                                repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString()),
                                    action.InfoValue,
                                    CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()),
                                    person);
                                // The last Info 6 entry in the loop wins as the team's start
                                // pressure, whether it was logged per member or for the team.
                                report.StartPressure = action.InfoValue;
                            }
                            else
                            {
                                // Team-wide readings use ReportInfoTeamStartPressure, which takes
                                // only value and unit.
                                repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoTeamStartPressure"),
                                    action.InfoValue,
                                    CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                                report.StartPressure = action.InfoValue;
                            }
                            break;
                        case 7:
                            // Same member lookup as Info 6, with the same exceptions for an
                            // out-of-range MemberId or an unknown serial.
                            if (action.MemberId > 0)
                            {
                                string sn = teams.TallyNrList[(int)action.MemberId - 1];
                                string person = tallyDict[sn];
                                repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString()),
                                    action.InfoValue,
                                    CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()),
                                    person);
                                // The last Info 7 entry wins as the team's end pressure.
                                report.EndPressure = action.InfoValue;
                            }
                            else
                            {
                                // Team-wide end readings use ReportInfoTeamEndPressure.
                                repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoTeamEndPressure"),
                                    action.InfoValue,
                                    CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                                report.EndPressure = action.InfoValue;
                            }
                            break;
                        case 9:
                            // Info 9 only shows text when CustomReportText held an entry with the
                            // same id. Otherwise the action adds no line unless the action switch
                            // below sets one.
                            if (customText.ContainsKey((int)action.InfoValue))
                            {
                                repAction.Action = customText[(int)action.InfoValue];
                            }
                            break;
                        case 11:
                            // The key is spelled out, but it is the same key the general pattern
                            // would build for Info 11.
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfo" + "11");
                            break;
                        case 33:
                            // Only the low 14 bits carry the value (mask 0x3FFF, maximum 16383).
                            int stateTime = action.InfoValue & 0x3FFF;
                            // Info 33 reuses the Info 2 text. Example: InfoValue 0x4064 masks to
                            // 0x0064, which is 100.
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo2"),
                                stateTime,
                                CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                            break;
                        case 34:
                            // The low byte holds the member index into the tally list. Bits 8 to
                            // 21 hold the value. Example: 0x0A0502 gives member 2 and value 0x0A05
                            // = 2565.
                            int stateTypeNbr = action.InfoValue & 0xFF;
                            // Shifting by 8 drops the member byte before masking with 0x3FFF.
                            int stateTimeNbr = (action.InfoValue >> 8) & 0x3FFF;
                            string memberName = string.Empty;
                            // An out-of-range member index still produces the line, just without a
                            // name prefix.
                            if (stateTypeNbr >= 0 && stateTypeNbr < teams.TallyNameList.Count)
                            {
                                var sn = teams.TallyNrList[stateTypeNbr];
                                // The serial must be a key in tallyDict, or KeyNotFoundException
                                // aborts the report.
                                memberName = tallyDict[sn];
                            }
                            // Without a member name the line starts with ": " followed by the
                            // formatted value.
                            repAction.Action = memberName + ": " + string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo2"),
                                stateTimeNbr,
                                CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));    
                            break;
                        // Info 90, 91 and 92 each have their own key, ReportInfo90 to
                        // ReportInfo92, formatted with value and unit.
                        case 90:
                        case 91:
                        case 92:
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfo" + action.Info.ToString()),
                                action.InfoValue,
                                CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                            break;
                        // Info values without a case, such as 4, 8 or 10, leave the text unset at
                        // this point.
                        default:
                            break;
                    }

                    // This switch runs after the Info switch, so any text it sets replaces the
                    // Info text for the same action.
                    switch (action.Action) // Aktionen
                    {
                        // Action 0 adds nothing and does not change lastTempEvent.
                        case 0:
                            break;
                        case 1:
                            // Only actions 1, 2, 10 and 11 update lastTempEvent, so other codes
                            // between them do not reset the repeat check. Example: 1, 4, 1 shows
                            // the first 1 and the 4, but not the second 1; 1, 2, 1 shows all
                            // three.
                            if (lastTempEvent != action.Action)
                            {
                                // check if this is the last action for this squad
                                if (teams.Actions.Where(f => f.Action == 10).FirstOrDefault() != null)
                                {
                                    // The pressure entry is expected exactly two Index positions
                                    // later. Example: action 1 at Index 20 looks at Index 22 and
                                    // uses it only if its Info is 5.
                                    DbActionModel pressureVal = teams.Actions
                                        .Where(f => f.Index == action.Index + 2).FirstOrDefault();
                                    // FirstOrDefault returns null when no action has that Index,
                                    // which selects the _1 text.
                                    if (pressureVal != null && pressureVal.Info == 5)
                                    {
                                        // ReportAction1_2 gets the pressure value and unit text as
                                        // format arguments.
                                        repAction.Action = string.Format(CbLanguage.CbLanguage
                                        .GetText(@"ReportAction" + action.Action.ToString() + "_2"),
                                            pressureVal.InfoValue,
                                            CbLanguage.CbLanguage.GetText(@"Common" + teams.PressureUnit.ToString()));
                                        // This is the only place lastIndex changes; because
                                        // actions are sorted by Index, afterwards only actions
                                        // with exactly this Index are skipped.
                                        lastIndex = pressureVal.Index;
                                    }
                                    else
                                    {
                                        // With action 10 present but no Info 5 entry two positions
                                        // later, the _1 text is used.
                                        repAction.Action = CbLanguage.CbLanguage
                                        .GetText(@"ReportAction" + action.Action.ToString() + "_1");
                                    }
                                }
                                else
                                {
                                    // Teams without any action 10 use the plain ReportAction1 key.
                                    repAction.Action = CbLanguage.CbLanguage
                                        .GetText(@"ReportAction" + action.Action.ToString());
                                }
                                lastTempEvent = action.Action;
                            }
                            break;
                        case 2:
                            if (lastTempEvent != action.Action)
                            {
                                repAction.Action = CbLanguage.CbLanguage
                                    .GetText(@"ReportAction" + action.Action.ToString());
                                lastTempEvent = action.Action;
                            }
                            break;
                        case 4:
                            // Action 4 has no repeat check, so each occurrence gives its own line.
                            repAction.Action = CbLanguage.CbLanguage
                                .GetText(@"ReportAction" + action.Action.ToString());
                            break;
                        // Actions 5, 6, 8 and 9 format InfoValue into their ReportAction text and
                        // replace any text set by the Info switch.
                        case 5:
                            repAction.Action = string.Format(CbLanguage.CbLanguage
                                .GetText(@"ReportAction" + action.Action.ToString()), action.InfoValue);
                            break;
                        case 6:
                            repAction.Action = string.Format(CbLanguage.CbLanguage
                                .GetText(@"ReportAction" + action.Action.ToString()), action.InfoValue);
                            break;
                        case 8:
                            repAction.Action = string.Format(CbLanguage.CbLanguage
                                .GetText(@"ReportAction" + action.Action.ToString()), action.InfoValue);
                            break;
                        case 9:
                            repAction.Action = string.Format(CbLanguage.CbLanguage
                                .GetText(@"ReportAction" + action.Action.ToString()), action.InfoValue);
                            break;
                        case 10:
                            if (lastTempEvent != action.Action)
                            {
                                repAction.Action = CbLanguage.CbLanguage
                                    .GetText(@"ReportAction" + action.Action.ToString());
                                lastTempEvent = action.Action;
                            }
                            break;
                        case 11: // only happens if action is longer then 128 seconds and no info got sent
                            // A run of consecutive action 11 entries collapses into a single
                            // report line.
                            if (lastTempEvent == action.Action) // prevent 129 times 128er actions
                            {
                                // This break leaves the text from the Info switch in place, so a
                                // repeated action 11 still yields a line if its Info produced one.
                                break;
                            }
                            else
                            {
                                repAction.Action = CbLanguage.CbLanguage
                                    .GetText(@"ReportAction" + action.Action.ToString());
                                lastTempEvent = action.Action;
                            }
                            break;
                        // Actions 3, 7 and any code above 11 keep whatever the Info switch
                        // produced.
                        default:
                            break;
                    }
                }

                #endregion // Interpret Actions

                // Lines with no text from either switch, including the skipped ones, are dropped
                // here.
                if (repAction.Action != null)
                {
                    report.ActionList.Add(repAction);
                }
            }
        }

        /// <summary>
        /// Writes one team's Checkbox 2.0 events into report.ActionList. Most details come from
        /// key/value pairs in CustomReportText, read through TTKeyValueStr with '|' and '~' as
        /// separators.
        /// </summary>
        private static void ParseCheckbox20Events(DbProtocolModel protocol, DbTeamModel teams, ReportProtocolModel report)
        {
            // The reverse of the USB parser: the second OrderBy makes Time the primary key, and
            // Index only breaks ties between equal timestamps.
            foreach (DbActionModel action in teams.Actions.OrderBy(f => f.Index).OrderBy(f => f.Time))
            {
                ReportProtocolActionModel repAction = new ReportProtocolActionModel();
                // Long time with seconds, the same as in the USB parser.
                repAction.ActionTime = action.Time.ToLongTimeString();

                // Actions stored with an empty TeamId belong to every team and are listed in each
                // of them.
                if (action.TeamId == teams.Id || action.TeamId == Guid.Empty)
                {
                    // Info is cast straight to the enum. Unknown values fall to default and
                    // produce no line.
                    Checkbox20EventType cbEventType = (Checkbox20EventType)action.Info;
                    // Each case sets the text from a ReportInfoCb20 key, some with values taken
                    // from the event's key/value text.
                    switch (cbEventType)
                    {
                        case Checkbox20EventType.Operation:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_1");
                            break;
                        case Checkbox20EventType.Standby:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_2");
                            break;
                        case Checkbox20EventType.Alarm:
                            // LEVEL is cast to string to build the key; PRESSURE and UNIT are
                            // passed to the format as they come from the indexer.
                            TTKeyValueStr ttkvsAlarm = new TTKeyValueStr('|', '~', action.CustomReportText);
                            // The alarm text key is built from the LEVEL value, so each level
                            // needs its own language entry.
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_3_" + (string)ttkvsAlarm["LEVEL"]),
                                    ttkvsAlarm["PRESSURE"], ttkvsAlarm["UNIT"]);
                            break;
                        case Checkbox20EventType.OperationStart:
                            // Operation start reuses the ReportHeaderStart text that also labels
                            // the start time in the page header.
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportHeaderStart");
                            break;
                        case Checkbox20EventType.OperationEnd:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_4");
                            break;
                        case Checkbox20EventType.OperationCanceled:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_5");
                            break;
                        // PressureChanged, PressureStart and PressureEnd share one pattern and
                        // differ only in their text key.
                        case Checkbox20EventType.PressureChanged:
                            TTKeyValueStr ttkvsPressureChanged = new TTKeyValueStr('|', '~', action.CustomReportText);
                            string pcPName = string.Empty;
                            // With an MNAME key the line is prefixed by the member name and ": ";
                            // without it only the pressure text appears.
                            if (ttkvsPressureChanged.ContainsKey(@"MNAME"))
                            {
                                pcPName = string.Format("{0}: ", ttkvsPressureChanged["MNAME"]);
                            }
                            repAction.Action = pcPName + string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_6"),
                                ttkvsPressureChanged["PRESSURE"], ttkvsPressureChanged["UNIT"]);
                            break;
                        case Checkbox20EventType.Attack:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_7");
                            break;
                        case Checkbox20EventType.Drawback:
                            TTKeyValueStr ttkvsDrawback = new TTKeyValueStr('|', '~', action.CustomReportText);
                            string drawbackReason = string.Empty;
                            // A missing or unknown reason leaves empty parentheses after the text.
                            if (ttkvsDrawback.ContainsKey(@"reason"))
                            {
                                // The reason value is converted with ToUInt and cast to int before
                                // it is compared with DrawbackReason.
                                switch ((DrawbackReason)(int)ttkvsDrawback["reason"].ToUInt())
                                {
                                    case DrawbackReason.DrawbackWithoutReachingTarget:
                                        drawbackReason = CbLanguage.CbLanguage.GetText(@"Cbx20AttrEndNotePrematureDrawback");
                                        break;
                                    case DrawbackReason.DrawbackInjuredPerson:
                                        drawbackReason = CbLanguage.CbLanguage.GetText(@"Cbx20AttrEndNoteSucIncuredPerson");
                                        break;
                                    case DrawbackReason.DrawbackAfterReachingTarget:
                                        drawbackReason = CbLanguage.CbLanguage.GetText(@"Cbx20AttrEndNoteSucOperation");
                                        break;
                                    case DrawbackReason.DrawbackBecauseRequested:
                                        drawbackReason = CbLanguage.CbLanguage.GetText(@"Cbx20AttrEndNoteReqDrawback");
                                        break;
                                    case DrawbackReason.None:
                                    default:
                                        break;
                                }
                            }
                            // The reason text, empty or not, is placed in parentheses after the
                            // ReportInfoCb20_8 text.
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_8")
                                + " (" + drawbackReason + ")";
                            break;
                        case Checkbox20EventType.PressureStart:
                            // Same MNAME handling as PressureChanged, with the ReportInfoCb20_9
                            // text.
                            TTKeyValueStr ttkvsPressureStart = new TTKeyValueStr('|', '~', action.CustomReportText);
                            string psPName = string.Empty;
                            if (ttkvsPressureStart.ContainsKey(@"MNAME"))
                            {
                                psPName = string.Format("{0}: ", ttkvsPressureStart["MNAME"]);
                            }
                            repAction.Action = psPName + string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_9"),
                                ttkvsPressureStart["PRESSURE"], ttkvsPressureStart["UNIT"]);
                            break;
                        case Checkbox20EventType.PressureEnd:
                            TTKeyValueStr ttkvsPressureEnd = new TTKeyValueStr('|', '~', action.CustomReportText);
                            string peName = string.Empty;
                            if (ttkvsPressureEnd.ContainsKey(@"MNAME"))
                            {
                                peName = string.Format("{0}: ", ttkvsPressureEnd["MNAME"]);
                            }
                            repAction.Action = peName + string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_10"),
                                ttkvsPressureEnd["PRESSURE"], ttkvsPressureEnd["UNIT"]);
                            break;
                        case Checkbox20EventType.AttributAdded:
                            TTKeyValueStr ttkvsAttrAdd = new TTKeyValueStr('|', '~', action.CustomReportText);
                            // Attribute entries whose VALUE contains the "no$$$entry" marker are
                            // left out of the report.
                            if (ttkvsAttrAdd["VALUE"].ToString().Contains("no$$$entry"))
                            {
                                break;
                            }
                            // NAME and VALUE are cast to string, so both must come back from the
                            // indexer as text.
                            string attrName= (string)ttkvsAttrAdd["NAME"];
                            string attrVal = (string)ttkvsAttrAdd["VALUE"];
                            // When a protocol attribute carries the same timestamp, its stored
                            // value replaces the value in the event text.
                            DbProtocolAttributesModel protocolAttribute = protocol.Attributes.FirstOrDefault(at => at.TimeStamp == action.Time);
                            // The first attribute with exactly the same timestamp wins; the value
                            // is replaced only when it differs.
                            if (protocolAttribute != null && attrVal != protocolAttribute.Value)
                            {
                                attrVal = protocolAttribute.Value;
                            }
                            repAction.Action = attrName + " " +
                                CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_12") +
                                " " + attrVal;
                            // Example: MEMBER "M1", NAME "Hose" and VALUE "B" give "M1: Hose "
                            // plus the ReportInfoCb20_12 text plus " B".
                            if (ttkvsAttrAdd.ContainsKey(@"MEMBER"))
                            {
                                repAction.Action =
                                    string.Format(@"{0}: {1}", ttkvsAttrAdd["MEMBER"], repAction.Action);
                            }
                            break;
                        case Checkbox20EventType.OperationTargetReached:
                            // Target reached carries pressure and unit like the pressure events,
                            // but without a member prefix.
                            TTKeyValueStr ttkvsTargetReached = new TTKeyValueStr('|', '~', action.CustomReportText);
                            repAction.Action = string.Format(CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_13"),
                                    ttkvsTargetReached["PRESSURE"], ttkvsTargetReached["UNIT"]);
                            break;
                        // Events from here on need no key/value text and map straight to a fixed
                        // text key.
                        case Checkbox20EventType.SafetySquad:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_14");
                            break;
                        case Checkbox20EventType.StartOperationNoSafetySquad:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_15");
                            break;
                        case Checkbox20EventType.ConfirmAlarm:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_16");
                            break;
                        case Checkbox20EventType.SignedOut:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_17");
                            break;
                        // The battery warning uses key ReportInfoCb20_11, outside the sequence of
                        // the neighbouring cases.
                        case Checkbox20EventType.BattWarning:
                            repAction.Action = CbLanguage.CbLanguage.GetText(@"ReportInfoCb20_11");
                            break;
                        default:
                            repAction.Action = null;
                            break;
                    }
                }
                // Lines are added in the time order of the sort above.
                if (repAction.Action != null)
                {
                    report.ActionList.Add(repAction);
                }
            }
        }

        /// <summary>
        /// Called by List &amp; Label when a page is defined; adds title, logo, localized header
        /// labels and the protocol's header fields. It reads the static fields instead of anything
        /// on the sender, so it shows whatever CreateProtocolReport loaded last.
        /// </summary>
        private static void Protocol_AutoDefineNewPage(object sender, AutoDefineNewPageEventArgs e)
        {
            // The sender is the ListLabel that raised the event; its Variables collection receives
            // the values.
            ListLabel ll = sender as ListLabel;

            // A missing ReportTitle or ReportImageName key in the settings throws
            // KeyNotFoundException on every page.
            ll.Variables.Add(@"CbTitle", _settings[Appsettings.ReportTitle], LlFieldType.Text);

            // CbLogo is a drawing variable holding the file path built from ReportsImagePath and
            // the configured image name.
            ll.Variables.Add(@"CbLogo", Context.RuntimeContext.ReportsImagePath+@"\"
                +_settings[Appsettings.ReportImageName], LlFieldType.Drawing);

            // The Cb...Text variables carry header labels from the language table rather than text
            // fixed in the layout.
            ll.Variables.Add(@"CbDutyText", CbLanguage.CbLanguage.GetText(@"ReportHeaderDuty"), LlFieldType.Text);
            ll.Variables.Add(@"CbDutyNrText", CbLanguage.CbLanguage.GetText(@"ReportHeaderDutyNr"), LlFieldType.Text);
            ll.Variables.Add(@"CbDutyTypeText", CbLanguage.CbLanguage.GetText(@"ReportHeaderDutyType"), LlFieldType.Text);
            ll.Variables.Add(@"CbSquadLeaderText", CbLanguage.CbLanguage.GetText(@"ReportHeaderSquadLeader"), LlFieldType.Text);
            ll.Variables.Add(@"CbProtocolistText", CbLanguage.CbLanguage.GetText(@"ReportHeaderProtocolist"), LlFieldType.Text);
            ll.Variables.Add(@"CbDateText", CbLanguage.CbLanguage.GetText(@"ReportHeaderDate"), LlFieldType.Text);
            ll.Variables.Add(@"CbStartText", CbLanguage.CbLanguage.GetText(@"ReportHeaderStart"), LlFieldType.Text);
            ll.Variables.Add(@"CbEndText", CbLanguage.CbLanguage.GetText(@"ReportHeaderEnd"), LlFieldType.Text);

            // Empty header fields are stored back on the shared protocol as empty strings, so the
            // report never receives null.
            if (string.IsNullOrEmpty(_dbProtocol.Duty))
            {
                _dbProtocol.Duty = string.Empty;
            }
            if (string.IsNullOrEmpty(_dbProtocol.Street))
            {
                _dbProtocol.Street = string.Empty;
            }
            if (string.IsNullOrEmpty(_dbProtocol.StreetNr))
            {
                _dbProtocol.StreetNr = string.Empty;
            }
            if (string.IsNullOrEmpty(_dbProtocol.City))
            {
                _dbProtocol.City = string.Empty;
            }

            ll.Variables.Add(@"CbDutyNr", _dbProtocol.DutyNr, LlFieldType.Text);
            // DutyType is cast to PROTOCOL_TYPE and turned into its localized text.
            ll.Variables.Add(@"CbDutyType", CbLanguage.CbLanguage.GetDutyTypeText((PROTOCOL_TYPE)_dbProtocol.DutyType), LlFieldType.Text);
            ll.Variables.Add(@"CbDuty", _dbProtocol.Duty, LlFieldType.Text);
            ll.Variables.Add(@"CbCity", _dbProtocol.City, LlFieldType.Text);
            // Street and number are joined with a space; with both empty the variable holds a
            // single space.
            ll.Variables.Add(@"CbStreet", string.Format(@"{0} {1}", _dbProtocol.Street, _dbProtocol.StreetNr), LlFieldType.Text);
            ll.Variables.Add(@"CbProtocolist", _dbProtocol.Protocolist, LlFieldType.Text);
            // The variable name is spelled "CbsquarLeader", and report files that use it must
            // match that spelling exactly.
            ll.Variables.Add(@"CbsquarLeader", _dbProtocol.SquadLeader, LlFieldType.Text);
            // Date and start time both come from StartTime, the end time from EndTime, each in the
            // current culture's format.
            ll.Variables.Add(@"CbDate", _dbProtocol.StartTime.ToShortDateString(), LlFieldType.Text);
            ll.Variables.Add(@"CbStartTime", _dbProtocol.StartTime.ToLongTimeString(), LlFieldType.Text);
            ll.Variables.Add(@"CbEndTime", _dbProtocol.EndTime.ToLongTimeString(), LlFieldType.Text);
            // Description is passed as stored, without the empty-string replacement used for the
            // address fields.
            ll.Variables.Add(@"CbDescription", _dbProtocol.Description, LlFieldType.Text);
        }


        /// <summary>
        /// Holds the start and end date strings of the user duty list; filled by
        /// PreviewUserDutyReport and EditUserDutyListReport before their ListLabel runs.
        /// </summary>
        private static List<object> _varList = new List<object>();

        #endregion

        #region User Duty List

        /// <summary>
        /// Starts PreviewUserDutyReport on a thread-pool thread so the database queries for the
        /// rows do not block the caller.
        /// </summary>
        public static void PreviewUserDutyReportAsync(List<DbUserModel> uList,
            DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll)
        {
            PreviewUserDutyReportDelegate printer = new PreviewUserDutyReportDelegate(PreviewUserDutyReport);
            // EndInvoke is not called, so the caller gets no result or exception from this run.
            printer.BeginInvoke(uList, start, end, isDuty, isDrill, isAll, null, null);
        }

        /// <summary>
        /// Data is gathered on the calling thread, while printing is queued on the UI thread.
        /// Exceptions during printing are not caught by this try block.
        /// </summary>
        private static void PreviewUserDutyReport(List<DbUserModel> uList,
            DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll)
        {
            List<ReportUserDutyListModel> reportUserList;
            try
            {
                // Errors inside the row loop are already shown by GetUserDutyReportData, which
                // then returns the rows built so far.
                reportUserList = GetUserDutyReportData(uList, start, end, isDuty, isDrill, isAll);

                MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A new ListLabel per run, disposed after Print returns or throws.
                using (ListLabel ll = new ListLabel())
                {
                    ll.LicensingInfo = LLLicenseInfo;
                    ll.Language = GetLanguage();
                    // The user duty page handler adds the logo and the start and end dates from
                    // _varList.
                    ll.AutoDefineNewPage += new AutoDefineNewPageHandler(ll_UserDutyListAutoDefineNewPage);
                    ll.DefinePrintOptions += new DefinePrintOptionsHandler(ll_DefinePrintOptions);
                    // _varList carries the start and end dates (index 0 and 1) to the page
                    // callback. It is shared static state and is cleared for every run.
                    _varList.Clear();
                    _varList.Add(start.ToShortDateString());
                    _varList.Add(end.ToShortDateString());
                    // A plain list is set as DataSource, unlike the protocol report, which wraps
                    // its rows in an ObjectDataProvider.
                    ll.DataSource = reportUserList;

                    string filename = string.Empty;
                    if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                    {
                        filename = "user_dutylist.lst";
                    }
                    else
                    {
                        filename = "user_dutylist_eng.lst";
                    }

                    // Export mode with the language-specific user duty layout under ReportsPath.
                    ll.Print(LlProject.List,
                        Context.RuntimeContext.ReportsPath + @"\" + filename,
                        false, LlPrintMode.Export, LlBoxType.BoxNone,
                        string.Empty, false, Context.RuntimeContext.ReportsPath);

                    // Raised on the dispatcher thread once Print has returned.
                    OnLlClosed();
                }
            }));
            }
            catch (LL_User_Aborted_Exception)
            {
            }
            catch (LLSTG_NoStorage_Exception)
            {
            }
            catch(Exception exc)
            {
                // Catches errors from the data step or from queuing the call, not from the queued
                // print itself.
                EvteNex.ErrorHandler.ShowException(exc);
            }

        }

        /// <summary>
        /// Gathers the duty rows on the calling thread, then opens the user duty list designer on
        /// the UI thread with those rows as sample data.
        /// </summary>
        public static void EditUserDutyListReport(List<DbUserModel> uList,
            DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll)
        {
            // Not inside a try, so errors from the queries that GetUserDutyReportData runs before
            // its own try reach the caller.
            List<ReportUserDutyListModel> reportUserList = GetUserDutyReportData(uList, start, end, isDuty, isDrill, isAll);
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                using (ListLabel ll = new ListLabel())
                {
                    ll.LicensingInfo = LLLicenseInfo;
                    ll.Language = GetLanguage();
                    // The table, field and line handlers attached below have empty bodies, so only
                    // the page handler adds variables.
                    ll.AutoDefineNewPage += new AutoDefineNewPageHandler(ll_UserDutyListAutoDefineNewPage);
                    ll.AutoDefineTable += new AutoDefineDataItemHandler(ll_AutoDefineTable);
                    ll.AutoDefineField += new AutoDefineElementHandler(ll_AutoDefineField);
                    ll.AutoDefineNewLine += new AutoDefineNewLineHandler(ll_AutoDefineNewLine);
                    // The dates are stored before Design, so the page handler can read both
                    // entries.
                    _varList.Clear();
                    _varList.Add(start.ToShortDateString());
                    _varList.Add(end.ToShortDateString());
                    try
                    {
                        // DataSource is set inside the try, so an error here is shown instead of
                        // escaping the dispatcher action.
                        ll.DataSource = reportUserList;

                        string filename = string.Empty;
                        if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                        {
                            filename = "user_dutylist.lst";
                        }
                        else
                        {
                            filename = "user_dutylist_eng.lst";
                        }

                        // Opens the same layout file the preview prints, so changes made in the
                        // designer apply to the preview.
                        ll.Design(string.Empty, LlProject.List,
                            Context.RuntimeContext.ReportsPath + @"\" + filename,
                            false);

                        // Only reached when the designer closes without an exception.
                        OnLlClosed();
                    }
                    catch (evrilix.Reporting.LL_User_Aborted_Exception)
                    {
                    }
                    catch (LLSTG_NoStorage_Exception)
                    {
                    }
                    catch (Exception exc)
                    {
                        EvteNex.ErrorHandler.ShowException(exc);
                    }
                }
            }));
        }

        /// <summary>
        /// Empty handler attached in EditUserDutyListReport; it adds nothing for new lines.
        /// </summary>
        private static void ll_AutoDefineNewLine(object sender, AutoDefineNewLineEventArgs e)
        {
        }

        /// <summary>
        /// Empty handler attached in EditUserDutyListReport; it adds nothing for fields.
        /// </summary>
        private static void ll_AutoDefineField(object sender, AutoDefineElementEventArgs e)
        {
        }

        /// <summary>
        /// Empty handler attached in EditUserDutyListReport; it adds nothing for tables.
        /// </summary>
        private static void ll_AutoDefineTable(object sender, AutoDefineDataItemEventArgs e)
        {
        }

        /// <summary>
        /// Page callback for the user duty list: adds the logo and the start and end dates kept in
        /// _varList.
        /// </summary>
        private static void ll_UserDutyListAutoDefineNewPage(object sender, AutoDefineNewPageEventArgs e)
        {
            ListLabel ll = sender as ListLabel;

            // Settings are reloaded on each page so the logo follows the current setting.
            _settings = DbInterface.GetAppSettings();

            // A missing ReportImageName key throws KeyNotFoundException from inside the page
            // callback.
            ll.Variables.Add(@"CbLogo", Context.RuntimeContext.ReportsImagePath + @"\"
                +_settings[Appsettings.ReportImageName], LlFieldType.Drawing);

            // _varList must hold both entries, or indexing throws ArgumentOutOfRangeException.
            ll.Variables.Add(@"startDate", _varList[0].ToString(), LlFieldType.Text);
            ll.Variables.Add(@"endDate", _varList[1].ToString(), LlFieldType.Text);
        }

        /// <summary>
        /// Page callback for the duty list reports; it adds only the logo, with settings reloaded
        /// on each page.
        /// </summary>
        private static void ll_DutyListAutoDefineNewPage(object sender, AutoDefineNewPageEventArgs e)
        {
            ListLabel ll = sender as ListLabel;

            // Reloading replaces the shared _settings, which the protocol report's page callback
            // also reads.
            _settings = DbInterface.GetAppSettings();

            ll.Variables.Add(@"CbLogo", Context.RuntimeContext.ReportsImagePath + @"\"
                +_settings[Appsettings.ReportImageName], LlFieldType.Drawing);
        }

        /// <summary>
        /// Returns one row per protocol the user took part in. Every row of a user carries the same
        /// sums over all of that user's rows. Errors are shown and a partial list is returned.
        /// </summary>
        private static List<ReportUserDutyListModel> GetUserDutyReportData(List<DbUserModel> uList,
            DateTime start, DateTime end, bool isDuty, bool isDrill, bool isAll)
        {
            List<ReportUserDutyListModel> returnDataSet = new List<ReportUserDutyListModel>();

            // The final false is passed to GetProtocolList unchanged; the generic export passes
            // true in the same position.
            List<CheckBox5_1_Workbench.Data.DbProtocolModel> pList
                = DbInterface.GetProtocolList(start, end, isDuty, isDrill, isAll, false);
            // These lookups run before the try, so their errors go to the caller.
            List<DbAssignedTallyModel> aTallyList = DbInterface.GetAssignedTallyList();
            List<DbTallyModel> tallyList = DbInterface.GetTallyList();

            try
            {
                // Users are handled in list order, and their rows appear in that order in the
                // result.
                foreach (DbUserModel u in uList)
                {
                    // Each pair holds the member's tally serial as Key and a protocol the user
                    // appears in as Value.
                    List<KeyValuePair<string, DbProtocolModel>> pUserList
                        = DbInterface.GetProtocolListWithMember(u, pList, tallyList, aTallyList);

                    // Sums use the same seconds fields as the per-row values.
                    int totalDutyTime = 0;
                    int totalStandByTime = 0;
                    foreach (KeyValuePair<string, DbProtocolModel> keyValue in pUserList)
                    {
                        // Assumes the member serial is in some team of the protocol; First()
                        // throws otherwise.
                        DbTeamModel team = keyValue.Value.Squad.First(f => f.TallyNrList.Contains(keyValue.Key));
                        // First pass only adds up the totals, because every row of this user needs
                        // the finished sums.
                        totalDutyTime += team.OnDutyTimeSec;
                        totalStandByTime += team.StandByTimeSec;
                    }

                    // Example: two protocols with 600 and 900 seconds of duty give both rows
                    // SumDutyTime 1500.
                    foreach (KeyValuePair<string, DbProtocolModel> keyValue in pUserList)
                    {
                        ReportUserDutyListModel ruduModel = new ReportUserDutyListModel();
                        ruduModel.UserName = u.GetFullUserName();
                        ruduModel.DutyDate = keyValue.Value.StartTime;
                        ruduModel.DutyNr = keyValue.Value.DutyNr;
                        
                        // Looks up the same team again as in the first pass; it also throws if no
                        // team holds the serial.
                        DbTeamModel currTeam = keyValue.Value.Squad.First(f => f.TallyNrList.Contains(keyValue.Key));
                        ruduModel.DutyTime = currTeam.OnDutyTimeSec;
                        ruduModel.StandByTime = currTeam.StandByTimeSec;
                        // Convert.ToInt32 turns the drill flag into 1 or 0.
                        ruduModel.IsDrill = Convert.ToInt32(keyValue.Value.IsDrill);
                        ruduModel.TeamNr = currTeam.TeamNr;
                        ruduModel.SumDutyTime = totalDutyTime;
                        ruduModel.SumStandByTime = totalStandByTime;
                        returnDataSet.Add(ruduModel);
                    }
                }
            }
            catch (Exception exc)
            {
                // The try encloses the whole user loop, so a failure for one user also skips every
                // later user.
                EvteNex.ErrorHandler.ShowException(exc);
            }
            // Holds all rows added before any error.
            return returnDataSet;
        }
        #endregion

        #region DutyList

        /// <summary>
        /// Starts PreviewDutyListReport on a thread-pool thread without waiting for it.
        /// </summary>
        public static void PreviewDutyListReportAsync(List<DbProtocolModel> pList)
        {
            PreviewDutyListReportDelegate printer = new PreviewDutyListReportDelegate(PreviewDutyListReport);
            // EndInvoke is not called, so any exception on the worker thread is not seen by the
            // caller.
            printer.BeginInvoke(pList, null, null);
        }

        /// <summary>
        /// Only the queuing of the dispatcher call is guarded by this outer try. Errors inside the
        /// queued work other than cancel or missing storage are not caught here.
        /// </summary>
        private static void PreviewDutyListReport(List<DbProtocolModel> pList)
        {
            try
            {
                // The work runs on the UI thread; this thread only queues it.
                MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                using (ListLabel ll = new ListLabel())
                {
                    // The protocol list itself is the DataSource, so the layout reads
                    // DbProtocolModel properties directly.
                    ll.DataSource = pList;
                    ll.LicensingInfo = LLLicenseInfo;
                    ll.Language = GetLanguage();
                    // The page handler adds only the logo; the duty list needs no protocol header.
                    ll.AutoDefineNewPage += new AutoDefineNewPageHandler(ll_DutyListAutoDefineNewPage);
                    ll.DefinePrintOptions += new DefinePrintOptionsHandler(ll_DefinePrintOptions);
                    try
                    {
                        string filename = string.Empty;
                        if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                        {
                            filename = "dutylist.lst";
                        }
                        else
                        {
                            filename = "dutylist_eng.lst";
                        }

                        // Export mode with the language-specific duty list layout under
                        // ReportsPath.
                        ll.Print(LlProject.List,
                            Context.RuntimeContext.ReportsPath + @"\" + filename,
                            false, LlPrintMode.Export, LlBoxType.BoxNone,
                            string.Empty, false, Context.RuntimeContext.ReportsPath);

                        OnLlClosed();
                    }
                    catch (LL_User_Aborted_Exception)
                    {
                    }
                    catch (LLSTG_NoStorage_Exception)
                    {
                    }

                }
            }));
            }
            catch (Exception exc)
            {
                // Reached only by errors raised while queuing the action.
                EvteNex.ErrorHandler.ShowException(exc);
            }
        }

        /// <summary>
        /// Opens the duty list designer on the UI thread with the given protocols as sample data;
        /// every exception inside the queued action is caught there.
        /// </summary>
        public static void EditDutyListReport(List<DbProtocolModel> pList)
        {
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                using (ListLabel ll = new ListLabel())
                {
                    ll.LicensingInfo = LLLicenseInfo;
                    ll.Language = GetLanguage();
                    ll.AutoDefineNewPage += new AutoDefineNewPageHandler(ll_DutyListAutoDefineNewPage);
                    ll.DefinePrintOptions += new DefinePrintOptionsHandler(ll_DefinePrintOptions);
                    try
                    {
                        // DataSource is set inside the try, unlike the preview, where it is set
                        // before.
                        ll.DataSource = pList;

                        string filename = string.Empty;
                        if (CbLanguage.CbLanguage.GetSelectedLanguage == CB_LANGUAGE.DE)
                        {
                            filename = "dutylist.lst";
                        }
                        else
                        {
                            filename = "dutylist_eng.lst";
                        }

                        // Opens the same layout file the preview prints.
                        ll.Design(string.Empty, LlProject.List,
                            Context.RuntimeContext.ReportsPath + @"\" + filename,
                            false);

                        OnLlClosed();
                    }
                    catch (LL_User_Aborted_Exception)
                    {
                    }
                    catch (LLSTG_NoStorage_Exception)
                    {
                    }
                    catch (Exception exc)
                    {
                        // Other errors from the designer are shown to the user.
                        EvteNex.ErrorHandler.ShowException(exc);
                    }
                }
            }));
        }

        #endregion

        #region Generic Protocol

        /// <summary>
        /// Collects operations, persons, devices and transponders for the export. A null or empty
        /// user list includes every user and every protocol in the range. Otherwise only protocols
        /// linked to one of the users are included.
        /// </summary>
        private static GenericProtocolModel GetGenericProtocolReport(DateTime start, DateTime end, List<DbUserModel> uList=null)
        {
            // The model is filled step by step; after an error the part filled so far is returned.
            GenericProtocolModel rValue = new GenericProtocolModel();
            List<CheckBox5_1_Workbench.Data.DbProtocolModel> pList = null;
            // All four flags are passed as true here.
            List<CheckBox5_1_Workbench.Data.DbProtocolModel> pListAll
                = DbInterface.GetProtocolList(start, end, true, true, true, true);
            List<DbAssignedTallyModel> aTallyList = DbInterface.GetAssignedTallyList();
            List<DbTallyModel> tallyList = DbInterface.GetTallyList();

            try
            {
                // A non-empty user list switches to the filtered branch; null or empty takes all
                // users.
                if (uList != null && uList.Count > 0)
                {
                    // One list for the whole user loop; Contains stops a protocol from being added
                    // twice.
                    pList = new List<DbProtocolModel>();
                    foreach (DbUserModel user in uList)
                    {
                        // filter by usertally
                        foreach (DbProtocolModel protocol in pListAll)
                        {
                            // The first rule adds a protocol when a tally was assigned directly to
                            // this user for that operation.
                            if (aTallyList.FirstOrDefault(f => f.ProtocolId == protocol.Id && f.UserId == user.Id)
                                != null)
                            {
                                // The direct assignment rule and the member-list rule below can
                                // both match the same protocol; the Contains checks keep it once.
                                if (!pList.Contains(protocol))
                                {
                                    pList.Add(protocol);
                                }
                            }
                            
                            // filter by memberlist
                            DbTallyModel currentTally = tallyList
                                .FirstOrDefault(f => f.UserGuid == user.Id
                                     && f.AddToUserTimeStamp <= protocol.StartTime
                                     && (f.RemoveFromUserTimeStamp == Context.RuntimeContext.DefaultTimeStamp
                                     || f.RemoveFromUserTimeStamp >= protocol.EndTime)
                                );

                            // currentTally is the first tally held by the user for the whole
                            // operation: assigned at or before StartTime and either not removed
                            // (DefaultTimeStamp) or removed at or after EndTime.
                            if (currentTally != null)
                            {
                                // No tally was assinged to the user directly during the operation
                                if (aTallyList.FirstOrDefault(f => f.ProtocolId == protocol.Id 
                                && f.UserId != user.Id) == null)
                                {
                                    // The member-list rule applies only when the protocol has no
                                    // direct tally assignment to any other user, and then needs
                                    // the user's tally serial in one of its teams.
                                    if (protocol.ContainsMember(currentTally.SerialNr))
                                    {
                                        if (!pList.Contains(protocol))
                                        {
                                            pList.Add(protocol);
                                        }
                                    }
                                }
                            }

                        }

                        // pList grows across the user loop, so later users are also matched
                        // against protocols added for earlier users.
                        List<KeyValuePair<string, DbProtocolModel>> pUserList
                        = DbInterface.GetProtocolListWithMember(user, pList, tallyList, aTallyList);

                        // The totals and rows below are built the same way as in
                        // GetUserDutyReportData.
                        int totalDutyTime = 0;
                        int totalStandByTime = 0;
                        foreach (KeyValuePair<string, DbProtocolModel> keyValue in pUserList)
                        {
                            // First throws if no team holds the serial, which ends the whole
                            // export through the catch below.
                            DbTeamModel team = keyValue.Value.Squad.First(f => f.TallyNrList.Contains(keyValue.Key));
                            totalDutyTime += team.OnDutyTimeSec;
                            totalStandByTime += team.StandByTimeSec;
                        }

                        // The rows built here are not added to rValue.
                        foreach (KeyValuePair<string, DbProtocolModel> keyValue in pUserList)
                        {
                            // These row objects are local to this loop and go out of scope after
                            // it.
                            ReportUserDutyListModel ruduModel = new ReportUserDutyListModel();
                            ruduModel.UserName = user.GetFullUserName();
                            ruduModel.DutyDate = keyValue.Value.StartTime;
                            ruduModel.DutyNr = keyValue.Value.DutyNr;

                            DbTeamModel currTeam = keyValue.Value.Squad.First(f => f.TallyNrList.Contains(keyValue.Key));
                            ruduModel.DutyTime = currTeam.OnDutyTimeSec;
                            ruduModel.StandByTime = currTeam.StandByTimeSec;
                            ruduModel.IsDrill = Convert.ToInt32(keyValue.Value.IsDrill);
                            ruduModel.TeamNr = currTeam.TeamNr;
                            ruduModel.SumDutyTime = totalDutyTime;
                            ruduModel.SumStandByTime = totalStandByTime;
                        }

                        // LastOrDefault takes the last tally in list order as the person's
                        // transponder. A user without tallies gets an empty serial.
                        DbTallyModel lastUserTally = tallyList.LastOrDefault(f => f.UserGuid == user.Id);

                        // A person entry is added for every filtered user, whether or not a
                        // protocol matched.
                        rValue.Persons.Add(new GenericPersonModel(user.Title,
                            user.FirstName,
                            user.SecondName,
                            user.LastName,
                            user.Grade,
                            user.Department,
                            user.Role,
                            user.Street,
                            user.LDKZ,
                            user.PLZ,
                            user.City,
                            user.IsMale,
                            user.Sex,
                            user.Phone1,
                            user.Phone2,
                            user.Phone3,
                            user.Email,
                            user.BOS,
                            user.DutyNr,
                            user.Guard,
                            user.ProgrIndex,
                            user.GeoInformation,
                            user.PassNr,
                            user.DrivingLicence,
                            user.HasAbility1,
                            user.HasAbility2,
                            user.IsRespiratoryCarrier,
                            user.LastExploration,
                            user.NextExploration,
                            user.LastDrill,
                            user.NextDrill,
                            user.LastBriefing,
                            user.NextBriefing,
                            user.LastStressDuty,
                            user.NextStressDuty,
                            user.Family,
                            user.Insurance,
                            user.InsuranceNr,
                            lastUserTally != null ? lastUserTally.SerialNr : ""
                            ));
                    }
                }
                else
                {
                    // Without a filter every user from GetUserList becomes a person.
                    foreach (DbUserModel user in DbInterface.GetUserList())
                    {
                        DbTallyModel lastUserTally = tallyList.LastOrDefault(f => f.UserGuid == user.Id);

                        rValue.Persons.Add(new GenericPersonModel(user.Title,
                            user.FirstName,
                            user.SecondName,
                            user.LastName,
                            user.Grade,
                            user.Department,
                            user.Role,
                            user.Street,
                            user.LDKZ,
                            user.PLZ,
                            user.City,
                            user.IsMale,
                            user.Sex,
                            user.Phone1,
                            user.Phone2,
                            user.Phone3,
                            user.Email,
                            user.BOS,
                            user.DutyNr,
                            user.Guard,
                            user.ProgrIndex,
                            user.GeoInformation,
                            user.PassNr,
                            user.DrivingLicence,
                            user.HasAbility1,
                            user.HasAbility2,
                            user.IsRespiratoryCarrier,
                            user.LastExploration,
                            user.NextExploration,
                            user.LastDrill,
                            user.NextDrill,
                            user.LastBriefing,
                            user.NextBriefing,
                            user.LastStressDuty,
                            user.NextStressDuty,
                            user.Family,
                            user.Insurance,
                            user.InsuranceNr,
                            lastUserTally != null ? lastUserTally.SerialNr : ""
                            ));
                    }
                    // All protocols in the range are exported in this branch.
                    pList = pListAll;
                }

                // Each protocol becomes one GenericOperationModel with operation, troop and member
                // levels.
                foreach (DbProtocolModel protocol in pList)
                {
                    // Stays at DateTime.MinValue unless a Checkbox 2.0 OperationEnd or
                    // OperationCanceled event is found. Open attribute end times then remain
                    // MinValue.
                    DateTime lastActionTime = DateTime.MinValue;

                    #region operation
                    // DutyNr, start and end time are copied as stored.
                    GenericOperationModel operation = new GenericOperationModel();
                    operation.OperationNumber = protocol.DutyNr;
                    operation.StartTime = protocol.StartTime;
                    // Operation attributes are processed in timestamp order, which the range
                    // chaining below depends on.
                    operation.EndTime = protocol.EndTime;

                    // add Operation Attributes
                    foreach (var attribute in protocol.Attributes
                        .Where(a => a.Scope == AttributeScope.Operation).OrderBy(a => a.TimeStamp))
                    {
                        // A repeated attribute name closes the previous entry at the new entry's
                        // timestamp. Example: values set at 10:00 and 10:05 give the ranges
                        // 10:00–10:05 and 10:05–open.
                        GenericAttriuteModel lastAGM = operation.Attributes
                            .LastOrDefault(a => a.Name == attribute.Name);
                        if (lastAGM != null)
                        {
                            lastAGM.EndTimeStamp = attribute.TimeStamp;
                        }
                        // The new entry is added with EndTimeStamp left at its default until a
                        // later value or the close-out step sets it.
                        operation.Attributes.Add(
                            new GenericAttriuteModel()
                            {
                                StartTimeStamp = attribute.TimeStamp,
                                Scope = attribute.Scope,
                                Name = attribute.Name,
                                Value = attribute.Value
                            });
                    }

                    // add Operation troops
                    foreach (DbTeamModel team in protocol.Squad.OrderBy(f => f.TeamNr))
                    {
                        // One troop per team, in TeamNr order.
                        GenericTroopModel troop = new GenericTroopModel();
                        troop.TroopNumber = team.TeamNr;
                        troop.DutyTime = team.DutyTime; ;
                        troop.Pressure = team.Pressure;
                        troop.OperationTimeSec = team.OnDutyTimeSec;
                        troop.StandByTimeSec = team.StandByTimeSec;
                        // First and Last throw for a team without actions, which aborts the
                        // export.
                        troop.StartTime = team.Actions.OrderBy(f => f.Time).First().Time;
                        troop.EndTime = team.Actions.OrderBy(f => f.Time).Last().Time;

                        // Only TeamType 1 gets a bracketed label here; type 4 stays empty in the
                        // export.
                        if (team.TeamType == 1)
                        {
                            troop.TroopType = string.Format("({0})", CbLanguage.CbLanguage.GetText(@"ProtocolProtectionTeam"));
                        }
                        else
                        {
                            troop.TroopType = string.Empty;
                        }

                        // add troop Attributes
                        foreach (var attribute in protocol.Attributes
                            .Where(a => a.Scope == AttributeScope.Troop && a.Troop.TeamNr == troop.TroopNumber)
                            .OrderBy(a => a.TimeStamp))
                        {
                            // Troop attributes are those whose Troop.TeamNr equals this troop's
                            // number, chained by name the same way as the operation attributes.
                            GenericAttriuteModel lastAGM = troop.Attributes
                                .LastOrDefault(a => a.Name == attribute.Name);
                            if (lastAGM != null)
                            {
                                lastAGM.EndTimeStamp = attribute.TimeStamp;
                            }
                            troop.Attributes.Add(
                                new GenericAttriuteModel()
                                {
                                    StartTimeStamp = attribute.TimeStamp,
                                    Scope = attribute.Scope,
                                    Name = attribute.Name,
                                    Value = attribute.Value
                                });
                        }

                        // get startPressure and endPressure
                        Queue<int> startPressure = new Queue<int>();
                        // Pressures are queued in event order and later handed to members in
                        // TallyNrList order. Example: PressureStart 300 then 280 give the first
                        // member 300 and the second 280.
                        Queue<int> endPressure = new Queue<int>();

                        // Only Checkbox 2.0 teams contribute actions and pressures. Other teams
                        // export members with pressure 0 and no actions.
                        if (team.Actions.FirstOrDefault(f => f.Action >= 1000) != null)
                        {
                            // Sorted by time with Index as tie-breaker, the same as in
                            // ParseCheckbox20Events.
                            foreach (DbActionModel action in team.Actions
                                .OrderBy(f => f.Index)
                                .OrderBy(f => f.Time))
                            {
                                GenericActionModel gAction = new GenericActionModel();
                                // The action name is the enum name; an Info value not defined in
                                // the enum gives its number as text.
                                Checkbox20EventType cb20Action = (Checkbox20EventType)action.Info;
                                gAction.TimeStamp = action.Time;
                                gAction.Action = cb20Action.ToString();
                                // Detail carries the raw key/value text of the event.
                                gAction.Detail = action.CustomReportText;


                                if (cb20Action == Checkbox20EventType.OperationEnd
                                    || cb20Action == Checkbox20EventType.OperationCanceled)
                                {
                                    // Events are sorted by time, so the last end or cancel event
                                    // of any troop sets the time. That value is carried into later
                                    // troops and protocols.
                                    lastActionTime = action.Time;
                                }
                                // The start and end pressure queues are filled only from
                                // PressureStart and PressureEnd events.
                                if (cb20Action == Checkbox20EventType.PressureStart)
                                {
                                    TTKeyValueStr ttkvs = new TTKeyValueStr('|', '~', action.CustomReportText);
                                    int tmpPressure;
                                    // A missing or non-numeric PRESSURE is skipped, so the queue
                                    // can be shorter than the member list.
                                    if (ttkvs.ContainsKey(@"PRESSURE") && int.TryParse(
                                            (string)ttkvs["PRESSURE"], out tmpPressure))
                                    {
                                        startPressure.Enqueue(tmpPressure);
                                    }
                                }
                                else if (cb20Action == Checkbox20EventType.PressureEnd)
                                {
                                    // Same parsing as for PressureStart.
                                    TTKeyValueStr ttkvs = new TTKeyValueStr('|', '~', action.CustomReportText);
                                    int tmpPressure;
                                    if (ttkvs.ContainsKey(@"PRESSURE") && int.TryParse(
                                            (string)ttkvs["PRESSURE"], out tmpPressure))
                                    {
                                        endPressure.Enqueue(tmpPressure);
                                    }
                                }

                                // Every action of the team is added, whatever its TeamId.
                                troop.Actions.Add(gAction);
                            }
                        }

                        // Fetched again for each team, although the result depends only on the
                        // protocol.
                        Dictionary<string, string> tallyDict = DbInterface.GetTallyNamesFromProtocolSquad(protocol);

                        for (int i = 0; i < team.TallyNrList.Count(); i++)
                        {
                            GenericMemberModel member = new GenericMemberModel();
                            // The stored name is a default that the tallyDict name replaces when
                            // the serial is known.
                            member.Name = team.TallyNameList[i];
                            member.Serialnumber = team.TallyNrList[i];
                            // TallyUidList may be shorter than the serial list, and missing
                            // entries become empty strings.
                            if (i < team.TallyUidList.Count)
                            {
                                member.Uid = team.TallyUidList[i];
                            }
                            else
                            {
                                member.Uid = string.Empty;
                            }
                            // A serial missing from tallyDict keeps the stored name, unlike the
                            // protocol report, which throws.
                            if (tallyDict.ContainsKey(member.Serialnumber))
                            {
                                member.Name = tallyDict[member.Serialnumber];
                            }

                            // Dequeue consumes the value, so each pressure goes to exactly one
                            // member.
                            member.StartPressure = (startPressure.Count > 0) ? startPressure.Dequeue() : 0;
                            member.EndPressure = (endPressure.Count > 0) ? endPressure.Dequeue() : 0;
                            // Members take the troop's start and end time, not times of their own.
                            member.StartTime = troop.StartTime;
                            member.EndTime = troop.EndTime;

                            // add member attributes
                            foreach (var attribute in protocol.Attributes
                                .Where(a => a.Scope == AttributeScope.Member
                                    && a.MemberSerial == member.Serialnumber
                                    )
                                .OrderBy(a => a.TimeStamp))
                            {
                                // Member attributes are matched by serial and chained by name as
                                // at the other levels.
                                GenericAttriuteModel lastAGM = member.Attributes
                                    .LastOrDefault(a => a.Name == attribute.Name);
                                if (lastAGM != null)
                                {
                                    lastAGM.EndTimeStamp = attribute.TimeStamp;
                                }
                                member.Attributes.Add(
                                    new GenericAttriuteModel()
                                    {
                                        StartTimeStamp = attribute.TimeStamp,
                                        Scope = attribute.Scope,
                                        Name = attribute.Name,
                                        Value = attribute.Value
                                    });
                            }

                            // set any member attributes end not set by the operation to the 
                            // timestamp of the last actionevent.
                            Queue<GenericAttriuteModel> endsLastActionTime = 
                                new Queue<GenericAttriuteModel>(member.Attributes
                                .Where(a => a.EndTimeStamp == DateTime.MinValue));

                            // Open member attributes get lastActionTime as it stands after this
                            // troop's events, which may come from an earlier troop or protocol.
                            while (endsLastActionTime.Count > 0)
                            {
                                endsLastActionTime.Dequeue().EndTimeStamp = lastActionTime;
                            }

                            troop.Members.Add(member);
                        }

                        // set troop attributes end not set by the operation to the 
                        // timestamp of the last actionevent.
                        Queue<GenericAttriuteModel> endsLastActionTroop =
                            new Queue<GenericAttriuteModel>(troop.Attributes
                            .Where(a => a.EndTimeStamp == DateTime.MinValue));

                        // Troop attributes are closed after all members, with the same
                        // lastActionTime.
                        while (endsLastActionTroop.Count > 0)
                        {
                            endsLastActionTroop.Dequeue().EndTimeStamp = lastActionTime;
                        }

                        // Troops are added in TeamNr order.
                        operation.Troops.Add(troop);
                    }

                    // set any operation attributes end not set by the operation to the 
                    // timestamp of the last actionevent.
                    Queue<GenericAttriuteModel> endsLastActionAttr =
                        new Queue<GenericAttriuteModel>(operation.Attributes
                        .Where(a => a.EndTimeStamp == DateTime.MinValue));

                    // Operation attributes are closed after every troop, so they get the value
                    // left by the last OperationEnd or OperationCanceled seen so far.
                    while (endsLastActionAttr.Count > 0)
                    {
                        endsLastActionAttr.Dequeue().EndTimeStamp = lastActionTime;
                    }

                    // Operations follow the order of pList.
                    rValue.Operations.Add(operation);
                    #endregion

                }



                #region devices

                // Devices are exported for every device type, independent of the date range and
                // user filter.
                List<DbDeviceTypeModel> dtList = DbInterface.GetDeviceTypesList();

                foreach (DbDeviceTypeModel dtModel in dtList)
                {
                    // One entry per device, labeled with its type's name.
                    foreach (DbDeviceModel deviceModel in dtModel.Devices)
                    {
                        rValue.Devices.Add(new GenericDeviceModel(
                            dtModel.Name,
                            deviceModel.Name,
                            deviceModel.Serial,
                            deviceModel.Manufacturer,
                            deviceModel.MaintenanceDate
                            ));
                    }
                }

                #endregion

                #region Transponders

                // Every tally is loaded and filtered below, including tallies without a user.
                List<DbTallyModel> tList = DbInterface.GetTallyList();

                foreach (DbTallyModel tally in tList)
                {
                    // With a user filter, only tallies belonging to those users are exported.
                    if (uList == null || uList.Count ==0 || uList.Any(u => u.Id == tally.UserGuid))
                    {
                        // Assignment and removal times, expiry and last seen are copied unchanged.
                        rValue.TransponderUseList.Add(new GenericTransponderUseModel(
                            tally.Name,
                            tally.FullUserName,
                            tally.SerialNr,
                            tally.Uid,
                            tally.AddToUserTimeStamp,
                            tally.RemoveFromUserTimeStamp,
                            tally.ExpiryDate,
                            tally.LastSeen
                            ));
                    }
                }

                #endregion
            }
            catch (Exception exc)
            {
                // An error partway through is shown, and the partly filled model is still
                // returned.
                EvteNex.ErrorHandler.ShowException(exc);
            }
            // The caller receives an empty model when the first step fails.
            return rValue;
        }

        /// <summary>
        /// Opens the designer for a freely chosen report file with the full export as data. Only
        /// List &amp; Label exceptions are shown; other errors thrown inside the dispatcher call
        /// are not caught here.
        /// </summary>
        public static void EditGenericProtocolReport(CbxReportMeta cbxReportMeta, DateTime startTimestamp, DateTime endTimestamp, List<DbUserModel> uList)
        {
            // Settings are loaded here only for the logo path used below.
            _settings = DbInterface.GetAppSettings();

            // uList=null für alle user
            GenericProtocolModel protocol = GetGenericProtocolReport(startTimestamp, endTimestamp, uList);
            // The model is built on the calling thread; only the designer runs on the UI thread.
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    using (ListLabel ll = new ListLabel())
                    {
                        // The single model object is wrapped; no depth limit is passed, unlike the
                        // preview.
                        ll.DataSource = new evrilix.Reporting.DataProviders.ObjectDataProvider(protocol);
                        ll.LicensingInfo = LLLicenseInfo;
                        ll.Language = GetLanguage();
                        ll.Variables.Add(@"CbLogo", Context.RuntimeContext.ReportsImagePath + @"\"
                            +_settings[Appsettings.ReportImageName], LlFieldType.Drawing);
                        // StartDate and EndDate are added as DateTime values, without a field
                        // type.
                        ll.Variables.Add(@"StartDate", startTimestamp);
                        ll.Variables.Add(@"EndDate", endTimestamp);
                        // The designer title and report file come from cbxReportMeta, not from
                        // ReportsPath.
                        ll.Design(cbxReportMeta.Name, LlProject.List, cbxReportMeta.ReportFilename, false);
                        OnLlClosed();
                    }
                }
                catch (LL_User_Aborted_Exception)
                {
                }
                catch (evrilix.Reporting.ListLabelException le)
                {
                    // Only ListLabelException errors are shown; other exception types are not
                    // caught in this action.
                    EvteNex.ErrorHandler.ShowException(le);
                }

            }));
        }

        /// <summary>
        /// Builds the export model and prints it in Export mode from the report file named in
        /// cbxReportMeta.
        /// </summary>
        public static void PreviewGenericProtocolReport(CbxReportMeta cbxReportMeta, DateTime startTimestamp, DateTime endTimestamp, List<DbUserModel> uList)
        {
            // Settings are loaded for the logo path used in the queued action.
            _settings = DbInterface.GetAppSettings();

            // uList=null für alle user
            GenericProtocolModel protocol = GetGenericProtocolReport(startTimestamp, endTimestamp, uList);

            // _dbProtocol is set here but the generic report reads nothing from it.
            _dbProtocol = DbInterface.GetLastProtocol();
            // Only the printing is queued; the model is already complete at this point.
            MainWindow.mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    using (ListLabel ll = new ListLabel())
                    {
                        // The second argument limits how deep nested objects are mapped by the
                        // data provider.
                        ll.DataSource = new evrilix.Reporting.DataProviders.ObjectDataProvider(protocol, 4);
                        // Licensing, language, logo and dates are set the same way as in the
                        // designer.
                        ll.LicensingInfo = LLLicenseInfo;
                        ll.Language = GetLanguage();
                        ll.Variables.Add(@"CbLogo", Context.RuntimeContext.ReportsImagePath + @"\"
                            +_settings[Appsettings.ReportImageName], LlFieldType.Drawing);
                        ll.Variables.Add(@"StartDate", startTimestamp);
                        ll.Variables.Add(@"EndDate", endTimestamp);
                        ll.DefinePrintOptions += new DefinePrintOptionsHandler(ll_DefinePrintOptions);
                        // The system temp folder is passed as the last argument, where the other
                        // previews pass ReportsPath.
                        ll.Print(
                            LlProject.List,
                            cbxReportMeta.ReportFilename,
                            false, LlPrintMode.Export, LlBoxType.BoxNone,
                            cbxReportMeta.Name,
                            false,
                            Path.GetTempPath()
                            );
                        // Raised only after Print returns without an exception.
                        OnLlClosed();
                    }
                }
                catch (LL_User_Aborted_Exception)
                {
                }
                catch (evrilix.Reporting.ListLabelException le)
                {
                    // Non-List & Label exceptions pass this catch.
                    EvteNex.ErrorHandler.ShowException(le);
                }

            }));
        }

        #endregion

        /// <summary>
        /// German is chosen only for DE. Every other selection falls back to English.
        /// </summary>
        private static LlLanguage GetLanguage()
        {
            // The same test on the selected language as the layout file choice in the entry
            // points.
            switch (CbLanguage.CbLanguage.GetSelectedLanguage)
            {
                case CB_LANGUAGE.DE:
                    return LlLanguage.German;
                default:
                    return LlLanguage.English;
            }
        }

        #region Events

        /// <summary>
        /// Raised with a null sender after each report run, on the dispatcher thread when called
        /// from a queued action.
        /// </summary>
        private static void OnLlClosed()
        {
            // The null check skips raising when no handler is attached.
            if (LlClosed != null)
            {
                LlClosed(null, EventArgs.Empty);
            }
        }

        #endregion
    }
}
