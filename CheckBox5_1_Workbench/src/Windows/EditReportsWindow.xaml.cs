/*
 * Edits report settings, namely the logo image and the report title stored in the app settings.
 * For users at or above USERLEVEL.TORVEDEX it also opens the report designers. The constructor
 * loads the current logo and title, ChangeLogo copies a chosen image into ReportsImagePath and
 * remembers its file name, and OK writes the name and title back together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Reports;
using CheckBox5_1_Workbench;
using Microsoft.Win32;
using EvteNex;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaktionslogik für EditReportsWindow.xaml
    /// </summary>
    public partial class EditReportsWindow : Window
    {
        /// <summary>
        /// Holds only the file name. It is joined with ReportsImagePath whenever a full path is
        /// needed.
        /// </summary>
        private string _logoName = string.Empty;

        public EditReportsWindow()
        {
            InitializeComponent();
            var db = DbInterface.GetAppSettings();
            _logoName = db[Appsettings.ReportImageName];
            var imageFile = Context.RuntimeContext.ReportsImagePath + "\\" + _logoName;
            // The preview stays empty when the stored file is not in the reports image folder.
            if (File.Exists(imageFile))
            {
                BitmapImage src = new BitmapImage();
                src.BeginInit();
                src.UriSource = new Uri(imageFile, UriKind.Absolute);
                src.EndInit();
                this.logoImagePreview.Source = src;
            }
            this.reportTitleTextBox.Text = db[Appsettings.ReportTitle];
            // The design tab is hidden for any user level below TORVEDEX.
            if (Context.RuntimeContext.Authorization.Userlevel < USERLEVEL.TORVEDEX)
            {
                this.ReportDesignTab.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The copy overwrites a file of the same name in the reports folder. _logoName changes
        /// only after the copy succeeds, and any exception goes to ErrorHandler.
        /// </summary>
        private void ChangeLogo_Event(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = "xls";  // Required file extension 
            dlg.Filter = "Image Files|*.jpg;*.gif;*.bmp;*.png;*.jpeg|All Files|*.*";
            if ((bool)dlg.ShowDialog())
            {
                try
                {
                    BitmapImage src = new BitmapImage();
                    src.BeginInit();
                    src.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                    src.EndInit();
                    this.logoImagePreview.Source = src;
                    // Takes the text after the last backslash; for example, a path ending in
                    // "\logo.png" gives "logo.png".
                    var fileName = dlg.FileName.Split('\\').Last();
                    var destPath = Context.RuntimeContext.ReportsImagePath + "\\" + fileName;
                    File.Copy(dlg.FileName, destPath, true);
                    _logoName = fileName;
                }
                catch (Exception ex)
                {
                    ErrorHandler.ShowException(ex);
                }
            }
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Both settings are sent in one UpdateAppSetting call. Cancel skips this, so a logo copied
        /// during the session stays in the folder but is not recorded.
        /// </summary>
        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            Dictionary<Appsettings, string> appsettings = new Dictionary<Appsettings, string>();
            appsettings.Add(Appsettings.ReportImageName, _logoName);
            appsettings.Add(Appsettings.ReportTitle, reportTitleTextBox.Text);
            DbInterface.UpdateAppSetting(appsettings);
            Close();
        }

        /// <summary>
        /// Each designer runs through BeginInvoke with a wait cursor, so the click handler returns
        /// before the designer opens.
        /// </summary>
        private void StartProtocolDesigner_event(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                PrintReport.EditProtocolReport();
                Mouse.OverrideCursor = null;
            }), new object[] { });
        }

        private void StartUserDutyListDesigner_event(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                PrintReport.EditUserDutyListReport(DbInterface.GetUserList(), new DateTime(2013, 1, 1), new DateTime(2023, 1, 1), false, false, true);
                Mouse.OverrideCursor = null;
            }), new object[] { });
        }

        /// <summary>
        /// Goes back through the Dispatcher to re-enable the user duty report button; the
        /// IAsyncResult is not read.
        /// </summary>
        private void StartUserDutyListDesignerCallback(IAsyncResult result)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                openUserDutyReportEditorButton.IsEnabled = true;
            }), new object[] { });
        }

        private void StartDutyListDesigner_event(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                PrintReport.EditDutyListReport(DbInterface.GetDutyListReportData(new DateTime(2012, 1, 1), new DateTime(2014, 1, 1), false, false, true));
                Mouse.OverrideCursor = null;
            }), new object[] { });
        }

    }
}
