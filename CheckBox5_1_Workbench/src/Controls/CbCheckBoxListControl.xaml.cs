/*
 * Shows the rows from DbInterface.GetCheckBoxList in XamDataGridCheckBoxList and keeps the grid's
 * column layout in an XML file named after the grid in the user settings folder. The constructor
 * restores that layout, and every field move rewrites it. The list loads on Loaded and reloads
 * when Update names this control's type or after a row is deleted. A right-click selects the row
 * under the pointer, and the delete handler removes that row.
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
    /// Interaction logic for CbCheckBoxListControl.xaml
    /// </summary>
    public partial class CbCheckBoxListControl : IDataUpdatedReceiver
    {
        public CbCheckBoxListControl()
        {
            InitializeComponent();
            using (var fs=new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, 
                                                      XamDataGridCheckBoxList.Name+".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                // An empty file holds no saved layout, so loading is skipped and the grid keeps
                // its XAML defaults.
                if (fs.Length > 0) XamDataGridCheckBoxList.LoadCustomizations(fs);
            }
        }

        public void Update(Type[] updatedData, object args)
        {
            bool update = false;
            foreach (var data in updatedData)
            {
                // Every entry is checked, but the list reloads at most once, and args is not used.
                if (data == typeof(CbCheckBoxListControl)) update = true;
            }
            if (update) LoadCheckBoxList();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCheckBoxList();
        }

        private void LoadCheckBoxList()
        {
            XamDataGridCheckBoxList.DataSource = DbInterface.GetCheckBoxList();
        }

        private void DeleteRows_Event(object sender, EventArgs e)
        {
            // Only the first selected record is removed; if it is not a DataRecord the as-cast
            // yields null and nothing happens.
            var selectedRecord = XamDataGridCheckBoxList.Records.Where(f => f.IsSelected).FirstOrDefault() as DataRecord;
            if (selectedRecord == null) return;
            var dataItem = selectedRecord.DataItem as DbCheckBoxModel;
            DbInterface.RemoveCheckBox(dataItem);
            LoadCheckBoxList();
        }

        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // Get the data record presenter from where the event originated.
            DataRecordPresenter record = Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject,
                typeof (DataRecordPresenter), false) as DataRecordPresenter;
            if (record != null)
            {
                // DeleteRows_Event looks for IsSelected, so selecting here makes it act on the row
                // that was right-clicked.
                record.IsSelected = true;
            }
        }

        private void XamDataGridOrganization_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create truncates the file, so each move replaces the whole saved layout.
            using (var fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath,  XamDataGridCheckBoxList.Name+".xml"), FileMode.Create, FileAccess.Write))
            {
                XamDataGridCheckBoxList.SaveCustomizations(fs);
            }
        }

    }
}
