/*
 * Drives a data migration, either from a chosen file or from the local compact database, run in
 * the background while per-stage progress is shown. The import-type combo box picks which panel is
 * visible and, for the compact source, fills _dbFilename; the file picker fills it for the other
 * source. Either start button hands _dbFilename, ShowStatus and MigrationCompleted to a delegate
 * started with BeginInvoke, so the work runs off the UI thread. MigrationCompleted, called back
 * when the delegate finishes, and ShowStatus both marshal their UI changes through the Dispatcher,
 * while closing is guarded by _lockWindow and sets MigrationManager.cancelFlag.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using Utils = CheckBox5_1_Workbench.Util.Utils;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class MigrationWindow : Window
    {
        /// <summary>
        /// Source path read by both start buttons; the file picker and the compact-database entry
        /// of the combo box both write it, and whichever ran last wins.
        /// </summary>
        private string _dbFilename;
        /// <summary>
        /// True only while the SQL Compact migration runs: set before it starts and cleared in
        /// MigrationCompleted, it makes closing ask for confirmation.
        /// </summary>
        private bool _lockWindow;

        public MigrationWindow()
        {
            InitializeComponent();
            this.Closing += new CancelEventHandler(MigrationWindow_Closing);
        }

        /// <summary>
        /// While a migration is locked in, closing asks for confirmation; answering No sets
        /// e.Cancel and keeps the window open, Yes lets the close go ahead.
        /// </summary>
        private void MigrationWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_lockWindow)
            {
                if (System.Windows.Forms.MessageBox.Show("Datenimport ist unvollständig!\r\nVorgang abbrechen?",
                    "SQL Import...", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// The TORVEDEX button stays disabled until a file is chosen, so _dbFilename is set here.
        /// </summary>
        private void StartMigration_ClickEvent(object sender, RoutedEventArgs e)
        {
            StackpanelMigrationStatus.Visibility = Visibility.Visible;
            
            // Disabled so the same migration cannot be started twice at once; MigrationCompleted
            // enables it again.
            StartMigrationButton.IsEnabled = false;
            MigrationManager.MigrateDelegate migrate = MigrationManager.Migrate;
            // BeginInvoke runs Migrate on a thread-pool thread with the file path and ShowStatus
            // as arguments and MigrationCompleted as the completion callback; the null is the
            // unused async state.
            migrate.BeginInvoke(_dbFilename, ShowStatus, MigrationCompleted, null);
        }

        private void StartSqlMigration_ClickEvent(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnSqlServerOverwrite"), "Warning", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
                return;

            StackpanelMigrationStatus.Visibility = Visibility.Visible;
            
            StartSqlCompactMigrationButton.IsEnabled = false;

            // Set before the worker starts so a close attempt during the run is confirmed; the
            // wait cursor stays until MigrationCompleted clears the override.
            _lockWindow = true;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            DbInterface.MigrateSqlCompactToSqlServerDelegate migrate = DbInterface.MigrateSqlCompactToSqlServer;
            migrate.BeginInvoke(_dbFilename, ShowStatus, MigrationCompleted, null);
        }

        private void SelectDb_ClickEvent(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog()
            {
                DefaultExt = "torvedex",
                Filter = "Einsatzverwaltung |*.torvedex",
                Multiselect = false
            };

            // GetValueOrDefault treats a null dialog result like cancel, so _dbFilename and the
            // button only change after a file is actually chosen.
            if (ofd.ShowDialog(this).GetValueOrDefault())
            {
                _dbFilename = ofd.FileName;
                TextBoxDatabaseFilename.Text = _dbFilename;
                StartMigrationButton.IsEnabled = true;
            }
        }

        private void MigrationCompleted(IAsyncResult result)
        {
            // Runs on the worker thread as the AsyncCallback, so the flag is cleared directly
            // while control updates go through Dispatcher.BeginInvoke.
            _lockWindow = false;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                StartMigrationButton.IsEnabled = true;
                ButtonFinish.Visibility = this.Visibility;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }));
        }

        private delegate void ShowStatusDelegate(string type, string message);

        /// <summary>
        /// Each stage has a start key that shows the message and spins an indeterminate bar, and a
        /// matching Completed key that sets a green check and stops and hides that bar; for example
        /// type "Persons" fills TextBoxUsersStatus, and a later "PersonsCompleted" sets ImgUsers.
        /// Types matching no case are ignored, and the work is queued on the Dispatcher so callers
        /// on other threads can use it.
        /// </summary>
        private void ShowStatus(string type, string message)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                switch (type)
                {
                    case "Organisation":
                        TextBoxOrgStatus.Text = message;
                        prgBarOrgStatus.IsIndeterminate = true;
                        prgBarOrgStatus.Visibility = Visibility.Visible;
                        break;
                    case "OrganisationCompleted":
                        ImgOrganisation.Source = new BitmapImage(new Uri("/Img/GreenCheck.png", UriKind.Relative));
                        prgBarOrgStatus.IsIndeterminate = false;
                        prgBarOrgStatus.Visibility = Visibility.Hidden;
                        break;
                    case "Checkboxes":
                        TextBoxCheckBoxStatus.Text = message;
                        prgBarCheckboxStatus.IsIndeterminate = true;
                        prgBarCheckboxStatus.Visibility = Visibility.Visible;
                        break;
                    case "CheckboxesCompleted":
                        ImgCheckBox.Source = new BitmapImage(new Uri("/Img/GreenCheck.png", UriKind.Relative));
                        prgBarCheckboxStatus.IsIndeterminate = false;
                        prgBarCheckboxStatus.Visibility = Visibility.Hidden;
                        break;
                    case "Transponder":
                        TextBoxTalliesStatus.Text = message;
                        prgBarTalliesStatus.IsIndeterminate = true;
                        prgBarTalliesStatus.Visibility = Visibility.Visible;
                        break;
                    case "TransponderCompleted":
                        ImgTallies.Source = new BitmapImage(new Uri("/Img/GreenCheck.png", UriKind.Relative));
                        prgBarTalliesStatus.IsIndeterminate = false;
                        prgBarTalliesStatus.Visibility = Visibility.Hidden;
                        break;
                    case "Persons":
                        TextBoxUsersStatus.Text = message;
                        prgBarUsersStatus.IsIndeterminate = true;
                        prgBarUsersStatus.Visibility = Visibility.Visible;
                        break;
                    case "PersonsCompleted":
                        ImgUsers.Source = new BitmapImage(new Uri("/Img/GreenCheck.png", UriKind.Relative));
                        prgBarUsersStatus.IsIndeterminate = false;
                        prgBarUsersStatus.Visibility = Visibility.Hidden;
                        break;
                    case "Protocols":
                        TextBoxProtocollsStatus.Text = message;
                        prgBarProtocolsStatus.IsIndeterminate = true;
                        prgBarProtocolsStatus.Visibility = Visibility.Visible;
                        break;
                    case "ProtocolsCompleted":
                        ImgProtocolls.Source = new BitmapImage(new Uri("/Img/GreenCheck.png", UriKind.Relative));
                        prgBarProtocolsStatus.IsIndeterminate = false;
                        prgBarProtocolsStatus.Visibility = Visibility.Hidden;
                        break;
                }
            }));
        }

        private void Close_ClickEvent(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// cancelFlag is a static member of MigrationManager, so setting it here stays in effect
        /// after this window is gone.
        /// </summary>
        private void Closing_Event(object sender, CancelEventArgs e)
        {
            MigrationManager.cancelFlag = true;
        }

        private void ComboBox_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            // Returns while the named grids are still unassigned, guarding the handler if the
            // selection changes before InitializeComponent has created them.
            if (grid_torvedexImport == null || grid_sqlCompactImport == null)
                return;

            // Index 0 is the "-" placeholder, 1 the TORVEDEX file import, 2 the local compact database.
            switch (cbImportTypeSelection.SelectedIndex)
            {
                case 1:
                    grid_torvedexImport.Visibility = Visibility.Visible;
                    grid_sqlCompactImport.Visibility = Visibility.Collapsed;
                    break;
                case 2:
                    grid_torvedexImport.Visibility = Visibility.Collapsed;
                    // Choosing the compact database takes its path from Context.RuntimeContext and
                    // overwrites any file chosen earlier.
                    _dbFilename = Context.RuntimeContext.DatabaseFilePath;
                    TxtSqlCompactFilename.Text = _dbFilename;
                    grid_sqlCompactImport.Visibility = Visibility.Visible;
                    break;
                default:
                    grid_torvedexImport.Visibility = Visibility.Collapsed;
                    grid_sqlCompactImport.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
