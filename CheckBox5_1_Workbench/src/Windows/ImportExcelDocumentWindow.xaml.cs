/*
 * Lets the user map the columns of an Excel workbook onto user or parameter properties, then
 * imports the data rows on a background thread. The constructor picks the mode from the model
 * type, wires the start button and fills the combo box item list that both modes share. When the
 * window loads, a file dialog selects the workbook, and each non-empty cell of the first sheet's
 * header row becomes a read-only text box paired with a combo box; the choices are kept in a table
 * from column index to property name. Starting the import runs a row reader through an
 * asynchronous delegate call; it sets properties by reflection and either writes users to the
 * database or collects parameters in a list. A completion callback returns to the dispatcher to
 * report errors or success, publish an update through the main window's controller and close the
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DbInterface = CheckBox5_1_Workbench.Data.DbInterface;
using CheckBox5_1_Workbench.Util;
using Forms = System.Windows.Forms;
using CheckBox5_1_Workbench.Data;
using System.Reflection;
using Infragistics.Documents.Excel;
using Microsoft.Win32;
using EvteNex;

namespace CheckBox5_1_Workbench.Windows
{
    using CbLanguage = CheckBox5_1_Workbench.CbLanguage.CbLanguage;
    /// <summary>
    /// Interaction logic for ImportExceldocumentWindow.xaml
    /// </summary>
    public partial class ImportExcelDocumentWindow : Window
    {
        #region Delegates

        /// <summary>
        /// Delegate types that exist only so ImportData and ImportParameterData can be started on a
        /// thread-pool thread with BeginInvoke, with a callback that runs when the method finishes.
        /// </summary>
        private delegate void ImportDataDelegate();
        private delegate void ImportParameterDataDelegate();
        #endregion

        #region Fields

        /// <summary>
        /// Maps a spreadsheet column index to the name of the model property it fills; an empty
        /// name means "do not import", and both import loops skip such entries. Filled by
        /// ReadDocumentHeader and updated by cBox_SelectionChanged.
        /// </summary>
        private Dictionary<int, string> _importTable = new Dictionary<int, string>();
        /// <summary>
        /// Item source shared by every column combo box. Depending on the mode, it holds either the
        /// user items or the parameter items, never both, because the constructor fills it for one
        /// mode only.
        /// </summary>
        private List<Object> _userComboBoxItems = new List<Object>();
        private String _fileName = String.Empty;
        /// <summary>
        /// Set by ImportParameterData only after every row has been read, and then handed to the
        /// controller by the parameter callback.
        /// </summary>
        private List<DbParameterModel> _importedParameters;
        /// <summary>
        /// Per-cell conversion failures from the user import. The import keeps going after each
        /// one, and they are shown together once it ends.
        /// </summary>
        List<String> _errorList = new List<String>();

        /// <summary>
        /// Shared height of each text box and combo box, so a header cell and its mapping combo box
        /// line up side by side in their two panels.
        /// </summary>
        private const Int32 _rowHeight = 26;

        /// <summary>
        /// Holds any exception that stops the user import. ImportDataCallback reads it instead of
        /// calling EndInvoke.
        /// </summary>
        Exception _importException = null;
        #endregion

        #region Constructors

        /// <summary>
        /// Sets up the window for user import when given DbUserModel, or for parameter import when
        /// given DbParameterModel. For any other type the start button gets no handler and the
        /// combo boxes get no items.
        /// </summary>
        public ImportExcelDocumentWindow(Type importType)
        {
            // Must run first, because both setup methods reach named controls such as
            // startImportButton.
            InitializeComponent();

            #region User Import

            if (importType == typeof(DbUserModel))
            {
                ImportUserDocumentWindow();
            }

            #endregion

            #region Parameter Import

            else if (importType == typeof(DbParameterModel))
            {
                ImportParameterDocumentWindow();
            }

            #endregion
        }
        #endregion

        #region User Import

        #region Methods

        /// <summary>
        /// Shows the "delete existing users" option and fills the combo box items with the user
        /// properties a column can be mapped to.
        /// </summary>
        public void ImportUserDocumentWindow()
        {
            this.deleteUserTable_CheckBox.Visibility = Visibility.Visible;
            this.startImportButton.Click += ImportUserStart_ClickEvent;
            InitUserComboBoxItems();
        }

        /// <summary>
        /// Each item pairs a localized label with a DbUserModel property name. TallyNr, TallyName
        /// and TallyDate are handled by name inside ImportData and do not need a matching property.
        /// The first item's empty name is the "don't import" default that every combo box starts
        /// on.
        /// </summary>
        private void InitUserComboBoxItems()
        {
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserImportDontImport"), String.Empty));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditTitle"), "Title"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditFirstName"), "FirstName"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditSecondName"), "SecondName"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLastName"), "LastName"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditGrade"), "Grade"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditDepartment"), "Department"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditRole"), "Role"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditBelonging"), "Organisation"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditStreet"), "Street"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserImportLDKZ"), "LDKZ"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserImportPLZ"), "PLZ"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserImportCity"), "City"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditGender"), "IsMale"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditPhone1"), "Phone1"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditPhone2"), "Phone2"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditPhone3"), "Phone3"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditMail"), "Email"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditBOS"), "BOS"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditDutyNr"), "DutyNr"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditGuard"), "Guard"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditProgIndex"), "ProgrIndex"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditGeo"), "GeoInformation"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditPassNr"), "PassNr"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditDriving"), "DrivingLicence"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditAbility1"), "HasAbility1"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditAbility2"), "HasAbility2"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditIsRespiratoryCarrier"), "IsRespiratoryCarrier"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditTallyNr"), "TallyNr"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditTallyName"), "TallyName"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditTallyDate"), "TallyDate"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLastExploration"), "LastExplorationView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditNextExploration"), "NextExplorationView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLastDrill"), "LastDrillView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditNextDrill"), "NextDrillView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLastStressDuty"), "LastStressDutyView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditNextStressDuty"), "NextStressDutyView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLastBriefing"), "LastBriefingView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditNextBriefing"), "NextBriefingView"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditFamily"), "Family"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditInsurance"), "Insurance"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditInsuranceNr"), "InsuranceNr"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditLogin"), "CanLogin"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditPw"), "PwHash"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserEditDispUserData"), "DispUserData"));
        }

        #endregion

        #region Ereignishandling

        /// <summary>
        /// Disables the start button so the import cannot start twice; ImportDataCallback enables
        /// it again.
        /// </summary>
        private void ImportUserStart_ClickEvent(object sender, RoutedEventArgs e)
        {
            this.startImportButton.IsEnabled = false;

            // The old user list is removed here on the UI thread, before the background import
            // starts, so the new rows never meet the rows being deleted.
            if (this.deleteUserTable_CheckBox.IsChecked.GetValueOrDefault())
            {
                // Uses the dispatcher, so this text appears only after the handler returns.
                DisplayStatusText("Bestehende Prsonenliste löschen ...");
                List<Guid> userIds = new List<Guid>();

                foreach (DbUserModel user in DbInterface.GetUserList())
                {
                    userIds.Add(user.Id);
                }

                DbInterface.RemoveUserById(userIds);
            }

            // Runs ImportData on a thread-pool thread; ImportDataCallback is invoked on that
            // thread when it finishes.
            new ImportDataDelegate(ImportData).BeginInvoke(ImportDataCallback, null);
        }

        /// <summary>
        /// Runs on the worker thread, so every UI step is queued on the dispatcher. The import's
        /// exception and errors come from fields, not from EndInvoke.
        /// </summary>
        private void ImportDataCallback(IAsyncResult result)
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this._importException != null)
                {
                    ErrorHandler.ShowException(this._importException);
                }

                // Joins every cell error with CRLF into one message. For example, two failed cells
                // give "error1\r\nerror2\r\n".
                if (this._errorList.Any())
                {
                    String errorlistStr = String.Empty;
                    foreach (String error in this._errorList)
                    {
                        errorlistStr += error;
                        errorlistStr += "\r\n";
                    }

                    ErrorHandler.ShowException(errorlistStr);
                }

                // The success message appears only when there was neither a fatal exception nor
                // any cell error.
                if (!this._errorList.Any() && this._importException == null)
                {
                    Forms.MessageBox.Show(CbLanguage.GetText("InfoDataImportCompleted"));
                }

                this.startImportButton.IsEnabled = true;
                // Tells the controller that user data changed. This happens even after a failed
                // import, since rows added before the failure stay in the database.
                MainWindow._controller.PublishUpdate(typeof(DbUserModel));

                Close();
            }));
        }

        /// <summary>
        /// Reads every worksheet. The first row of each sheet is skipped as a header, and each
        /// later row becomes one DbUserModel that is saved with AddUser. Any exception outside the
        /// per-cell handling ends the import and is stored in _importException.
        /// </summary>
        private void ImportData()
        {
            try
            {
                Workbook wb = Workbook.Load(this._fileName);

                // Default organisation for every user; a mapped Organisation column can replace it
                // for a single row.
                DbOrganisationModel organisation = DbInterface.GetOrganisationById(Guid.Empty);
                DbInterface.GetTallyBySerialNr(String.Empty, Guid.Empty);

                Dictionary<string, Guid> existUserIdDict = DbInterface.GetUserIdDict();
                int i = 1;
                foreach (Worksheet sheet in wb.Worksheets)
                {
                    foreach (WorksheetRow row in sheet.Rows)
                    {
                        if (row.Index > 0)
                        {
                            DbUserModel currentUser = new DbUserModel();
                            currentUser.Organisation = organisation;
                            // Each row asks for its own tally object, which the TallyNr, TallyName
                            // and TallyDate columns fill and which is only stored if a serial
                            // number ends up set.
                            currentUser.Tally = DbInterface.GetTallyBySerialNr(String.Empty, Guid.Empty);

                            // Schleife zum Hinzufügen von allen zu importierenden Daten
                            foreach (KeyValuePair<int, string> dbMapping in this._importTable.Where(f => f.Value.Length > 0))
                            {
                                // Errors are caught per cell, so one bad value is recorded and the
                                // rest of the row is still imported and saved.
                                try
                                {
                                    Object pConvertObj = null;
                                    // The mapped name is looked up as a public property of
                                    // DbUserModel. Names with no such property fall into the
                                    // switch below, which writes to the tally instead.
                                    PropertyInfo info = currentUser.GetType().GetProperty(dbMapping.Value);
                                    Object cellValueObj = row.Cells[dbMapping.Key].Value;

                                    // Weg zum schreiben wenn die Tabelle in eine andere geschrieben werden soll
                                    if (info == null)
                                    {
                                        switch (dbMapping.Value)
                                        {
                                            case "TallyDate":
                                                if (cellValueObj == null)
                                                {
                                                    // Inside the switch, continue moves on to the next
                                                    // mapped column and skips the SetValue at the end.
                                                    continue;
                                                }

                                                double oaDate;
                                                // The tally date must be a numeric OLE Automation
                                                // date, which is how Excel stores dates. Text that
                                                // cannot be read as a double is skipped silently,
                                                // with no error.
                                                if (!double.TryParse(cellValueObj.ToString(), out oaDate))
                                                {
                                                    continue;
                                                }

                                                currentUser.Tally.AddToUserTimeStamp = DateTime.FromOADate(oaDate);
                                                continue;
                                            case "TallyNr":
                                                if (cellValueObj == null)
                                                {
                                                    continue;
                                                }
                                                currentUser.Tally.SerialNr = cellValueObj.ToString();
                                                continue;
                                            case "TallyName":
                                                if (cellValueObj != null)
                                                {
                                                    currentUser.Tally.Name = cellValueObj.ToString();
                                                }
                                                continue;
                                        }

                                        // Any other name without a matching property is ignored
                                        // without an error.
                                        continue;
                                    }

                                    #region DateTime

                                    // Nullable dates may arrive as Excel serial numbers or as date
                                    // text. A null or empty cell leaves pConvertObj null, so the
                                    // property is set to null.
                                    if (info.PropertyType == typeof(DateTime?))
                                    {
                                        if (cellValueObj != null)
                                        {
                                            // Datum, Zeit bilden wenn nur Teilinfos gefüllt wurden
                                            if (cellValueObj.ToString().Any())
                                            {
                                                // Here "parsed" stays true only while no conversion
                                                // has worked; either successful branch sets it to
                                                // false.
                                                bool parsed = true;
                                                // Ermitteln ob es ein Int, Double oder Datum/Zeit und dementsprechend umformen
                                                // aus Excel workbook
                                                try
                                                {
                                                    Double doubleId = 0d;
                                                    // Numeric cells are read as OLE Automation dates;
                                                    // for example, 1.5 becomes noon on the day after the
                                                    // OADate epoch.
                                                    if (double.TryParse(cellValueObj.ToString(), out doubleId))
                                                    {
                                                        pConvertObj = DateTime.FromOADate(doubleId);
                                                        parsed = false;
                                                    }
                                                }
                                                catch (Exception) { }

                                                // direkt umwandeln
                                                try
                                                {
                                                    // This runs even when the numeric branch succeeded,
                                                    // so if the text also parses as a date, this result
                                                    // replaces the OADate value.
                                                    pConvertObj = DateTime.Parse(cellValueObj.ToString());
                                                    parsed = false;
                                                }
                                                catch (Exception) { }

                                                // Neither conversion worked, so the exception is
                                                // thrown and the catch below records it as a cell
                                                // error for this row.
                                                if (parsed)
                                                {
                                                    // Exception wenn das Datum nicht umgewandelt werden konnte
                                                    throw new Exception("Invalid DateTime format!");
                                                }
                                            }
                                        }
                                    }

                                    #endregion

                                    #region Organisation

                                    else if (info.PropertyType == typeof(DbOrganisationModel))
                                    {
                                        if (cellValueObj != null)
                                        {
                                            // Finds the organisation by the cell text. If none is
                                            // found, pConvertObj stays null and SetValue writes
                                            // null over the default organisation.
                                            DbOrganisationModel organisationModel = DbInterface.GetOrganisationByName(cellValueObj.ToString(),true);
                                            if (organisationModel != null)
                                            {
                                                pConvertObj = organisationModel;
                                                currentUser.OrganisationId = organisationModel.Id;
                                            }
                                        }
                                    }
                                    #endregion

                                    #region IsMale

                                    else if (info.Name == "IsMale")
                                    {
                                        // Bei einem Link mit IsMale rechts immer "M" oder "F" (Weiblich/ Männlich über das Programm eingestellt)
                                        if (Object.Equals(row.Cells[dbMapping.Key].Value, "M"))
                                        {
                                            // "M" maps to true and "F" to false. Any other value,
                                            // such as a boolean cell, goes through
                                            // Convert.ChangeType, which throws for text it cannot
                                            // read as a bool.
                                            pConvertObj = true;
                                        }
                                        else if (Object.Equals(row.Cells[dbMapping.Key].Value, "F"))
                                        {
                                            pConvertObj = false;
                                        }
                                        else
                                        {
                                            pConvertObj = Convert.ChangeType(row.Cells[dbMapping.Key].Value, info.PropertyType);
                                        }
                                    }
                                    #endregion

                                    else
                                    {
                                        // Any other property is converted straight to its declared
                                        // type. A failed conversion throws and is recorded as a
                                        // cell error.
                                        pConvertObj = Convert.ChangeType(row.Cells[dbMapping.Key].Value, info.PropertyType);
                                    }

                                    info.SetValue(currentUser, pConvertObj, null);
                                }
                                catch (Exception) // alle Fehler auffangen, günstig für Nutzer
                                {
                                    // The row number is made 1-based to match Excel's row labels;
                                    // row index 4 is reported as row 5.
                                    this._errorList.Add(String.Format(CbLanguage.GetText("UserImportError"), row.Index + 1, dbMapping.Value));
                                }
                            }

                            // i counts data rows across all sheets, while the total is the current
                            // sheet's row count including its header; the first data row of an
                            // 11-row sheet shows "1 of 11".
                            DisplayStatusText(String.Format("Zeile {0} von {1} ausgelesen", i, sheet.Rows.Count()));

                            // falls vorhanden FullName Id überschreiben
                            if (existUserIdDict.ContainsKey(currentUser.GetFullUserName()))
                            {
                                // A user whose full name already exists gets the existing Id, so
                                // the saved record carries that Id instead of a new one.
                                currentUser.Id = existUserIdDict[currentUser.GetFullUserName()];
                            }

                            // The clone's tally is what gets inserted, and the tally returned from
                            // the insert then replaces currentUser.Tally along with its Id.
                            DbUserModel clonedUser = currentUser.DeepClone();

                            // A tally is only stored when a serial number was imported, and it is
                            // linked to the user's Id, which may be the reused one.
                            if (!String.IsNullOrEmpty(clonedUser.Tally.SerialNr))
                            {
                                currentUser.Tally = DbInterface.InsertUserTally(clonedUser.Tally, currentUser.Id, true);
                                currentUser.TallyId = currentUser.Tally.Id;
                            }

                            DbInterface.AddUser(currentUser);

                            i++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The import stops here; users saved before the failure are not removed.
                this._importException = ex;
            }
        }

        #endregion

        #endregion

        #region Parameter Import

        #region Methods

        /// <summary>
        /// Wires the start button for parameter import and fills the combo box items with parameter
        /// property names.
        /// </summary>
        public void ImportParameterDocumentWindow()
        {
            this.startImportButton.Click += ImportParameterStart_ClickEvent;
            InitParameterComboBoxItems();
        }

        /// <summary>
        /// Calls EndInvoke on the delegate taken from the AsyncResult, which rethrows any exception
        /// ImportParameterData raised on the worker thread, so the dispatcher block can report it.
        /// </summary>
        private void ImportParameterDataCallback(IAsyncResult result)
        {
            Exception importException = null;
            try
            {
                ((ImportParameterDataDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
            }
            catch (Exception ex)
            {
                importException = ex;
            }

            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs on the UI thread. The imported parameters are published only after a
                // successful run, and the window closes either way.
                this.startImportButton.IsEnabled = true;
                if (importException != null)
                {
                    ErrorHandler.ShowException(importException);
                }
                else
                {
                    Forms.MessageBox.Show(CbLanguage.GetText("InfoDataImportCompleted"));
                    // The parameters are handed to the controller for CbParameterControl; this
                    // method does not write them to the database.
                    MainWindow._controller.PublishUpdate(new Type[] { typeof(Controls.CbParameterControl) }, _importedParameters);
                }

                Close();
            }));
        }

        private void ImportParameterStart_ClickEvent(object sender, RoutedEventArgs e)
        {
            this.startImportButton.IsEnabled = false;

            // Runs ImportParameterData on a thread-pool thread, with ImportParameterDataCallback
            // called when it completes.
            new ImportParameterDataDelegate(ImportParameterData).BeginInvoke(ImportParameterDataCallback, null);
        }

        /// <summary>
        /// Reads every sheet, skipping row 0 of each as a header, and converts each mapped cell
        /// straight to its property's type. There is no per-cell catch, so the first failure ends
        /// the whole import and reaches the callback through EndInvoke.
        /// </summary>
        private void ImportParameterData()
        {
            Workbook wb = Workbook.Load(this._fileName);

            List<DbParameterModel> parameter = new List<DbParameterModel>();
            int i = 1;
            foreach (Worksheet sheet in wb.Worksheets)
            {
                foreach (WorksheetRow row in sheet.Rows)
                {
                    if (row.Index > 0)
                    {
                        DbParameterModel currentParameter = new DbParameterModel();

                        foreach (KeyValuePair<int, string> dbMapping in this._importTable.Where(f => f.Value.Length > 0))
                        {
                            Object pConvertObj = null;
                            PropertyInfo info = currentParameter.GetType().GetProperty(dbMapping.Value);

                            // An empty cell gives a null value, which Convert.ChangeType returns
                            // as null for reference types and rejects for value types.
                            pConvertObj = Convert.ChangeType(row.Cells[dbMapping.Key].Value, info.PropertyType);

                            info.SetValue(currentParameter, pConvertObj, null);
                        }

                        DisplayStatusText(String.Format("Zeile {0} von {1} ausgelesen", i, sheet.Rows.Count()));

                        parameter.Add(currentParameter);

                        i++;
                    }
                }
            }
            // Assigned only after every row has been read, so the callback never publishes a
            // partly filled list.
            _importedParameters = parameter;
        }

        /// <summary>
        /// Fills the same shared list as the user mode, so the combo boxes created in
        /// ReadDocumentHeader show these parameter properties.
        /// </summary>
        private void InitParameterComboBoxItems()
        {
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("UserImportDontImport"), String.Empty));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterNr"), "ParameterNr"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterValue"), "Value"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterOrgPara"), "OrganisationValue"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterMin"), "MinValue"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterMax"), "MaxValue"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterAttribut"), "Attribut"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterParGroup"), "Name"));
            this._userComboBoxItems.Add(new ImportComboBoxItem(CbLanguage.GetText("ParameterDescription"), "Description"));
        }

        #endregion

        #endregion

        #region UserControls

        /// <summary>
        /// The combo box's Tag holds the column index set in ReadDocumentHeader. The indexer
        /// overwrites that column's mapping with the newly chosen property name, and an empty name
        /// turns the column off.
        /// </summary>
        private void cBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cBox = sender as ComboBox;
            ImportComboBoxItem selItem = e.AddedItems[0] as ImportComboBoxItem;

            this._importTable[int.Parse(cBox.Tag.ToString())] = selItem.DbColName;
        }

        /// <summary>
        /// Queues the text on the dispatcher, so the background import threads can call it. Updates
        /// appear in order, but after the call returns.
        /// </summary>
        private void DisplayStatusText(String text)
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.statusTextBlock.Text = text;
            }));
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Closes the window without importing. An import already running on the worker thread is
        /// not stopped by this.
        /// </summary>
        private void CancelClick_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Helper

        /// <summary>
        /// Builds one text box and mapping combo box per non-empty cell in the first row of the
        /// first worksheet. Columns with an empty header get no mapping, so they are never
        /// imported.
        /// </summary>
        private void ReadDocumentHeader()
        {
            WorksheetRow headerRow = Workbook.Load(this._fileName).Worksheets[0].Rows.First();

            foreach (var headerCell in headerRow.Cells)
            {
                TextBox tBox = new TextBox();
                tBox.Text = headerCell.GetText();
                tBox.IsReadOnly = true;
                tBox.Height = _rowHeight;

                if (tBox.Text.Length > 0)
                {
                    ComboBox cBox = new ComboBox();
                    cBox.DisplayMemberPath = "Text";
                    cBox.ItemsSource = this._userComboBoxItems;
                    cBox.Tag = headerCell.ColumnIndex;
                    cBox.Height = _rowHeight;
                    // Starts on the "don't import" item unless a label matches the header text
                    // exactly. A sheet whose headers equal the localized labels is therefore
                    // mapped automatically.
                    cBox.SelectedIndex = 0;

                    var selectComboItem = _userComboBoxItems.Where(f => ((ImportComboBoxItem)f).Text == tBox.Text).FirstOrDefault();

                    if (selectComboItem != null)
                    {
                        cBox.SelectedItem = selectComboItem;
                    }

                    // The handler is attached only after the initial selection is set, so it does
                    // not fire for it; the initial mapping is recorded with Add below instead.
                    cBox.SelectionChanged += new SelectionChangedEventHandler(cBox_SelectionChanged);

                    // Once the first panel holds 20 combo boxes, further columns go into the
                    // second pair of panels, keeping each header next to its combo box.
                    if (this.dbStackPanel.Children.Count < 20)
                    {
                        dbStackPanel.Children.Add(cBox);
                        docStackPanel.Children.Add(tBox);
                    }
                    else
                    {
                        dbStackPanel2.Children.Add(cBox);
                        docStackPanel2.Children.Add(tBox);
                    }

                    ImportComboBoxItem iCBI = cBox.SelectedItem as ImportComboBoxItem;

                    // Records the initial choice for this column, which is an empty name unless a
                    // label matched the header.
                    this._importTable.Add(headerCell.ColumnIndex, iCBI.DbColName);
                }
            }
        }

        /// <summary>
        /// Asks for the workbook, builds the mapping controls from its header and shows how many
        /// data rows it has. Cancelling the dialog closes the window.
        /// </summary>
        private void LoadDocument()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = "xls";
            ofd.Filter = "Microsoft Excel |*.xls;*.xlsx";

            // ShowDialog returns a nullable bool; false and cancel both lead to Close.
            if (ofd.ShowDialog().Value)
            {
                this._fileName = ofd.FileName;

                ReadDocumentHeader();

                // The workbook is loaded again here only to count rows.
                var workbook = Workbook.Load(this._fileName);

                int count = 0;
                foreach (Worksheet currSheet in workbook.Worksheets)
                {
                    count += currSheet.Rows.Count();
                }

                // Header abziehen
                count -= 1;

                this.statusTextBlock.Text = String.Format(CbLanguage.GetText("UserImportDataRowCount"), count);
            }
            else
            {
                Close();
            }
        }

        #endregion

        /// <summary>
        /// The file dialog is opened once the window has loaded, so the window is already on screen
        /// behind it.
        /// </summary>
        private void Loaded_Event(object sender, RoutedEventArgs e)
        {
            LoadDocument();
        }
    }

    /// <summary>
    /// Helper CLass
    /// </summary>
    class ImportComboBoxItem
    {
        #region Properties

        /// <summary>
        /// Label shown in the combo box through DisplayMemberPath, and compared with the header
        /// text for automatic selection.
        /// </summary>
        public String Text { get; set; }

        /// <summary>
        /// Property name written into _importTable; an empty value means the column is not
        /// imported.
        /// </summary>
        public String DbColName { get; set; }

        #endregion

        public ImportComboBoxItem(String text, String dbColName)
        {
            Text = text;
            DbColName = dbColName;
        }
    }
}
