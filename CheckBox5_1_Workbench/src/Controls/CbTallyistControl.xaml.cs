/*
 * Shows DbInterface.GetTallyList in XamDataGridTallyList, loading it on Loaded and reloading it
 * when Update names this control's type or after a delete. The grid's column layout is restored
 * from, and saved to, an XML file named after the grid in the user settings folder. Deleting frees
 * each selected tally for the user who owns it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.Data;
using Infragistics.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Selection;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbTallyistControl.xaml
    /// </summary>
    public partial class CbTallyistControl : IDataUpdatedReceiver
    {
        public CbTallyistControl()
        {
            InitializeComponent();
            using (var fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath,
                                                        XamDataGridTallyList.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                // Only a non-empty file is loaded; otherwise the XAML layout stays.
                if (fs.Length > 0) XamDataGridTallyList.LoadCustomizations(fs);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTallyList();
        }

        private void LoadTallyList()
        {
            var allTally = DbInterface.GetTallyList();
            XamDataGridTallyList.DataSource = allTally;
        }

        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // Get the data record presenter from where the event originated.
            DataRecordPresenter record = Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject,
                typeof (DataRecordPresenter), false) as DataRecordPresenter;
            if (record != null)
            {
                // Selecting the right-clicked row adds it to the set that DeleteRows_Event works
                // on.
                record.IsSelected = true;
            }
        }

        private void XamDataGridOrganization_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create replaces the previous layout on every field move.
            using (var fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath,  XamDataGridTallyList.Name+".xml"), FileMode.Create, FileAccess.Write))
            {
                XamDataGridTallyList.SaveCustomizations(fs);
            }
        }

        public void Update(Type[] updatedData, object args)
        {
            bool update = false;
            foreach (var data in updatedData)
            {
                if (data == typeof(CbTallyistControl)) update = true;
            }
            if (update) LoadTallyList();
        }

        private void DeleteRows_Event(object sender, RoutedEventArgs e)
        {
            // This query is lazy, so Count and the foreach each evaluate it again; every selected
            // record is processed, not just the first.
            var records = XamDataGridTallyList.Records.Where(f => f.IsSelected);
            if (records == null || records.Count() == 0) return;
            foreach (var record in records)
            {
                DbTallyModel dataItem = (record as DataRecord).DataItem as DbTallyModel;
                // A tally whose UserGuid matches no user is skipped and still appears after the
                // reload.
                DbUserModel dbUser = DbInterface.GetUserById(dataItem.UserGuid);
                if (dbUser != null) DbInterface.FreeTally(dbUser, dataItem.SerialNr);
            }
            
            LoadTallyList();
        }
    }
}
