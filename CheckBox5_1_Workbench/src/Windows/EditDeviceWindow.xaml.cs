/*
 * Edits one device record of a given device type: a new blank record when the device id is
 * Guid.Empty, otherwise one loaded by type and id. On load, the record becomes the DataContext,
 * and authorization decides whether the tabs and OK button are enabled. OK validates the name,
 * saves the record, publishes an update only for new records, and closes with DialogResult true.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using System;
using System.Windows;
using System.Windows.Media;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// EditDeviceWindow.xaml 的交互逻辑
    /// </summary>
    public partial class EditDeviceWindow : Window
    {
        public DbDeviceModel DeviceModel { get; set; }

        /// <summary>
        /// Set only when constructed with Guid.Empty, and used by OK to decide whether to publish
        /// an update.
        /// </summary>
        private bool _isNewUser = false;
        private readonly Guid _deviceTypeId = Guid.Empty;
        private readonly Guid _deviceId = Guid.Empty;

        public EditDeviceWindow(Guid deviceTypeId, Guid deviceId)
        {
            _deviceTypeId = deviceTypeId;
            _deviceId = deviceId;

            if (deviceId == Guid.Empty)
            {
                DeviceModel = new DbDeviceModel();
                _isNewUser = true;
            }
            else
            {
                DeviceModel = DbInterface.GetDeviceById(_deviceTypeId, _deviceId);
            }
            // Set before InitializeComponent from the record's fields, so a device named Pump with
            // serial A12 gives the title Pump(A12).
            this.Title = string.Format("{0}({1})", DeviceModel.Name, DeviceModel.Serial);

            this.InitializeComponent();
        }

        /// <summary>
        /// Shortcut for creating a new device, because Guid.Empty selects the new-record path.
        /// </summary>
        public EditDeviceWindow(Guid deviceTypeId) : this(deviceTypeId, Guid.Empty) { }

        private void EnableTabs()
        {
            this.okButton.IsEnabled = true;
            this.tab1.IsEnabled = true;
            this.tab2.IsEnabled = true;
        }

        private void DisableTabs()
        {
            this.okButton.IsEnabled = false;
            this.tab1.IsEnabled = false;
            this.tab2.IsEnabled = false;
        }

        /// <summary>
        /// Only an empty or null Name fails, and a name of spaces passes. Resetting the label to
        /// black clears the red left by an earlier failed attempt.
        /// </summary>
        private bool ValidateDevice(DbDeviceModel device, out string errMsg)
        {
            if (string.IsNullOrEmpty(device.Name))
            {
                DeviceNameTextBlock.Foreground = Brushes.Red;
                errMsg = CbLanguage.CbLanguage.GetText("UserEditErrorDataNotComplete");
                return false;
            }
            DeviceNameTextBlock.Foreground = Brushes.Black;
            errMsg = string.Empty;
            return true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Edits made through the window's bindings go straight into DeviceModel, so Cancel
            // does not undo changes already applied to that object.
            this.DataContext = DeviceModel;

            // Without authorization, the record can be viewed but not saved, because OK is
            // disabled along with both tabs.
            if (!Authorization.IsAuthorized("EditDeviceWindow"))
            {
                DisableTabs();
            }
            else
            {
                EnableTabs();
            }
        }

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            string errorMsg = string.Empty;
            if (ValidateDevice(DeviceModel, out errorMsg))
            {
                // Saves before closing, and for an existing device no update is published.
                DbInterface.AddOrUpdateDevice(_deviceTypeId, DeviceModel);
                if (_isNewUser)
                {
                    MainWindow._controller.PublishUpdate(typeof(DbDeviceModel));
                }
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // The window stays open, so the user can correct the name and press OK again.
                this.errorMsgTextBlock.Visibility = Visibility.Visible;
                this.errorMsgTextBlock.Text = errorMsg;
            }
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
