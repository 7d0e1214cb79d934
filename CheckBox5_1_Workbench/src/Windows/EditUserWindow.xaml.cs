/*
 * Edits an existing user record, or builds a new one, in a modal window. The constructor picks the
 * model, and the Loaded handler binds it as DataContext and fills the selectors from it. OK copies
 * the selector state back into the model, looks up the tally and organisation through DbInterface,
 * checks the last name and saves with DbInterface.AddUser. The login checkbox and the password
 * dialog set or clear PwHash. Tally programming and the respirator checkbox change the tally
 * straight away and then refresh the shown fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using System.Windows.Media;
using EvteNex;
using System.Windows.Forms;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaktionslogik für EditUserWindow.xaml
    /// </summary>
    public partial class EditUserWindow : Window
    {
        /// <summary>
        /// True only when the parameterless constructor runs; OK uses it to decide whether to
        /// publish an update after saving.
        /// </summary>
        private bool _isNewUser;
        public DbUserModel UserModel
        {
            get { return _userModel; }
        }

        /// <summary>
        /// Both constructors replace this initial instance.
        /// </summary>
        private DbUserModel _userModel = new DbUserModel();

        public EditUserWindow()
        {
            _userModel = new DbUserModel();
            // IsMale is set here, but the radio buttons on load are chosen from Sex, not from
            // IsMale.
            _userModel.IsMale = true;
            _isNewUser = true;
            InitializeComponent();
        }

        public EditUserWindow(DbUserModel userModel)
        {
            // The caller's instance is edited in place, so changes made before Cancel (PwHash from
            // the login checkbox, tally changes) remain on it.
            _userModel = userModel;
            InitializeComponent();
            Title = string.Format("{0} {1}", userModel.FirstName, userModel.LastName);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = _userModel;
            userRightsComboBox.SelectedIndex = 0;
            foreach (USERLEVEL userlevel in Enum.GetValues(typeof(USERLEVEL)))
            {
                // TORVEDEX is never offered. A user stored with that level gets no matching item
                // selected here and keeps that level on OK.
                if(userlevel != USERLEVEL.TORVEDEX)
                { 
                    ComboBoxItem cbItem = new ComboBoxItem();
                    // The text key is built from the enum's integer value, so level 2 reads
                    // "UserEditUserlevel2"; the Tag keeps that integer for OK to parse back.
                    cbItem.Content = CbLanguage.CbLanguage.GetText("UserEditUserlevel" + (int)userlevel);
                    cbItem.Tag = (int)userlevel;
                    userRightsComboBox.Items.Add(cbItem);

                    // The stored level is shown by matching the Tag value, not by its position in
                    // the list.
                    if ((int)userlevel == _userModel.Userlevel)
                    {
                        userRightsComboBox.SelectedItem = cbItem;
                    }
                }
            }

            dispUserDataComboBox.SelectedIndex = 0;
            foreach (DISP_USERDATA dispUserData in Enum.GetValues(typeof(DISP_USERDATA)))
            {
                ComboBoxItem cbItem = new ComboBoxItem();
                // Same scheme as the user level list, with no level left out; OK parses this Tag
                // to set DispUserData.
                cbItem.Content = CbLanguage.CbLanguage.GetText("UserEditDispUserDataLevel" + (int)dispUserData);
                cbItem.Tag = (int)dispUserData;
                dispUserDataComboBox.Items.Add(cbItem);

                if ((int)dispUserData == _userModel.DispUserData)
                {
                    dispUserDataComboBox.SelectedItem = cbItem;
                }
            }

            var organisationModels = DbInterface.GetOrganisationList();
            belongComboBox.ItemsSource = organisationModels;
            belongComboBox.DisplayMemberPath = "Name";
            // The organisation is matched by Name, not Id; if no name matches, FirstOrDefault
            // gives null and nothing is selected.
            if (_userModel.Organisation != null && _userModel.Organisation.Name.Length > 0)
            {
                belongComboBox.SelectedItem = organisationModels.Where(f => f.Name == _userModel.Organisation.Name).FirstOrDefault();
            }
            else
            {
                belongComboBox.SelectedIndex = -1;
            }

            // A Sex value outside these three cases leaves every radio button unchecked, and OK
            // then keeps the stored Sex.
            switch (_userModel.Sex)
            {
                case (int)SEX.FEMALE:
                    femaleRadioButton.IsChecked = true;
                    break;
                case (int)SEX.MALE:
                    maleRadioButton.IsChecked = true;
                    break;
                case (int)SEX.DIVERSE:
                    diverseRadioButton.IsChecked = true;
                    break;
            }
            if (_userModel.IsLooked)
            {
                // Disabling the window disables all of its content, Cancel included, so a locked
                // user can only be viewed.
                IsEnabled = false;
            }
            // Users without the "EditUserWindow" right can open the dialog but not save, because
            // OK is disabled along with the seven tabs.
            if (!Authorization.IsAuthorized("EditUserWindow"))
            {
                DisableTabs();
            }
            else
            { 
                EnableTabs();
            }
        }

        private void EnableTabs()
        {
            okButton.IsEnabled = true;
            tab1.IsEnabled = true;
            tab2.IsEnabled = true;
            tab3.IsEnabled = true;
            tab4.IsEnabled = true;
            tab5.IsEnabled = true;
            tab6.IsEnabled = true;
            tab7.IsEnabled = true;
        }

        private void DisableTabs()
        {
            okButton.IsEnabled = false;
            tab1.IsEnabled = false;
            tab2.IsEnabled = false;
            tab3.IsEnabled = false;
            tab4.IsEnabled = false;
            tab5.IsEnabled = false;
            tab6.IsEnabled = false;
            tab7.IsEnabled = false;
        }

        private void Button_ResetPw_Event(object sender, RoutedEventArgs e)
        {
            ShowPasswordDialog();
        }

        /// <summary>
        /// Returns true only when the password dialog ends with a true result; only then is PwHash
        /// replaced.
        /// </summary>
        private bool ShowPasswordDialog()
        {
            var passwordWindow = new NewPasswordWindow();
            passwordWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Hashwert meldet nun an _userModel so dass der Password-H hinden in der Datenbank gespeichert wird
            try
            {
                if (passwordWindow.ShowDialog().Value)
                {
                    _userModel.PwHash = passwordWindow.Password;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                passwordWindow.Close();
            }
        }

        private void LoginCheck_Event(object sender, RoutedEventArgs e)
        {
            // Checking the box opens the dialog only while no hash exists; a cancelled dialog
            // unchecks the box again.
            if(_userModel.PwHash == null)
            {
                if(!ShowPasswordDialog())
                {
                    loginCheckBox.IsChecked = false;
                }
            }
        }

        private void LoginUncheck_Event(object sender, RoutedEventArgs e)
        {
            // Unchecking discards the hash at once, and checking again asks for a new password.
            _userModel.PwHash = null;
        }

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            string errMsg = String.Empty;

            // The buttons are read in this order, so if more than one is checked the last one
            // wins.
            if (femaleRadioButton.IsChecked.GetValueOrDefault())
            {
                _userModel.Sex = (int)SEX.FEMALE;
            }
            if (maleRadioButton.IsChecked.GetValueOrDefault())
            {
                _userModel.Sex = (int)SEX.MALE;
            }
            if (diverseRadioButton.IsChecked.GetValueOrDefault())
            {
                _userModel.Sex = (int)SEX.DIVERSE;
            }
           
            // With no item selected, as for a TORVEDEX user, Userlevel is left unchanged.
            if (userRightsComboBox.SelectedItem != null)
                _userModel.Userlevel = int.Parse(((ComboBoxItem)userRightsComboBox.SelectedItem).Tag.ToString());
            _userModel.DispUserData = int.Parse(((ComboBoxItem)dispUserDataComboBox.SelectedItem).Tag.ToString());

            // The tally is resolved from the typed serial number and the user Id; the next line
            // reads its Id, so the lookup must return an object.
            _userModel.Tally = DbInterface.GetTallyBySerialNr(tallyNrTextBox.Text, _userModel.Id);
            _userModel.TallyId = _userModel.Tally.Id;

            DbOrganisationModel organisation = belongComboBox.SelectedItem as DbOrganisationModel;
            if (organisation != null)
            {
                _userModel.Organisation = organisation;
                _userModel.OrganisationId = organisation.Id;
            }
            else
            {
                // When no organisation is selected, the record is fetched by Guid.Empty and
                // OrganisationId is left unchanged.
                _userModel.Organisation = DbInterface.GetOrganisationById(Guid.Empty);
            }

            // On failure the window stays open and shows the message; nothing is saved.
            if (ValidateUser(_userModel, out errMsg))
            {
                DbInterface.AddUser(_userModel);
                if (_isNewUser)
                {
                    // Only new users trigger PublishUpdate; edits to existing users publish
                    // nothing here.
                    MainWindow._controller.PublishUpdate(typeof(DbUserModel));
                }
                DialogResult = true;
                Close();
            }
            else
            {
                errorMsgTextBlock.Visibility = Visibility.Visible;
                errorMsgTextBlock.Text = errMsg;
            }
        }

        private bool ValidateUser(DbUserModel user, out string errMsg)
        {
            // Only the last name is required. Its label turns red on failure and back to black on
            // success.
            if (string.IsNullOrEmpty(user.LastName))
            {
                lastNameTextBlock.Foreground = Brushes.Red;
                errMsg = CbLanguage.CbLanguage.GetText("UserEditErrorDataNotComplete");
                return false;
            }
            lastNameTextBlock.Foreground = Brushes.Black;

            errMsg = string.Empty;

            return true;
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ProgTally_ClickEvent(object sender, RoutedEventArgs e)
        {
            TallyProgUserListWindow tallyProgWindow = new TallyProgUserListWindow(_userModel);
            // The handler is attached before opening, so the tally fields refresh when the
            // programming window closes.
            tallyProgWindow.Closed += new EventHandler(tallyProgWindow_Closed);
            MainWindow._controller.OpenWindow(tallyProgWindow);
        }

        private void tallyProgWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // The tally is reloaded from the database by user Id, since the programming window
                // may have changed it; a user not found there leaves the fields as they are.
                DbUserModel currentUser = DbInterface.GetUserById(_userModel.Id);
                if (currentUser != null)
                {
                    _userModel.Tally = currentUser.Tally;
                    _userModel.TallyId = currentUser.TallyId;
                    tallyNameTextBox.Text = _userModel.Tally.Name;
                    tallyNrTextBox.Text = _userModel.Tally.SerialNr;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user rather than rethrown, so the edit window stays
                // usable.
                ErrorHandler.ShowException(ex);
            }
        }

        private void mouseDown_Event(object sender, MouseButtonEventArgs e)
        {
            // The checkbox state is read when the mouse goes down, before the click changes it; a
            // value of false leaves nothing to free.
            bool? distroyRespiratorCarrier = isRespiratorCarrierCheckbox.IsChecked;
            // responder does not exist
            if (distroyRespiratorCarrier == false)
            {
                return;
            }

            if (_userModel.Tally == null || string.IsNullOrEmpty(_userModel.Tally.SerialNr))
            {
                // User is no respirator carrier; tally does not exist
                // nothing to do, but change checkbox
                return;
            }

            // responder exist
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoIsRespiratorCarrierUnchecked"), string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
            {
                // free tally immediately
                DbInterface.FreeTally(_userModel, _userModel.Tally.SerialNr);
                // Yes frees the tally in the database immediately, not on OK, so Cancel does not
                // bring it back.
                _userModel.Tally = null;
                _userModel.IsRespiratoryCarrier = false;
            }
            else
            {
                _userModel.IsRespiratoryCarrier = true;
            }
            // Setting DataContext to null and back forces every binding to reread the changed
            // model.
            DataContext = null;
            DataContext = _userModel;
        }
    }
}
