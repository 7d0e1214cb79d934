/*
 * Asks for a new password twice and passes both entries to Utils.ComparePasswords on OK. A
 * non-null result is stored in Password as bytes and the dialog ends with DialogResult true; a
 * null result shows the error text returned by reference and leaves the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.Util;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for NewPasswordWindow.xaml
    /// </summary>
    public partial class NewPasswordWindow : Window
    {
        public byte[] Password { get; set; }

        public NewPasswordWindow()
        {
            InitializeComponent();
            FocusManager.SetFocusedElement(this, passwordBox1);
        }

        private void Button_Cancel_Event(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call
            // is needed here or on success.
            this.DialogResult = false;
        }

        private void Button_OK_Event(object sender, RoutedEventArgs e)
        {
            string errorMsg = string.Empty;
            var pwhash = Utils.ComparePasswords(passwordBox1.Password, passwordBox2.Password, ref errorMsg);
            if (pwhash == null)
            {
                errorMsgTextBlock.Text = errorMsg;
                errorMsgTextBlock.Visibility = Visibility.Visible;
                return;
            }
            else
            {
                this.Password = pwhash;
                this.DialogResult = true;
            }
        }
    }
}
