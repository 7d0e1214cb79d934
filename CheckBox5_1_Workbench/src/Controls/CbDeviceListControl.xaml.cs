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
    /// Interaction logic for CbDeviceListControl.xaml: the devices of one device type.
    /// </summary>
    public partial class CbDeviceListControl : UserControl, IDataUpdatedReceiver, IAsyncInitializer
    {
        /// <summary>
        /// Fixed for this instance: every load and every new device use this type.
        /// </summary>
        private readonly Guid _deviceTypeId;
        private List<DbDeviceModel> _deviceList;

        public CbDeviceListControl(Guid deviceTypeId)
        {
            _deviceTypeId = deviceTypeId;
            InitializeComponent();

            // Layout file per grid name. OpenOrCreate gives an empty file on first start, and an
            // empty file keeps the default layout.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridDevice.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                if (fs.Length > 0) XamDataGridDevice.LoadCustomizations(fs);
            }
        }

        public void BeginInitialize()
        {
        }

        public void Initialize()
        {
            // This only fetches the list; the grid is bound in EndInitialize.
            _deviceList = DbInterface.GetDeviceList(_deviceTypeId);
        }

        public void EndInitialize()
        {
            XamDataGridDevice.DataSource = _deviceList;
        }

        /// <summary>
        /// New devices are published as DbDeviceModel by EditDeviceWindow.
        /// </summary>
        public void Update(Type[] updatedData, object args)
        {
            // Reloads on device saves and on a publish addressed to this control.
            if (updatedData.Contains(typeof(DbDeviceModel)) || updatedData.Contains(typeof(CbDeviceListControl)))
            {
                LoadDeviceList();
            }
        }

        private void LoadDeviceList()
        {
            XamDataGridDevice.DataSource = DbInterface.GetDeviceList(_deviceTypeId);
        }

        private void MouseDoubleClick_Event(object sender, MouseButtonEventArgs e)
        {
            var device = XamDataGridDevice.ActiveDataItem as DbDeviceModel;
            if (device == null) return;

            // The list reloads as soon as OpenWindow returns; saved devices also arrive through
            // Update.
            MainWindow._controller.OpenWindow(new EditDeviceWindow(_deviceTypeId, device.Id));
            LoadDeviceList();
        }

        private void New_ClickEvent(object sender, RoutedEventArgs e)
        {
            // No reload here; a saved new device arrives through Update as DbDeviceModel.
            MainWindow._controller.OpenWindow(new EditDeviceWindow(_deviceTypeId));
        }

        private void DeleteRows_Event(object sender, RoutedEventArgs e)
        {
            // Only the Ids are passed, and all are removed in one call.
            var deleteList = XamDataGridDevice.Records.Where(f => f.IsSelected).Select(f => (f as DataRecord).DataItem as DbDeviceModel).Where(f => f != null).Select(f => f.Id).ToList();
            if (deleteList.Count == 0) return;

            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonRemove") + " (" + deleteList.Count + ")", string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                DbInterface.RemoveDevicesById(deleteList);
                LoadDeviceList();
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
            // Delete is enabled only while a row is selected.
            deleteButton.IsEnabled = XamDataGridDevice.Records.Any(f => f.IsSelected);
        }

        private void XamDataGridDevice_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create replaces the stored layout after each column move; the constructor
            // reads it back.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridDevice.Name + ".xml"), FileMode.Create, FileAccess.Write))
                XamDataGridDevice.SaveCustomizations(fs);
        }
    }
}
