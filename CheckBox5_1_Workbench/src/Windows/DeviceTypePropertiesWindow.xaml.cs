/*
 * Shows a modal dialog bound to the given device type model, with OK and Cancel as routed
 * commands. OK closes the dialog by setting DialogResult to true, and Cancel closes it without
 * setting it, so ShowDialog returns false.
 */
using System.Windows.Input;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class DeviceTypePropertiesWindow
    {
        public DeviceTypePropertiesWindow(DbDeviceTypeModel deviceTypes)
        {
            // Set before InitializeComponent so the XAML bindings find the model when they are
            // created.
            DataContext = deviceTypes;
            InitializeComponent();

            CommandBindings.Add(new CommandBinding(OkCommand, OkCommand_Executed, OkCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(CancelCommand, CancelCommand_Executed, CancelCommand_CanExecute));
        }
        public static RoutedUICommand OkCommand = new RoutedUICommand("OK", "OkCommand",typeof(DeviceTypePropertiesWindow));
        private void OkCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both commands can always run, so their buttons are never disabled.
            e.CanExecute = true;
            e.Handled = true;
        }

        private void OkCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it.
            DialogResult = true;
            e.Handled = true;
        }

        public static RoutedUICommand CancelCommand = new RoutedUICommand("Cancel", "CancelCommand",typeof(DeviceTypePropertiesWindow));
        private void CancelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing without a DialogResult makes ShowDialog return false.
            Close();
            e.Handled = true;
        }
    }
}
