/*
 * Shows a grid of protocols and lets the user filter them by type, edit, merge, divide and print
 * them. The constructor restores the saved grid layout and the three visibility flags. Initialize
 * and Update both go through LoadData, which rereads the flags from the app settings, filters the
 * database list and binds it to the grid. XamDataGridLayoutUpdate_Event caches the selected
 * top-level and child records, and the merge and divide handlers act on that cache. Each
 * Hide…Protocols handler toggles one flag, persists it and reloads.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Reports;
using CheckBox5_1_Workbench.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Infragistics.Windows;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbProtocolControl.xaml
    /// </summary>
    public partial class CbProtocolControl : UserControl,IDataUpdatedReceiver,IAsyncInitializer
    {
        /// <summary>
        /// Rebuilt on every LoadData and bound as the grid's DataSource, so edits to it are not
        /// kept across reloads.
        /// </summary>
        private ObservableCollection<DbProtocolModel> _data;
        /// <summary>
        /// Selected nested records, refilled by XamDataGridLayoutUpdate_Event and read by
        /// DivideRows_Event.
        /// </summary>
        private List<Record> _selectedChildRows = new List<Record>();
        /// <summary>
        /// Selected top-level records, replaced by XamDataGridLayoutUpdate_Event and read by the
        /// merge and divide handlers.
        /// </summary>
        private List<Record> _selectedRows = new List<Record>();
        /// <summary>
        /// The three visibility flags default to true, so a type is shown whenever its setting key
        /// is absent.
        /// </summary>
        private bool _showDutyProtocols = true;
        private bool _showDrillProtocols = true;
        private bool _showTestProtocols = true;
        public CbProtocolControl()
        {
            InitializeComponent();
            // The tools panel is enabled only at USER3 or above; below that it keeps whatever
            // state the XAML gives it.
            if (Context.RuntimeContext.Authorization.Userlevel >= USERLEVEL.USER3)
            {
                toolsPanel.IsEnabled = true;
            }
            //#################.NET und Infragistics: XamGrid Editor Name: Layout speichern und laden
            using (FileStream reader =
                new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridProtocol.Name + ".xml"),
                            FileMode.OpenOrCreate, FileAccess.Read))

            {
                // OpenOrCreate creates an empty file on first run, so an empty length means there
                // is no saved layout and deserialising would fail.
                if (reader.Length > 0)
                {
                    //deserialize the XamGrid Layout
                    XamDataGridProtocol.LoadCustomizations(reader);
                }
            }
            XamDataGridProtocol.ScrollingMode = ScrollingMode.Immediate;
            // A key that is present must hold a string Convert.ToBoolean accepts, such as "True"
            // or "False", which is what the Set…Button methods write.
            Dictionary<Appsettings, string> settings = DbInterface.GetAppSettings();
            if (settings.ContainsKey(Appsettings.DispDutyProtocol))
            {
                _showDutyProtocols = Convert.ToBoolean(settings[Appsettings.DispDutyProtocol]);
            }
            if (settings.ContainsKey(Appsettings.DispDrillProtocol))
            {
                _showDrillProtocols = Convert.ToBoolean(settings[Appsettings.DispDrillProtocol]);
            }
            if (settings.ContainsKey(Appsettings.DispTestProtocol))
            {
                _showTestProtocols = Convert.ToBoolean(settings[Appsettings.DispTestProtocol]);
            }

            // false only sets each button's icon and text to match the loaded flags, without
            // writing the setting or loading data.
            SetDutyProtocolButton(false);
            SetDrillProtocolButton(false);
            SetTestProtocolButton(false);
        }

        public void BeginInitialize()
        {
        }

        public void EndInitialize()
        {
        }

        public void Initialize()
        {
            // Initialize is the only place that triggers the first load, because the constructor
            // binds no data.
            LoadData();
        }

        public void Update(Type[] updatedData, object args)
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the caller's
            // thread never waits for the reload.
            Dispatcher.BeginInvoke(new Action(() =>
           {
               bool manualUpdate = false;
               foreach (var type in updatedData)
               {
                   // Only this control's own type triggers a reload; any other updated types in
                   // the array are ignored, and duplicates change nothing.
                   if (type == typeof(CbProtocolControl))
                   {
                       manualUpdate = true;
                   }
               }

               if (manualUpdate)
               {
                   LoadData();
               }
           }));
        }

        private void CbProtocolControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Opens the edit window for the active protocol and refreshes its state when the dialog was confirmed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseDoubleClick_Event(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens if the active item is not a protocol, for example when no row is
            // active.
            if (XamDataGridProtocol.ActiveDataItem is DbProtocolModel protocol)
            {
                // ShowDialog returns null or false when the dialog is closed without confirming,
                // so the row's state is left unchanged.
                if (new EditProtocolWindow(protocol) { Owner = MainWindow.mainWindow }.ShowDialog() == true)
                {
                    UpdateItem(protocol);
                }
            }
        }
        /// <summary>
        /// BIS: updates the protocol's state either to complete (green), canceled (red), or warning (yellow)
        /// USC: responsible for displaying the image path
        /// </summary>
        /// <param name="protocol"></param>
        private void UpdateItem(DbProtocolModel protocol)
        {
            var greenString = new Uri("Img/GreenCheck.png", UriKind.Relative).ToString();
            var redString = new Uri("Img/RedWarning.png", UriKind.Relative).ToString();
            var yellowString = new Uri("Img/Warning.png", UriKind.Relative).ToString();

            // Only leaf protocols get an image; a parent keeps its current ImagePath and just
            // passes the call on to its children.
            if(protocol.ChildProtocols.Count == 0)
            {
                // Completed is checked first, so a protocol flagged both completed and canceled
                // shows green; yellow covers every protocol with neither flag.
                if (protocol.IsCompleted)
                {
                    protocol.ImagePath = greenString;
                }
                else if (protocol.IsCanceled)
                {
                    protocol.ImagePath = redString;
                }
                else
                {
                    protocol.ImagePath = yellowString;
                }
            }

            // Recurses through every level of children; for a leaf this loop has nothing to do.
            foreach (DbProtocolModel childProtocol in protocol.ChildProtocols)
            {
                UpdateItem(childProtocol);
            }
        }
        /// <summary>
        /// BIS: loads the protocols from the database, filtered by the displayed protocol types, into _data
        /// </summary>
        private void LoadData()
        {
            Dictionary<Appsettings, string> settings = DbInterface.GetAppSettings();
            List<DbProtocolModel> protocols = DbInterface.GetViewProtocolList();
            // The flags are reread here, so the persisted settings override the in-memory values.
            // This is why the Set…Button methods must write the setting before calling this
            // method.
            if (settings.ContainsKey(Appsettings.DispDutyProtocol))
            {
                _showDutyProtocols = Convert.ToBoolean(settings[Appsettings.DispDutyProtocol]);
            }
            if (settings.ContainsKey(Appsettings.DispDrillProtocol))
            {
                _showDrillProtocols = Convert.ToBoolean(settings[Appsettings.DispDrillProtocol]);
            }
            if (settings.ContainsKey(Appsettings.DispTestProtocol))
            {
                _showTestProtocols = Convert.ToBoolean(settings[Appsettings.DispTestProtocol]);
            }
            // Each filter removes independently, so a protocol marked both drill and duty
            // disappears if either type is hidden.
            if (!_showDrillProtocols)
            {
                protocols.RemoveAll(f => f.IsDrill);
            }
            if (!_showDutyProtocols)
            {
                protocols.RemoveAll(f => f.IsDuty);
            }
            if (!_showTestProtocols)
            {
                protocols.RemoveAll(f => f.IsTest);
            }
            // OrderBy on a bool puts false before true and is stable, so open protocols come first
            // and both groups keep the database order.
            _data = new ObservableCollection<DbProtocolModel>(protocols.OrderBy(f=>f.IsCompleted));

            // der UI in die Lage setzen die DataSource zu bekommen
            Dispatcher.Invoke((new Action(() =>
            {
                // Invoke is synchronous, so _data is bound before LoadData returns, even when
                // Initialize runs off the UI thread.
                XamDataGridProtocol.DataSource = _data;
            })));
        }
        /// <summary>
        /// Merges the selected rows by using DbInterface.MergeProtocols(merges) and reloads the data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MergeRows_Event(object sender, RoutedEventArgs e)
        {
            // Works from the cache built by the last layout update, not from a fresh read of the
            // grid.
            var merges = new List<DbProtocolModel>();
            foreach (var row in _selectedRows)
            {
                // The cast assumes every cached record is a DataRecord, which holds for records
                // taken from the grid's top-level Records.
                DataRecord dataRecord = (DataRecord)row;
                DbProtocolModel protocol = dataRecord.DataItem as DbProtocolModel;
                merges.Add(protocol);
            }
            // The merge button is enabled only when more than one top-level row is selected; the
            // reload then shows the database's merged result.
            DbInterface.MergeProtocols(merges);
            LoadData();
        }
        /// <summary>
        /// Selects the record when right-clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the row presenter that contains
            // it. A click outside any row, such as on a header, gives null and changes nothing.
            var drp = Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject, typeof(DataRecordPresenter), false) as DataRecordPresenter;
            if(drp != null)
            {
                drp.IsSelected = true;
            }
        }
        /// <summary>
        /// Divides the selected rows and child rows by using DbInterface.DivideProtocols(divides) and reloads the data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DivideRows_Event(object sender, RoutedEventArgs e)
        {
            var divides = new List<DbProtocolModel>();
            
            // Selected parents and selected children are sent together in one list, parents first.
            foreach (var row in _selectedRows)
            {
                DataRecord dataRecord = (DataRecord)row;
                DbProtocolModel protocol = dataRecord.DataItem as DbProtocolModel;
                
                divides.Add(protocol);
            }

            foreach (var row in _selectedChildRows)
            {
                DataRecord dataRecord = (DataRecord)row;
                DbProtocolModel protocol = dataRecord.DataItem as DbProtocolModel;
                divides.Add(protocol);
            }

            // Reloads afterwards, because the divided protocols come back from the database as new
            // rows.
            DbInterface.DivideProtocols(divides);
            LoadData();
        }
        /// <summary>
        /// Collects the selected parent and child rows and enables the tool buttons accordingly.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void XamDataGridLayoutUpdate_Event(object sender, EventArgs e)
        {
            // Clearing before reassigning makes sure the old cached list is emptied before the
            // reference is replaced.
            _selectedRows.Clear();
            _selectedChildRows.Clear();
            _selectedRows = XamDataGridProtocol.Records.Where(f => f.IsSelected).ToList();

            // Child selections are gathered one level deep: for each parent, the first viewable
            // child record holds the nested protocol rows.
            foreach (var child in XamDataGridProtocol.Records.Where(f => f.HasChildren))
            {
                _selectedChildRows.AddRange(child.ViewableChildRecords.First().ViewableChildRecords.Where(f => f.IsSelected).ToList());
            }
            //Enable print Button only if at least one Protocol was selected
            if (_selectedRows.Any() || _selectedChildRows.Any() )
            {
                printProtocolButton.IsEnabled = true;
            }
            else
            {
                printProtocolButton.IsEnabled = false;
            }


            // Merging needs at least two top-level rows; a single row or only child rows keep the
            // button disabled.
            if (_selectedRows.Count() > 1 )
            {
                mergeButton.IsEnabled = true;
            }
            else
            {
                mergeButton.IsEnabled = false;
            }
            
            // Only the first selected top-level row is checked for children. For example, with
            // rows A (no children) and B (two children) selected in that order, the button stays
            // disabled unless a child row is also selected.
            var first = _selectedRows.FirstOrDefault() as DataRecord;
            if ((first != null && (first.DataItem as DbProtocolModel).ChildProtocols.Count > 0)
                || _selectedChildRows.Any())
            {
                divideButton.IsEnabled = true;
            }
            else
            {
                divideButton.IsEnabled = false;
            }
        }
        private void PrintProtocols_Event(object sender, RoutedEventArgs e)
        {
            // Reads the selection from the grid again instead of using the cached lists.
            var records = XamDataGridProtocol.Records.Where(f => f.IsSelected);
            var printList = new List<DbProtocolModel>();
            foreach (var row in records)
            {
                DataRecord dataRecord = (DataRecord)row;
                DbProtocolModel protocol = dataRecord.DataItem as DbProtocolModel;
                // A selected parent is printed as its children rather than as itself; a parent
                // with three children adds three entries.
                if(protocol.ChildProtocols.Count > 0)
                {
                    foreach (var child in protocol.ChildProtocols)
                    {
                        printList.Add(child);
                    }
                }
                else
                {
                    printList.Add(protocol);
                }
            }
            // Selected child rows are added on top of the parents' expansion, so a child may be
            // listed twice if its parent is also selected.
            foreach (var child in XamDataGridProtocol.Records.Where(f => f.HasChildren))
            {
                foreach (var record in child.ViewableChildRecords.First().ViewableChildRecords.Where(f => f.IsSelected))
                {
                    DataRecord dataRecord = (DataRecord)record;
                    DbProtocolModel protocol = dataRecord.DataItem as DbProtocolModel;
                    printList.Add(protocol);
                }
            }

            // The localised text receives the number of entries as its format argument; the report
            // starts only on Yes.
            if (System.Windows.Forms.MessageBox.Show(string.Format(CbLanguage.CbLanguage.GetText("PrintProtocol"), printList.Count), string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
            {
                PrintReport.PrintProtocolReportListAsync(printList);
            }

        }
        private void HideDutyProtocols_Event(object sender, RoutedEventArgs  e)
        {
            // The flag is flipped first, so the button and the stored setting both reflect the new
            // state.
            _showDutyProtocols = !_showDutyProtocols;
            SetDutyProtocolButton(true);
        }
        private void SetDutyProtocolButton(bool reload)
        {
            // The button offers the opposite action: while duty protocols are shown it has the
            // invisible icon and the "hide" text.
            if (_showDutyProtocols)
            {
                hideDutyImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/invisible.png", System.UriKind.Relative));
                hideDutyTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolHideDuty");
            }
            else
            {
                hideDutyImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/visible.png", System.UriKind.Relative));
                hideDutyTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolShowDuty");
            }
            if (reload)
            {
                // Stored as "True" or "False" before LoadData, because LoadData rereads this
                // setting and would otherwise undo the toggle.
                DbInterface.UpdateAppSetting(Appsettings.DispDutyProtocol, Convert.ToString(_showDutyProtocols));
                LoadData();
            }
        }
        private void HideDrillProtocols_Event(object sender, RoutedEventArgs e)
        {
            _showDrillProtocols = !_showDrillProtocols;
            SetDrillProtocolButton(true);
        }
        /// <summary>
        /// Works the same way as SetDutyProtocolButton, but for drill protocols.
        /// </summary>
        private void SetDrillProtocolButton(bool reload)
        {
            if (_showDrillProtocols)
            {
                hideDrillImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/invisible.png", System.UriKind.Relative));
                hideDrillTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolHideDrill");
            }
            else
            {
                hideDrillImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/visible.png", System.UriKind.Relative));
                hideDrillTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolShowDrill");
            }
            if (reload)
            {
                // Writing before reloading keeps the toggle, since LoadData takes the flag from
                // the stored setting.
                DbInterface.UpdateAppSetting(Appsettings.DispDrillProtocol, Convert.ToString(_showDrillProtocols));
                LoadData();
            }
        }

        private void HideTestProtocols_Event(object sender, RoutedEventArgs e)
        {
            _showTestProtocols = !_showTestProtocols;
            SetTestProtocolButton(true);
        }
        /// <summary>
        /// Works the same way as SetDutyProtocolButton, but for test protocols.
        /// </summary>
        private void SetTestProtocolButton(bool reload)
        {
            if (_showTestProtocols)
            {
                hideTestImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/invisible.png", System.UriKind.Relative));
                hideTestTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolHideTest");
            }
            else
            {
                hideTestImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Img/visible.png", System.UriKind.Relative));
                hideTestTextBlock.Text = CbLanguage.CbLanguage.GetText("ProtocolShowTest");
            }
            if (reload)
            {
                // Must run before LoadData for the same reason as in the duty and drill versions.
                DbInterface.UpdateAppSetting(Appsettings.DispTestProtocol, Convert.ToString(_showTestProtocols));
                LoadData();
            }
        }

        private void XamDataGridOrganization_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create truncates any earlier layout, and the constructor reads this same
            // file the next time the control is created.
            using (FileStream writer =
                new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridProtocol.Name + ".xml"),
                    FileMode.Create, FileAccess.Write))
            {
                //save XamGrid Layout
                XamDataGridProtocol.SaveCustomizations(writer);
            }
        }
    }
}
