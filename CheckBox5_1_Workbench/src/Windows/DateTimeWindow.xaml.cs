/*
 * Shows a date and time in two editors. On request it sends the current local time through
 * CommInterface as a WRITE_DATE request, and once the asynchronous call completes it refreshes the
 * editors and a status line on the UI thread.
 */
using CheckBox5_1_Workbench.Comm;
using System;
using System.Windows;
using System.Windows.Threading;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// DateTimeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DateTimeWindow : Window
    {
        public DateTimeWindow(DateTime cbDateTime)
        {
            InitializeComponent();
            this.dateEditor.Value = cbDateTime;
            this.timeEditor.Value = cbDateTime;
        }

        private void WriteNameCallback(IAsyncResult ar)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Close();
            }));
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void GetDateTime_ClickEvent(object sender, RoutedEventArgs e)
        {
            // Hides the status line left from an earlier success, so it shows again only after
            // this request's callback runs.
            this.statusTextBlock.Visibility = Visibility.Collapsed;
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_DATE, new object[] { DateTime.Now },
                new AsyncCallback(GetDateTimeCallback));
        }

        private void GetDateTimeCallback(IAsyncResult ar)
        {
            // The async callback may run off the UI thread, so control updates are marshalled
            // through the Dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Reads the clock again when the callback runs, so the shown value can differ
                // slightly from the one sent.
                this.dateEditor.Value = DateTime.Now;
                this.timeEditor.Value = DateTime.Now;
                this.statusTextBlock.Visibility = Visibility.Visible;
            }));
        }
    }
}
