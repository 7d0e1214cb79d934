using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Controls;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Reports;
using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.Windows;

namespace CheckBox5_1_Workbench
{
    /// <summary>
    /// Start screen: hosts one screen at a time through the ControlController and opens the windows
    /// that work on the connected CheckBox after reading the data they need.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor. It is static so that other screens reach the window without a
        /// reference.
        /// </summary>
        public static MainWindow mainWindow;
        /// <summary>
        /// Created in the constructor over contentPanel's children. The controls call it through
        /// this field, so they work only after a MainWindow exists.
        /// </summary>
        public static ControlController _controller;

        /// <summary>
        /// Device reads started from the menu, by request; the completion event opens the screen
        /// with the result. A read that never completes is replaced by the next click.
        /// </summary>
        private readonly Dictionary<DC_REQ, Action<object>> _pendingReads = new Dictionary<DC_REQ, Action<object>>();

        public MainWindow()
        {
            InitializeComponent();
            mainWindow = this;
            // After a login the login window was the application's main window.
            Application.Current.MainWindow = this;
            // The controller adds and removes screens in contentPanel.Children; the menu handlers
            // below that add to it directly share the same collection.
            _controller = new ControlController(contentPanel.Children, this);
            new Progress(this);

            // The Service menu is shown only for that user level, and only as it stands at
            // construction.
            serviceMenu.Visibility = Context.RuntimeContext.Authorization.Userlevel == USERLEVEL.TORVEDEX ? Visibility.Visible : Visibility.Collapsed;

            CommInterface.ProcessDataComm_CompletedEvent += CommInterface_ProcessDataComm_CompletedEvent;
            // The event is reached through the type, so the handler is removed on Closed;
            // otherwise the event would keep this window referenced.
            Closed += (s, e) => CommInterface.ProcessDataComm_CompletedEvent -= CommInterface_ProcessDataComm_CompletedEvent;

            // The protocol screen opens on Loaded, once the window and its panel exist.
            Loaded += (s, e) => _controller.OpenControl(ControlType.Protocol);
        }

        public MainWindow(DbUserModel user) : this()
        {
            // Appends the user's name to the title, for example "Title - First Last".
            Title = string.Format("{0} - {1} {2}", Title, user.FirstName, user.LastName);
        }

        #region Device reads

