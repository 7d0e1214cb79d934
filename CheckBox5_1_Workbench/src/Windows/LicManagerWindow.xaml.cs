/*
 * Displays the id of the valid licence from the database and lets the user import a licence file
 * or remove the stored licence. Import and removal each call the data layer and then ShowData to
 * refresh the label; an exception from either step goes to ErrorHandler.ShowException, leaving the
 * previous text in place.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using EvteNex;
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Forms;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class LicManagerWindow : Window
    {
        public LicManagerWindow()
        {
            InitializeComponent();
            ShowData();
        }

        private void ImportLic_ClickEvent(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.DefaultExt = "torvedex";
            ofd.Filter = "Lic file (.torvedex)|*.torvedex";

            if (ofd.ShowDialog().Value)
            {
                try
                {
                    LicManager.ImportLicFile(ofd.FileName);
                    ShowData();
                }
                catch (Exception ex)
                {
                    ErrorHandler.ShowException(ex);
                }
            }
        }

        private void RemoveLic_ClickEvent(object sender, RoutedEventArgs e)
        {
            // Removal runs only when the user answers Yes to the localized prompt, to which a
            // question mark is appended.
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("LicManagerRemove") + "?", string.Empty,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    DbInterface.RemoveLic();
                    ShowData();
                }
                catch (Exception ex)
                {
                    ErrorHandler.ShowException(ex);
                }
            }
        }
        private void ShowData()
        {
            // A null licence is shown as the localized not-found text; otherwise the label shows
            // the licence Id converted with ToString.
            var dbLic = DbInterface.GetValidLic();

            if (dbLic == null)
            {
                licId.Text = CbLanguage.CbLanguage.GetText("LicManagerNotFound");
            }
            else
            {
                licId.Text = dbLic.Id.ToString();
            }
        }
        private void Close_ClickEvent(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
