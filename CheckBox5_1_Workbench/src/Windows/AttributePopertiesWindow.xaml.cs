/*
 * A modal dialog for editing the attribute view model that the caller passes in, which it sets as
 * the DataContext. The OK and Cancel commands are bound on the window itself, and both are always
 * enabled. OK sets DialogResult to true, so ShowDialog returns true. Cancel only closes the
 * window, so DialogResult stays unset.
 */
using System.Windows;
using System.Windows.Input;

using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.ViewModels;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for AttributePopertiesWindow.xaml
    /// </summary>
    public partial class AttributePopertiesWindow : Window
    {

        public static RoutedUICommand OkCommand = new RoutedUICommand("OK", "OkCommand", typeof(AttributePopertiesWindow));
        public static RoutedUICommand CancelCommand = new RoutedUICommand("Cancel", "CancelCommand", typeof(AttributePopertiesWindow));

        public AttributePopertiesWindow(Cbx20AttributeViewModel attributeViewModel)
        {
            // The DataContext is set before InitializeComponent so that the XAML bindings resolve
            // against the view model as soon as the markup loads.
            DataContext = attributeViewModel;
            InitializeComponent();

            CommandBindings.Add(new CommandBinding(OkCommand, OkCommand_Executed, OkCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(CancelCommand, CancelCommand_Executed, CancelCommand_CanExecute));
        }


        void OkCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        void OkCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
            e.Handled = true;
        }

        void CancelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, which tells the
            // caller the dialog was cancelled.
            Close();
            e.Handled = true;
        }


    }
}