        private void ReadFromCheckBox(DC_REQ req, Action<object> open)
        {
            // The action is registered before the request starts, so a completion that arrives at
            // once still finds it. A second click before completion overwrites the action: the
            // first completion then runs it, and the later one finds nothing.
            _pendingReads[req] = open;
            CommInterface.ProcessDataCommAsync(req);
        }

        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, ProcessDataComm_EventArgs eventArgs)
        {
            Action<object> open;
            // Completions for requests not started here are ignored.
            if (!_pendingReads.TryGetValue(eventArgs.RequestId, out open)) return;
            // Removed before the error check, so a failed read leaves nothing pending and the next
            // click starts afresh.
            _pendingReads.Remove(eventArgs.RequestId);
            // A failed read opens nothing.
            if (eventArgs.HasError) return;

            // A failing cast or window in the action is shown instead of escaping the event
            // handler.
            try
            {
                open(eventArgs.Result);
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }

        /// <summary>
        /// The board type is known only after a connection, so one is made first when needed.
        /// </summary>
        private static bool IsCheckbox20()
        {
            // Returns false when no connection can be made; callers then check IsConnected
            // themselves.
            if (!CommInterface.IsConnected && !CommInterface.CbConnect()) return false;
            return CommInterface.GetConnectionType() == CONN_TYPE.Checkbox20;
        }

        #endregion

        #region Menu: File

        private void AppSettings_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new AppSettingsWindow());
        }

        private void LicManager_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new LicManagerWindow());
        }

        private void Migration_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new MigrationWindow());
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Menu: View

        private void Protocols_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.Protocol);
        }

        private void Users_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.UserList);
        }

        private void Organisations_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.OrganisationalUnit);
        }

        private void Devices_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.Devices);
        }

        private void SystemEvents_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.SystemEvents);
        }

        /// <summary>
        /// These two lists load themselves on Loaded and have no initializer, so they are placed
        /// directly instead of through the ControlController.
        /// </summary>
        private void Tallies_Click(object sender, RoutedEventArgs e)
        {
            // The current screen is closed first, so the panel holds only the new list.
            _controller.CloseActualControl();
            contentPanel.Children.Add(new CbTallyistControl());
        }

        private void CheckBoxes_Click(object sender, RoutedEventArgs e)
        {
            _controller.CloseActualControl();
            contentPanel.Children.Add(new CbCheckBoxListControl());
        }

        #endregion

        #region Menu: CheckBox

        private void ReadProtocols_Click(object sender, RoutedEventArgs e)
        {
            // Only signals the protocol screen through PublishUpdate; the read result is not used
            // here.
            ReadFromCheckBox(DC_REQ.READ_PROTOCOL, r => _controller.PublishUpdate(typeof(CbProtocolControl)));
        }

        private void Parameters_Click(object sender, RoutedEventArgs e)
        {
            // The read parameters are handed to the Parameters screen as its argument.
            ReadFromCheckBox(DC_REQ.READ_PARAMETERS, r => _controller.OpenControl(ControlType.Parameter, r));
        }

        /// <summary>
        /// CheckBox 2.0 attributes are kept in the database and sent from their own screen; the 5.1
        /// attributes are read from the box.
        /// </summary>
        private void Attributes_Click(object sender, RoutedEventArgs e)
        {
            // IsCheckbox20 connects when needed, so the else branch runs only with a CheckBox 5.1
            // connection. With no connection at all, nothing opens.
            if (IsCheckbox20())
            {
                _controller.OpenControl(ControlType.Attribut);
            }
            else if (CommInterface.IsConnected)
            {
                ReadFromCheckBox(DC_REQ.READ_ATTRIBUTE, r => _controller.OpenWindow(new AttributWindow((List<DbAttributModel>)r)));
            }
        }

        private void CheckBoxSettings_Click(object sender, RoutedEventArgs e)
        {
            ReadFromCheckBox(DC_REQ.READ_CBSETTINGS, r =>
            {
                // Element 1 is cast to string and element 2 is converted to ushort. A value
                // outside 0 to 65535 throws, and the completion handler shows it.
                var settings = (object[])r;
                _controller.OpenWindow(new CheckBoxSettingsWindow((string)settings[1], Convert.ToUInt16(settings[2])));
            });
        }

        private void DateTime_Click(object sender, RoutedEventArgs e)
        {
            // The date and time arrive as the first element of an object array.
            ReadFromCheckBox(DC_REQ.READ_DATETIME, r => _controller.OpenWindow(new DateTimeWindow((DateTime)((object[])r)[0])));
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            ReadFromCheckBox(DC_REQ.READ_LOCK_STATUS, r => _controller.OpenWindow(new CheckBoxLockWindow((List<DbParameterModel>)r)));
        }

        private void Checkbox20_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenControl(ControlType.Checkbox20);
        }

        /// <summary>
        /// The firmware files and the loader are for the CheckBox 5.1 only.
        /// </summary>
        private void FirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            // IsCheckbox20 may open a connection. A CheckBox 2.0 or a failed connection stops
            // here.
            if (IsCheckbox20() || !CommInterface.IsConnected) return;
            ReadFromCheckBox(DC_REQ.READ_FW_VERSION, r => _controller.OpenWindow(new FirmwareUpdateWindow((string)r)));
        }

        #endregion

        #region Menu: Import / Export

        private void ImportUsers_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new ImportExcelDocumentWindow(typeof(DbUserModel)));
        }

        private void ImportParameters_Click(object sender, RoutedEventArgs e)
        {
            // The import hands its values by PublishUpdate, which reaches only a loaded Parameters
            // screen; from there they are written to a CheckBox as after a read.
            if (!contentPanel.Children.OfType<CbParameterControl>().Any())
            {
                // An empty list opens the screen without reading the box.
                _controller.OpenControl(ControlType.Parameter, new List<DbParameterModel>());
            }
            _controller.OpenWindow(new ImportExcelDocumentWindow(typeof(DbParameterModel)));
        }

        private void ExportUsers_Click(object sender, RoutedEventArgs e)
        {
            ExcelExport.ExportUserList(DbInterface.GetUserList());
        }

        private void ExportTallies_Click(object sender, RoutedEventArgs e)
        {
            ExcelExport.ExportTransponderList(DbInterface.GetTallyList());
        }

        private void ExportParameters_Click(object sender, RoutedEventArgs e)
        {
            // Exported from a fresh read of the box, not from the database.
            ReadFromCheckBox(DC_REQ.EXPORT_PARAMETER, r => ExcelExport.ExportParameterList((List<DbParameterModel>)r));
        }

        #endregion

        #region Menu: Reports

        private void UserDutyReport_Click(object sender, RoutedEventArgs e)
        {
            var window = new UserListWindow(DbInterface.GetUserList(false), false, true, true) { Owner = this };
            // Only a confirmed selection starts the report.
            if (window.ShowDialog() == true)
            {
                PrintReport.PreviewUserDutyReportAsync(window.SelectedUser.ToList(), window.StartDate, window.EndDate, window.IsDuty, window.IsDrill, window.IsAll);
            }
        }

        private void DutyListReport_Click(object sender, RoutedEventArgs e)
        {
            // No user list is passed; the report uses only the dates and the duty, drill and all
            // choices.
            var window = new UserListWindow(null, false, true, true) { Owner = this };
            if (window.ShowDialog() == true)
            {
                PrintReport.PreviewDutyListReportAsync(DbInterface.GetDutyListReportData(window.StartDate, window.EndDate, window.IsDuty, window.IsDrill, window.IsAll));
            }
        }

        /// <summary>
        /// Lists the user defined reports found in their folder, each with preview, design, rename
        /// and delete.
        /// </summary>
        private void GenericReportsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened bubbles up from the nested report menus too; only the opening of this
            // menu rebuilds it.
            if (e.OriginalSource != genericReportsMenu) return;

            // The first item stays. Every report entry after it is rebuilt on each opening, so
            // renamed, deleted and new files show up.
            while (genericReportsMenu.Items.Count > 1)
            {
                genericReportsMenu.Items.RemoveAt(1);
            }

            // The folder must exist, since Directory.GetFiles throws otherwise. Each meta file
            // gives one submenu whose actions capture that meta.
            foreach (var metaFile in Directory.GetFiles(Context.RuntimeContext.UserDefinedReportsPath, "*.cbxreportmeta"))
            {
                var meta = new CbxReportMeta(metaFile);
                var item = new MenuItem { Header = meta.Name };
                item.Items.Add(CreateMenuItem(CbLanguage.CbLanguage.GetText("MainWindowReportPreview"), () => ShowGenericReport(meta, false)));
                item.Items.Add(CreateMenuItem(CbLanguage.CbLanguage.GetText("MainWindowReportEdit"), () => ShowGenericReport(meta, true)));
                item.Items.Add(CreateMenuItem(CbLanguage.CbLanguage.GetText("MainWindowReportRename"), () =>
                {
                    var nameWindow = new EditTextWindow(CbLanguage.CbLanguage.GetText("MainWindowReportRename"), meta.Name, this);
                    // Cancel keeps the old name.
                    if (nameWindow.ShowDialog() == true) meta.Rename(nameWindow.Text);
                }));
                item.Items.Add(CreateMenuItem(CbLanguage.CbLanguage.GetText("MainWindowReportDelete"), () =>
                {
                    if (MessageBox.Show(this, meta.Name, CbLanguage.CbLanguage.GetText("MainWindowReportDelete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) meta.Delete();
                }));
                genericReportsMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Exceptions from a menu action are shown instead of escaping the Click handler.
        /// </summary>
        private static MenuItem CreateMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    EvteNex.ErrorHandler.ShowException(ex);
                }
            };
            return item;
        }

        private void NewGenericReport_Click(object sender, RoutedEventArgs e)
        {
            var nameWindow = new EditTextWindow(CbLanguage.CbLanguage.GetText("MainWindowReportName"), string.Empty, this);
            // A cancelled dialog or an empty name creates nothing.
            if (nameWindow.ShowDialog() != true || string.IsNullOrEmpty(nameWindow.Text)) return;

            // The name becomes the file name: "Monthly" gives Monthly.cbxreportmeta and
            // Monthly.cbxreport in the reports folder.
            var path = Path.Combine(Context.RuntimeContext.UserDefinedReportsPath, nameWindow.Text);
            var meta = new CbxReportMeta(nameWindow.Text, path + ".cbxreportmeta", path + ".cbxreport");
            // Saved before the designer opens, so the report is listed in the menu even if the
            // user dialog is cancelled.
            meta.Save();
            ShowGenericReport(meta, true);
        }

        /// <summary>
        /// No selected user means all users.
        /// </summary>
        private void ShowGenericReport(CbxReportMeta meta, bool design)
        {
            var window = new UserListWindow(DbInterface.GetUserList(false), false, true, false) { Owner = this };
            if (window.ShowDialog() != true) return;

            var users = window.SelectedUser.ToList();
            if (users.Count == 0) users = null;
            if (design)
                PrintReport.EditGenericProtocolReport(meta, window.StartDate, window.EndDate, users);
            else
                PrintReport.PreviewGenericProtocolReport(meta, window.StartDate, window.EndDate, users);
        }

        private void EditReports_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new EditReportsWindow());
        }

        #endregion

        #region Menu: Service

        private void Service_Click(object sender, RoutedEventArgs e)
        {
            ReadFromCheckBox(DC_REQ.READ_IEPSERVICE_SETTINGS, r =>
            {
                var settings = (object[])r;
                // The CheckBox 5.1 reports a two-digit year here.
                var cbDateTime = (DateTime)settings[0];
                // For example, year 24 becomes 2024; a four-digit year is left as it is.
                if (cbDateTime.Year < 100) cbDateTime = cbDateTime.AddYears(2000);
                // Element 2 is converted to ushort; a value outside 0 to 65535 throws, and the
                // completion handler shows it.
                _controller.OpenWindow(new TORVEDEXServiceWindow(cbDateTime, (string)settings[1], Convert.ToUInt16(settings[2])));
            });
        }

        private void ServiceTools_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new TORVEDEXServiceTools());
        }

        private void ReloadProtocols_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new TORVEDEXReloadProtocolWindow());
        }

        #endregion

        #region Menu: ?

        private void ErrorReport_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new CreateErrorReportWindow());
        }

        private void ApplicationInfo_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenWindow(new ApplicationInfoWindow());
        }

        #endregion
    }
}
