using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbDeviceControl.xaml: the device types; a type opens its device list.
    /// </summary>
    public partial class CbDeviceControl : UserControl, IDataUpdatedReceiver, IAsyncInitializer
    {
        /// <summary>
        /// Filled by Initialize and bound in EndInitialize; later reloads bind a new list directly.
        /// </summary>
        private List<DbDeviceTypeModel> _deviceTypeList;

        public CbDeviceControl()
        {
            InitializeComponent();

            // OpenOrCreate gives an empty file on first start instead of failing, and an empty
            // file keeps the grid's default layout. The file is named after the grid.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridDeviceType.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                if (fs.Length > 0) XamDataGridDeviceType.LoadCustomizations(fs);
            }
        }

        public void BeginInitialize()
        {
        }

        /// <summary>
        /// This only fetches the list; the grid is not touched until EndInitialize.
        /// </summary>
        public void Initialize()
        {
            _deviceTypeList = DbInterface.GetDeviceTypesList();
        }

        public void EndInitialize()
        {
            XamDataGridDeviceType.DataSource = _deviceTypeList;
        }

        public void Update(Type[] updatedData, object args)
        {
            // Only a publish for this control's own type reloads the list.
            if (updatedData.Contains(typeof(CbDeviceControl)))
            {
                LoadDeviceTypeList();
            }
        }

        private void LoadDeviceTypeList()
        {
            XamDataGridDeviceType.DataSource = DbInterface.GetDeviceTypesList();
        }

        private void New_ClickEvent(object sender, RoutedEventArgs e)
        {
            EditDeviceType(new DbDeviceTypeModel());
        }

        private void Properties_ClickEvent(object sender, RoutedEventArgs e)
        {
            var deviceType = XamDataGridDeviceType.ActiveDataItem as DbDeviceTypeModel;
            if (deviceType != null) EditDeviceType(deviceType);
        }

        private void EditDeviceType(DbDeviceTypeModel deviceType)
        {
            var window = new DeviceTypePropertiesWindow(deviceType) { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog is saved. The list is reloaded either way, so the grid shows
            // the stored data after a Cancel as well.
            if (window.ShowDialog() == true)
            {
                DbInterface.AddOrUpdateDeviceType(deviceType);
            }
            LoadDeviceTypeList();
        }

        private void Devices_ClickEvent(object sender, RoutedEventArgs e)
        {
            var deviceType = XamDataGridDeviceType.ActiveDataItem as DbDeviceTypeModel;
            // Opens the device list for this type's Id.
            if (deviceType != null) MainWindow._controller.OpenControl(ControlType.DeviceList, deviceType.Id);
        }

        /// <summary>
        /// Removes the selected types together with their devices.
        /// </summary>
        private void DeleteRows_Event(object sender, RoutedEventArgs e)
        {
            // Selected records whose item is not a DbDeviceTypeModel are dropped.
            var deleteList = XamDataGridDeviceType.Records.Where(f => f.IsSelected).Select(f => (f as DataRecord).DataItem as DbDeviceTypeModel).Where(f => f != null).ToList();
            if (deleteList.Count == 0) return;

            // The selected count follows the CommonRemove text; only Yes removes anything.
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonRemove") + " (" + deleteList.Count + ")", string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                foreach (var deviceType in deleteList)
                {
                    DbInterface.RemoveDevicesType(deviceType.Id);
                }
                LoadDeviceTypeList();
            }
        }

        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // A right click selects the row under the pointer so that Delete acts on it; a click
            // outside any row changes nothing.
            DataRecordPresenter recordPresenter = Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject, typeof(DataRecordPresenter), false) as DataRecordPresenter;

            if (recordPresenter != null)
            {
                recordPresenter.IsSelected = true;
            }
        }

        private void XamDataGridLayoutUpdate_Event(object sender, EventArgs e)
        {
            // Rechecked on every layout update: Delete is enabled only while at least one row is
            // selected.
            deleteButton.IsEnabled = XamDataGridDeviceType.Records.Any(f => f.IsSelected);
        }

        private void XamDataGridDeviceType_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create replaces the stored layout after each column move; the constructor
            // reads it back.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridDeviceType.Name + ".xml"), FileMode.Create, FileAccess.Write))
                XamDataGridDeviceType.SaveCustomizations(fs);
        }
    }
}
