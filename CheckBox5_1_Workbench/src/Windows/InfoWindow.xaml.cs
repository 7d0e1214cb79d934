/*
 * A modal window owned by a parent window that shows one message and closes from its OK click
 * handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent(); 
        }

        public static void ShowText(string message, Window parent)
        {
            // BeginInvoke queues the dialog on the calling thread's dispatcher, so ShowText
            // returns before the window opens.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => new InfoWindow { Owner = parent, mainText = { Text = message } }.ShowDialog()));
        }

        private void OK_ClickEvent(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
