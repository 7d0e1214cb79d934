/*
 * Shows a generated client code when the window loads and resets the admin password only if the
 * user types the validation code that Utils.GenerateTORVEDEXCode derives from the displayed code.
 * On a match, the two password entries go through Utils.ComparePasswords. If it accepts them, the
 * encoded result is stored as the AdminPw app setting and the dialog ends with a true result. Any
 * failure shows a message in msgTextBlock and leaves the window open.
 */
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Forms;


namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for ResetAdminPwWindow.xaml
    /// </summary>
    public partial class ResetAdminPwWindow : Window {

        public ResetAdminPwWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // A new client code is produced on every load, and the expected validation code is
            // always derived from whatever this block shows when the button is pressed.
            codeTextBlock.Text = Utils.GenerateClientCode();
        }

        private void Cancel_Event(object sender, RoutedEventArgs e) {
            Close();
        }

        private void ResetPwButton_Event(object sender, RoutedEventArgs e) {
            if (codeValidateTextBlock.Text.Length == 0) {
                msgTextBlock.Text = CbLanguage.CbLanguage.GetText("ErrorResetPwCodeRequired");
                msgTextBlock.Visibility = Visibility.Visible;
            }
            else if (Utils.GenerateTORVEDEXCode(codeTextBlock.Text) == codeValidateTextBlock.Text) {
                string pwMsg = string.Empty;
                // When ComparePasswords returns null, pwMsg receives the reason to show. A
                // non-null array is the encoded password.
                byte[]? pwEncoded = Utils.ComparePasswords(passwordBox1.Password, passwordBox2.Password, ref pwMsg);
                if (pwEncoded == null) {
                    msgTextBlock.Text = pwMsg;
                    msgTextBlock.Visibility = Visibility.Visible;
                }
                else {
                    DbInterface.UpdateAppSetting(Appsettings.AdminPw, Utils.GetString(pwEncoded));
                    System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoStatusAdminPwReset"), String.Empty,
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Setting DialogResult on a window opened with ShowDialog closes it and
                    // reports success to the caller.
                    DialogResult = true;
                }
            }
            else {
                msgTextBlock.Text = CbLanguage.CbLanguage.GetText("ErrorResetPwCodeInvalid");
                msgTextBlock.Visibility = Visibility.Visible;
                // A wrong code replaces the displayed client code, so the next attempt must match
                // the new code, not the old one.
                codeTextBlock.Text = Utils.GenerateClientCode();
            }
        }
    }
}
