/*
 * Edits application settings in a dialog that splits them between two stores: database-connection
 * keys go through Config, and general options go through DbInterface. Loaded_Event takes a
 * snapshot of the connection keys into _sqlConfig, with the password decrypted, and fills the
 * controls. When the window was built with noDbConnection, it shows only the database tab and
 * never reads DbInterface. OK_Click_Event writes the general options only when a connection
 * exists, always writes the Config keys, and then asks IsRestartRequired. That method compares the
 * controls with the snapshot, or sees the flag set by a database import. On a yes answer the app
 * starts its own executable again and shuts down this instance, as a language change also does.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using Infragistics.Windows.Controls;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Themes;
using Infragistics.Windows.Util;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
using CheckBox5_1_Workbench;
using System.Diagnostics;
using System.IO;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for AppSettingsWindow.xaml
    /// </summary>
    public partial class AppSettingsWindow : Window
    {
        /// <summary>
        /// Connection settings as they were when the window loaded, with the password in plain
        /// text. IsRestartRequired compares the controls against this.
        /// </summary>
        private readonly Dictionary<CONFIG, string> _sqlConfig;      
        /// <summary>
        /// When true, the window is limited to the database tab, and the DbInterface settings are
        /// neither read nor written.
        /// </summary>
        private bool _noDbConnection;
        /// <summary>
        /// Set only after a database file has been imported; it forces IsRestartRequired to return
        /// true.
        /// </summary>
        private bool _restartRequired;


        /// <summary>
        /// Leaves _noDbConnection false, so all tabs are shown and settings are read from the
        /// database.
        /// </summary>
        public AppSettingsWindow()
        {
            InitializeComponent();
            _sqlConfig = new Dictionary<CONFIG, string>();
        }
        public AppSettingsWindow(bool noDbConnection)
        {
            InitializeComponent();
            _noDbConnection = noDbConnection;
            _sqlConfig = new Dictionary<CONFIG, string>();
        }

        // ------------------------------------------------------------------------------------------------
        // EVENTS
        // ------------------------------------------------------------------------------------------------

        #region Eventhandler Load and Display content

        private void Loaded_Event(object sender, RoutedEventArgs e)
        {
            ////////////////////////
            // Handle config keys
            //////////////////////// 

            _sqlConfig.Add(CONFIG.SQL_USE_EXT_SERVER, Config.GetValue(CONFIG.SQL_USE_EXT_SERVER));
            // Each key is added once per window instance; calling Add again with the same key
            // would throw.
            _sqlConfig.Add(CONFIG.SQL_SERVER_NAME, Config.GetValue(CONFIG.SQL_SERVER_NAME));
            _sqlConfig.Add(CONFIG.SQL_DB_NAME, Config.GetValue(CONFIG.SQL_DB_NAME));
            _sqlConfig.Add(CONFIG.SQL_USER, Config.GetValue(CONFIG.SQL_USER));
            // The password is kept decrypted, so both the PasswordBox and the later comparison
            // work on plain text. OK_Click_Event encrypts it again before saving.
            _sqlConfig.Add(CONFIG.SQL_USER_PW, Utils.DecryptData(Config.GetValue(CONFIG.SQL_USER_PW)));
            _sqlConfig.Add(CONFIG.DatabasePath, Config.GetValue(CONFIG.DatabasePath));

            // OK_Click_Event stores this key as (index == 1).ToString(), so only the exact string
            // "True" selects the external SQL server entry at index 1.
            if (_sqlConfig[CONFIG.SQL_USE_EXT_SERVER] == "True")
            {
                selDb_Combobox.SelectedIndex = 1;
            }
            else
            {
                selDb_Combobox.SelectedIndex = 0;
            }

            sqlServerName.Text = _sqlConfig[CONFIG.SQL_SERVER_NAME];
            sqlDbName.Text = _sqlConfig[CONFIG.SQL_DB_NAME];
            sqlUserName.Text = _sqlConfig[CONFIG.SQL_USER];
            sqlUserPw.Password = _sqlConfig[CONFIG.SQL_USER_PW];

            dbPathTextBox.Text = _sqlConfig[CONFIG.DatabasePath];

            // The early return skips every DbInterface call. This lets the window be used to
            // repair the connection when the database cannot be reached.
            if (_noDbConnection)
            {
                foreach (TabItemEx item in tabControl.Items)
                {
                    item.Visibility = Visibility.Collapsed;
                }
                DatabaseTab.Visibility = Visibility.Visible;
                DatabaseTab.IsSelected = true;
                ShowInTaskbar = true;
                return;
            }
            else
            {
                // Assumes every Appsettings key read below is present; a missing key makes the
                // indexer throw.
                var sett = DbInterface.GetAppSettings();

                ////////////////////////
                // General tab
                //////////////////////// 

                //Theme
                themeComboBox.ItemsSource = ThemeManager.GetThemes();
                // Selecting the current theme here may raise themeChangedEvent, which only sets
                // the same theme again.
                themeComboBox.SelectedItem = ThemeManager.CurrentTheme;

                //time to alarm at monthend
                selectAlarmTimeComboBox.SelectedIndex = int.Parse(sett[Appsettings.UserAlarmMonth]) - 1;

                //nextDutyInMonth
                AutoSetNextDutyInMonthTextBox.Text = sett[Appsettings.AutoSetNextDutyInMonth];
                AutoSetNextDrillInMonthTextBox.Text = sett[Appsettings.AutoSetNextInstructionInMonth];
                AutoSetNextStressDutyInMonthTextBox.Text = sett[Appsettings.AutoSetNextStressDutyInMonth];

                // Admin login flag 
                adminLoginCheckBox.IsChecked = sett[Appsettings.AdminLogin] == true.ToString();

                // Both flags are saved with IsChecked.ToString(), so "True" means checked and any
                // other text means unchecked.
                useTransponderUidForExportCheckBox.IsChecked = sett[Appsettings.UseTransponderUidForExport] == true.ToString();

                // Language
                switch (CbLanguage.CbLanguage.GetSelectedLanguage)
                {
                    // The index order here must match the switch in
                    // LanguageComboBox_OnSelectionChanged. A language not listed leaves the combo
                    // box unselected.
                    case CB_LANGUAGE.GERMAN:
                        LanguageComboBox.SelectedIndex = 0;                     
                        break;
                    case CB_LANGUAGE.ENGLISH:
                        LanguageComboBox.SelectedIndex = 1;
                        break;
                    case CB_LANGUAGE.ARABIC:
                        LanguageComboBox.SelectedIndex = 2;
                        break;
                    case CB_LANGUAGE.CHINESE_ZH:
                        LanguageComboBox.SelectedIndex = 3;
                        break;
                }

                // The handler is attached only after the initial index is set, so loading the
                // window does not change the language or show the restart prompt.
                LanguageComboBox.SelectionChanged += LanguageComboBox_OnSelectionChanged;
            }
        }

        #endregion

        #region Eventhandler Click: OK, Cancel

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {

            // Without a connection the general-tab controls were never filled, so their values are
            // not written.
            if (!_noDbConnection)
            {
                DbInterface.UpdateAppSetting(new Dictionary<Appsettings, string>
                                             {
                                                 {Appsettings.Layout, themeComboBox.SelectedItem.ToString()},
                        {Appsettings.UserAlarmMonth, ((ComboBoxItem)selectAlarmTimeComboBox.SelectedItem).Content.ToString()},
                        {Appsettings.AutoSetNextDutyInMonth, AutoSetNextDutyInMonthTextBox.Text},
                        {Appsettings.AutoSetNextInstructionInMonth, AutoSetNextDrillInMonthTextBox.Text},
                        {Appsettings.AutoSetNextStressDutyInMonth, AutoSetNextStressDutyInMonthTextBox.Text},
                        {Appsettings.AdminLogin, adminLoginCheckBox.IsChecked.ToString()},
                        {Appsettings.UseTransponderUidForExport, useTransponderUidForExportCheckBox.IsChecked.ToString()}
                                             }
                );

                
            }

           

            // Config Keys

            Config.SetValue(CONFIG.DatabasePath, dbPathTextBox.Text);
            // The password is encrypted for storage, which mirrors the DecryptData call in
            // Loaded_Event.
            Config.SetValue(CONFIG.SQL_USE_EXT_SERVER, (selDb_Combobox.SelectedIndex == 1).ToString());
            Config.SetValue(CONFIG.SQL_SERVER_NAME, sqlServerName.Text);
            Config.SetValue(CONFIG.SQL_DB_NAME, sqlDbName.Text);
            Config.SetValue(CONFIG.SQL_USER, sqlUserName.Text);
            Config.SetValue(CONFIG.SQL_USER_PW, Utils.EnryptData(sqlUserPw.Password));

            // The Config values are already saved when this runs, so answering No keeps them for
            // the next start.
            if (IsRestartRequired())
            {
                if (MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoRestartRequired"), string.Empty,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                {
                    // Launches a new instance of the application's own executable before shutting
                    // this one down.
                    Process.Start(System.Windows.Application.ResourceAssembly.Location);
                    System.Windows.Application.Current.Shutdown();
                } 
            }

            Close();
        }

        /// <summary>
        /// Compares each connection control with the snapshot taken in Loaded_Event. Any single
        /// difference, such as a changed server name, or a prior import, returns true.
        /// </summary>
        private bool IsRestartRequired()
        {
        
            if (_restartRequired)
                return true;

            // The combo box value is turned into the same "True"/"False" text that Config stores,
            // so the strings compare directly.
            if (_sqlConfig[CONFIG.SQL_USE_EXT_SERVER] != (selDb_Combobox.SelectedIndex == 1).ToString() ||
                _sqlConfig[CONFIG.SQL_SERVER_NAME] != sqlServerName.Text ||
                _sqlConfig[CONFIG.SQL_DB_NAME] != sqlDbName.Text ||
                _sqlConfig[CONFIG.SQL_USER] != sqlUserName.Text ||
                _sqlConfig[CONFIG.SQL_USER_PW] != sqlUserPw.Password ||
                _sqlConfig[CONFIG.DatabasePath] != dbPathTextBox.Text)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing is written. A theme chosen before cancelling was already applied by
        /// themeChangedEvent and is not saved as Layout.
        /// </summary>
        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Eventhandler Change: Theme, DbPath

        /// <summary>
        /// Applies the theme at once as a preview; it is saved only by OK_Click_Event.
        /// </summary>
        private void themeChangedEvent(Object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            ThemeManager.CurrentTheme = themeComboBox.SelectedItem.ToString();
        }

        private void ChangeDbPath_ClickEvent(object sender, RoutedEventArgs e)
        {
            var fbd = new FolderBrowserDialog();
            DialogResult result = fbd.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The path is built by joining the folder and the database name with a backslash.
                if (!File.Exists(fbd.SelectedPath+"\\"+Context.RuntimeContext.DbName))
                {
                    if (MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnNoDbFoundInDirectory"), string.Empty,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // This runs only after confirming that the target file does not exist, so
                        // the no-overwrite copy does not hit an existing file.
                        File.Copy(Context.RuntimeContext.DatabaseFilePath, fbd.SelectedPath + "\\" + Context.RuntimeContext.DbName, false);
                    }
                    
                }

                // The text box takes the folder whether or not a database was copied there. The
                // change becomes a restart reason through IsRestartRequired.
                dbPathTextBox.Text = fbd.SelectedPath;
            }
        }

        #endregion


        #region Eventhandler Cjange: Admin Password

        private void ResetAdminPw_Event(object sender, RoutedEventArgs e)
        {
            var newpw = new NewPasswordWindow();
            newpw.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            try
            {
                // ShowDialog returns a nullable bool, and .Value reads it directly. The admin
                // password is updated only when the dialog reports true.
                if (newpw.ShowDialog().Value)
                    DbInterface.UpdateAppSetting(Appsettings.AdminPw, Utils.GetString(newpw.Password));
            }
            finally
            {
                // Runs after the dialog has already returned, so Close here happens even if the
                // update throws.
                newpw.Close();
            }
        }

        #endregion

        #region Eventhandler Change: Language

        /// <summary>
        /// The language is switched before the prompt, so it stays changed even when the user
        /// declines the restart.
        /// </summary>
        private void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (LanguageComboBox.SelectedIndex)
            {
                case 0:
                    CbLanguage.CbLanguage.SetLanguage(CB_LANGUAGE.GERMAN);
                    break;
                case 1:
                    CbLanguage.CbLanguage.SetLanguage(CB_LANGUAGE.ENGLISH);
                    break;
                case 2:
                    CbLanguage.CbLanguage.SetLanguage(CB_LANGUAGE.ARABIC);
                    break;
                case 3:
                    CbLanguage.CbLanguage.SetLanguage(CB_LANGUAGE.CHINESE_ZH);
                    break;
            }

            if (MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoRestartRequired"), string.Empty,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                Process.Start(System.Windows.Application.ResourceAssembly.Location);
                System.Windows.Application.Current.Shutdown();
            }
        }

        #endregion

        #region Eventhandler change: Recalculate Dates

        private void RecalculateDates_ClickEvent(object sender, RoutedEventArgs e)
        {
            // Uses the values currently in the text boxes, not the saved ones. int.Parse throws on
            // empty or non-numeric input.
            var dutyRenewal = int.Parse(AutoSetNextDutyInMonthTextBox.Text);
            var drillRenewal = int.Parse(AutoSetNextDrillInMonthTextBox.Text);
            var stressDutyRenewal = int.Parse(AutoSetNextStressDutyInMonthTextBox.Text);

            DbInterface.CalculateDutyDates(Guid.Empty, dutyRenewal, drillRenewal, stressDutyRenewal);

            MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonProcessFinished"), string.Empty,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        #endregion

        /// <summary>
        /// Deletes only the files directly inside the user settings folder, not subfolders, after
        /// the user confirms. If the folder does not exist, it returns silently.
        /// </summary>
        private void ResetViewTextBox_ClickEvent(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(Context.RuntimeContext.UserSettingsPath))
                return;

            if (MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnResetData"), string.Empty,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
            {
                foreach (var settingsFile in Directory.GetFiles(Context.RuntimeContext.UserSettingsPath))
                {
                    File.Delete(settingsFile);
                }
            }
        }

        /// <summary>
        /// These two handlers only enable or disable the server group box; visibility is handled by
        /// SelDb_Combobox_SelectionChanged.
        /// </summary>
        private void UseExtSqlServerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            sqlServer_Groupbox.IsEnabled = true;
        }

        private void UseExtSqlServerCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            sqlServer_Groupbox.IsEnabled = false;
        }

        /// <summary>
        /// Copies the database file from the folder currently typed in the path box, which may be
        /// unsaved, to the chosen target, overwriting it.
        /// </summary>
        private void DbExport_Button_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = Context.RuntimeContext.DbName;
            saveFileDialog.Filter = "Checkbox Workbench Database (.sdf)|*.sdf";

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string sourceFile = Path.Combine(dbPathTextBox.Text, Context.RuntimeContext.DbName);
                string targetFile = saveFileDialog.FileName;

                File.Copy(sourceFile, targetFile, true);

                MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonProcessFinished"), string.Empty,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            }
        }

       
        /// <summary>
        /// Index 0 shows the local file settings and index 1 shows the SQL server settings. Any
        /// other index, such as -1 when nothing is selected, hides both.
        /// </summary>
        private void SelDb_Combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (selDb_Combobox.SelectedIndex)
            {
                case 0:
                    localDb_Groupbox.Visibility = Visibility.Visible;
                    sqlServer_Groupbox.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    localDb_Groupbox.Visibility = Visibility.Collapsed;
                    sqlServer_Groupbox.Visibility = Visibility.Visible;
                    break;
                default:
                    localDb_Groupbox.Visibility = Visibility.Collapsed;
                    sqlServer_Groupbox.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Copies the selected file into the folder in the path box under the fixed database name.
        /// It asks before replacing an existing file.
        /// </summary>
        private void DbImport_Button_Click(object sender, RoutedEventArgs e)
        {
            
            OpenFileDialog saveFileDialog = new OpenFileDialog();
            saveFileDialog.FileName = Context.RuntimeContext.DbName;
            saveFileDialog.Filter = "Checkbox Workbench Database (.sdf)|*.sdf";

            bool doCopy = false;
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var sourceFile = saveFileDialog.FileName;
                var targetFile = Path.Combine(dbPathTextBox.Text, Context.RuntimeContext.DbName);
                if (File.Exists(targetFile))
                {
                    if (MessageBox.Show("Datbankfile ist bereits vorhanden!\r\nSoll es überschrieben werden?", string.Empty,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                    {
                        doCopy = true;
                    }
                }
                else
                {
                    doCopy = true;
                }

                if (doCopy)
                {
                    File.Copy(sourceFile, targetFile, true);
                    // The running instance still uses the old file, so this flag makes
                    // OK_Click_Event offer a restart.
                    _restartRequired = true;
                    MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonProcessFinished"), string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                }
            }
        }
    }
}
