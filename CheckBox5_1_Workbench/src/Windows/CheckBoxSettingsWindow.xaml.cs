/*
 * Shows the checkbox name and serial number that the caller passes in, and lets the user write a
 * new name. OK sends the text of the name box in an asynchronous WRITE_FNAME request. The window
 * closes from that request's callback, not right after the click. The serial number is only
 * displayed and is never sent. Cancel closes the window without sending anything.
 */
using System;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows;

using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.CbLanguage;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for CheckBoxSettingsWindow.xaml
    /// </summary>
    public partial class CheckBoxSettingsWindow : Window
    {

        public CheckBoxSettingsWindow(string cbName, UInt16 serial)
        {
            InitializeComponent();
            nameTextBox.Text = cbName;
            serialNumericBox.Text = serial.ToString();
        }

        #region Event Handler
        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            // The window stays open until WriteNameCallback runs.
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_FNAME, new Object[] { nameTextBox.Text }, WriteNameCallback);
        }

        #endregion


        #region WriteName to CB Callback
        private void WriteNameCallback(IAsyncResult ar)
        {
            // The callback can run off the UI thread, so Close is posted to the Dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();

            }));
        }
        #endregion

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
