/*
 * Programs tallies for one or more users in sequence: the operator picks a start user and a name
 * format, and each press of the program button walks the list from that point. ProgNextUser sends
 * a write request for the user at _userListIndex. The static CommInterface completion event then
 * drives the next step: it stores the returned tally for _actUser, moves the list selection on and
 * calls ProgNextUser again. This repeats until the list ends, a request is not sent, or the
 * operator stops after an error. GetTallyName builds the name from the checked format radio
 * button, and selection changes keep _actUser, _userListIndex and the name text box in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.CbLanguage;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class TallyProgUserListWindow : Window
    {
        /// <summary>
        /// Shows every user in the list box so the operator can choose where programming starts.
        /// </summary>
        public TallyProgUserListWindow(List<DbUserModel> userList)
        {
            InitializeComponent();

            _userList = userList;
        }

        /// <summary>
        /// The single user still becomes the one list box item on load, so the programming loop
        /// runs unchanged while the list is hidden.
        /// </summary>
        public TallyProgUserListWindow(DbUserModel user)
        {
            InitializeComponent();

            userListBox.Visibility = Visibility.Collapsed;
            _userList = new List<DbUserModel> { user };
        }

        private void Window_Loaded_Event(object sender, RoutedEventArgs e)
        {
            // The list must hold at least one user, since First throws on an empty sequence; the
            // selection change below sets _actUser to this same user again.
            _actUser = _userList.First();

            foreach (DbUserModel user in _userList)
            {
                ListBoxItem item = new ListBoxItem();
                item.Content = user.GetFullUserName();
                // Tag carries the user itself; ProgNextUser and the selection handler read it back
                // from here.
                item.Tag = user;

                userListBox.Items.Add(item);
            }

            // Selecting index 0 raises UserSelectionChanged, which loads the first user's tally
            // and fills the name text box.
            userListBox.SelectedIndex = 0;

            // The event belongs to the static CommInterface, so the handler is removed again on
            // closing to stop calls into a closed window.
            CommInterface.ProcessDataComm_CompletedEvent += new EventHandler<ProcessDataComm_EventArgs>(CommInterface_ProcessDataComm_CompletedEvent);
        }

        private void Window_Closing_Event(object sender, CancelEventArgs e)
        {
            // A new delegate with the same target and method compares equal, so this removes the
            // handler added on load.
            CommInterface.ProcessDataComm_CompletedEvent -= new EventHandler<ProcessDataComm_EventArgs>(CommInterface_ProcessDataComm_CompletedEvent);
        }

        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, ProcessDataComm_EventArgs eventArgs)
        {
            // Other request ids raised through the shared event are ignored; a null result means
            // the write failed.
            if (eventArgs.RequestId == DC_REQ.WRITE_READ_TALLY_EXPIRY)
            {
                if (eventArgs.Result != null)
                {
                    DbTallyModel tally = eventArgs.Result as DbTallyModel;

                    DbUserModel otherUser;
                    bool canUpdate = false;

                    // When CanFreeTally returns true it also supplies otherUser, whose name fills
                    // the warning; the tally is stored for _actUser only if the operator answers
                    // Yes.
                    if (DbInterface.CanFreeTally(tally.SerialNr, out otherUser) == true)
                    {
                        if (System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("UserEditErrorTallyInUse"), otherUser.GetFullUserName()), string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            canUpdate = true;
                        }
                    }
                    else
                    {
                        canUpdate = true;
                    }

                    if (canUpdate == true)
                    {
                        // The tally is stored first and then read back by serial number and user
                        // id, so _actUser gets the stored record and its Id.
                        DbInterface.InsertUserTally(tally, _actUser.Id, false);
                        DbTallyModel tallyToUse = DbInterface.GetTallyBySerialNr(tally.SerialNr, _actUser.Id);

                        _actUser.Tally = tallyToUse;
                        _actUser.TallyId = _actUser.Tally.Id;
                        _actUser.IsRespiratoryCarrier = true;

                        DbInterface.AddUser(_actUser);
                    }

                    // This runs even when the operator declined, and the boxes then show whatever
                    // tally _actUser already had.
                    tallyNameTextBox.Text = _actUser.Tally.Name;
                    tallySerialTextBox.Text = _actUser.Tally.SerialNr;

                    // Moving the selection raises UserSelectionChanged, which sets _actUser to the
                    // next user, resyncs _userListIndex and regenerates the name before
                    // ProgNextUser sends it.
                    _userListIndex++;
                    userListBox.SelectedIndex = _userListIndex;

                    ProgNextUser();
                }
                else
                {
                    // Yes retries the same user, since _userListIndex was not advanced; No and
                    // Cancel both stop the loop and re-enable the button.
                    switch (System.Windows.MessageBox.Show(this, CbLanguage.CbLanguage.GetText("InfoProgTallyError"), string.Empty, System.Windows.MessageBoxButton.YesNoCancel, MessageBoxImage.Error))
                    {
                        case MessageBoxResult.Yes:
                            userListBox.SelectedIndex = _userListIndex;
                            ProgNextUser();
                            break;

                        case MessageBoxResult.No:
                            progButton.IsEnabled = true;
                            break;

                        case MessageBoxResult.Cancel:
                            progButton.IsEnabled = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The button stays disabled while a request is pending and is re-enabled once the index
        /// passes the last item.
        /// </summary>
        private void ProgNextUser()
        {
            if (_userListIndex >= userListBox.Items.Count)
            {
                progButton.IsEnabled = true;
                return;
            }

            ListBoxItem item = userListBox.Items[_userListIndex] as ListBoxItem;

            if (item != null)
            {
                // When the request is not sent (no user, empty name, or expiry declined), the loop
                // stops here and the button is re-enabled.
                if (ProgTallyReq(item.Tag as DbUserModel) == true)
                {
                    progButton.IsEnabled = false;
                }
                else
                {
                    progButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns true only after a request was sent; the user then becomes _actUser, and the
        /// completion handler assigns the returned tally to that user.
        /// </summary>
        private bool ProgTallyReq(DbUserModel user)
        {
            if (user == null)
            {
                return false;
            }

            DbTallyModel tally = new DbTallyModel();
            tally.Name = GetTallyName(user);

            // Every empty-name path in GetTallyName, except the one where no format is checked,
            // has already shown its own message.
            if (tally.Name.Length == 0)
            {
                return false;
            }

            // Both branches send the same request. With the box unchecked the tally keeps the
            // default ExpiryDate of a new DbTallyModel; with it checked the user's NextExploration
            // is written, after confirmation if that date is already past.
            if (progG26Checkbox.IsChecked.Value == true)
            {
                tally.ExpiryDate = user.NextExploration;

                if (DateTime.Now > tally.ExpiryDate)
                {
                    if (System.Windows.MessageBox.Show(this, CbLanguage.CbLanguage.GetText("WarnProgTallyExpiry"), string.Empty, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        return false;
                    }
                }

                CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_READ_TALLY_EXPIRY, tally);
            }
            else
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_READ_TALLY_EXPIRY, tally);
            }

            _actUser = user;

            return true;
        }

        /// <summary>
        /// Returns an empty string after an information message when the user's data does not fit
        /// the checked format, and an empty string without a message when no format is checked.
        /// Names are upper-cased and passed through Utils.ReplaceSpecialCharacters first.
        /// </summary>
        private string GetTallyName(DbUserModel user)
        {
            if (user == null)
            {
                return string.Empty;
            }

            string lastName = string.Empty;
            string firstName = string.Empty;
            string orgName = string.Empty;

            if (string.IsNullOrEmpty(user.LastName) == false)
            {
                lastName = Utils.ReplaceSpecialCharacters(user.LastName.ToUpper());
            }

            if (string.IsNullOrEmpty(user.FirstName) == false)
            {
                firstName = Utils.ReplaceSpecialCharacters(user.FirstName.ToUpper());
            }

            if (user.Organisation != null)
            {
                orgName = Utils.ReplaceSpecialCharacters(user.Organisation.Name.ToUpper());
            }

            // Format 0 takes the operator's text exactly as typed, without upper-casing or
            // cleaning.
            if (format0RadioButton.IsChecked.Value == true)
            {
                if (tallyNameTextBox.Text.Length == 0)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("ErrorProgTallyName"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                return tallyNameTextBox.Text;
            }
            else if (format1RadioButton.IsChecked.Value == true)
            {
                // The last name is capped at 18 so that, with the space and the initial, the
                // result fits 20 characters: cleaned names SMITH and JOHN give SMITH J.
                if (lastName.Length > 18)
                {
                    lastName = lastName.Substring(0, 18);
                }

                if (firstName.Length == 0 || lastName.Length == 0)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoProgTallyInvalidName"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                return string.Format("{0} {1}", lastName, firstName.Substring(0, 1));
            }
            else if (format2RadioButton.IsChecked.Value == true)
            {
                // The length test uses the raw organisation name, while the letters taken into the
                // result come from the cleaned orgName.
                if (user.Organisation == null || user.Organisation.Name.Length < 3)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoProgTallyInvalidOrganisation"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                if (firstName.Length == 0 || lastName.Length == 0)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoProgTallyInvalidName"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                // The last name is capped at 14 and the organisation at 3, so the longest result
                // is 14 + 1 + 1 + 1 + 3 = 20 characters; SMITH, JOHN and ACME give SMITH J.ACM.
                int orgSplit = orgName.Length;

                if (lastName.Length > 14)
                {
                    lastName = lastName.Substring(0, 14);
                }

                if (orgSplit > 3)
                {
                    orgSplit = 3;
                }

                return string.Format("{0} {1}.{2}",
                    lastName,
                    firstName.Substring(0, 1),
                    orgName.Substring(0, orgSplit));
            }
            else if (format3RadioButton.IsChecked.Value == true)
            {
                // The pass number is used as stored, neither upper-cased nor cleaned, and only the
                // last name is capped at 12, so the total length depends on PassNr.
                if (string.IsNullOrEmpty(user.PassNr) == true)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoTallyFPassNrFormat"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                if (lastName.Length == 0)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoProgTallyInvalidName"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                if (lastName.Length > 12)
                {
                    lastName = lastName.Substring(0, 12);
                }

                return string.Format("{0} {1}",
                    user.PassNr,
                    lastName);
            }
            else if (format4RadioButton.IsChecked.Value == true)
            {
                // The whole string is cut to 20 rather than its parts, so a last name of 20 or
                // more characters leaves no room for the first name; the check below still tests
                // the uncut parts.
                string tallyName = string.Format("{0} {1}", lastName, firstName);

                if (tallyName.Length > 20)
                {
                    tallyName = tallyName.Substring(0, 20);
                }

                if (firstName.Length == 0 || lastName.Length == 0)
                {
                    System.Windows.MessageBox.Show(this, string.Format(CbLanguage.CbLanguage.GetText("InfoProgTallyInvalidName"), user.GetFullUserName()), string.Empty, System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                    return string.Empty;
                }

                return tallyName;
            }

            return string.Empty;
        }

        private void startProgClick_Event(object sender, RoutedEventArgs e)
        {
            // Only the name text box is validated, whatever format is checked: at most 20
            // characters and no special characters, with an empty name allowed at this stage.
            string tallyName = tallyNameTextBox.Text ?? string.Empty;

            StringValidationRules rules = new StringValidationRules()
            {
                MaximumLength = 20,
                MinimumLength = 0,
                AllowSpecialCharacters = false
            };

            if (rules.Validate(tallyName, CultureInfo.InvariantCulture).IsValid == true)
            {
                // Programming starts at the user selected in the list, not necessarily the first
                // one.
                _userListIndex = userListBox.SelectedIndex;

                ProgNextUser();
            }
            else
            {
                System.Windows.MessageBox.Show(this, CbLanguage.CbLanguage.GetText("InfoTextContainsInvalidCharacters"), string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Close_Event(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UserSelectionChanged_Event(object sender, SelectionChangedEventArgs e)
        {
            // _actUser follows the selection, so the completion handler stores the tally for the
            // user selected when the result arrives.
            _actUser = (userListBox.SelectedItem as ListBoxItem).Tag as DbUserModel;

            // A user without a tally gets the result of a lookup with an empty serial number and
            // its own id before that tally becomes the DataContext.
            if (_actUser.Tally == null)
            {
                _actUser.Tally = DbInterface.GetTallyBySerialNr(string.Empty, _actUser.Id);
            }

            this.DataContext = _actUser.Tally;
            _userListIndex = userListBox.SelectedIndex;

            // In format 0 the typed name is left alone; every other format regenerates it for the
            // newly selected user.
            if ((_actUser != null) && (tallyNameTextBox != null) && (format0RadioButton.IsChecked == false))
            {
                tallyNameTextBox.Text = GetTallyName(_actUser);
            }
        }

        /// <summary>
        /// Shared Checked handler for the format radio buttons; it returns early while
        /// tallyNameTextBox is still null.
        /// </summary>
        private void checkedFormat_Event(object sender, RoutedEventArgs e)
        {
            if (tallyNameTextBox == null)
            {
                return;
            }

            RadioButton btn = sender as RadioButton;

            // Only the manual format unlocks the text box; any other format fills it with a
            // generated name and locks it.
            if ((btn != null) && (btn.Name == "format0RadioButton"))
            {
                tallyNameTextBox.IsReadOnly = false;
                tallyNameTextBox.IsEnabled = true;
            }
            else
            {
                if (_actUser != null)
                {
                    tallyNameTextBox.Text = GetTallyName(_actUser);
                }

                tallyNameTextBox.IsReadOnly = true;
                tallyNameTextBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Users in constructor order; the list box items built on load follow the same order.
        /// </summary>
        private List<DbUserModel> _userList = new List<DbUserModel>();
        /// <summary>
        /// User whose tally is shown or being programmed; the completion handler stores the
        /// returned tally for this user.
        /// </summary>
        private DbUserModel _actUser = null;
        /// <summary>
        /// Index of the list box item to program next, kept equal to SelectedIndex by the selection
        /// handler and advanced by one after each successful write.
        /// </summary>
        private int _userListIndex = 0;
    }
}
