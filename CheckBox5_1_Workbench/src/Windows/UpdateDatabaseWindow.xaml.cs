/*
 * Asks the operator to confirm a required database update, using localized text for the message
 * and both buttons. The window closes with DialogResult true after Update and false after Cancel,
 * and the caller reads that result.
 */
using System.Windows;
using CheckBox5_1_Workbench.CbLanguage;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class UpdateDatabaseWindow : Window
    {
        public UpdateDatabaseWindow()
        {
            InitializeComponent();

            textBlock.Text = CbLanguage.CbLanguage.GetText("InfoDatabaseUpdateRequired");
            updateButton.Content = CbLanguage.CbLanguage.GetText("CommonUpdate");
            cancelButton.Content = CbLanguage.CbLanguage.GetText("CommonCancel");
        }

        private void UpdateButton_Event(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Event(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
