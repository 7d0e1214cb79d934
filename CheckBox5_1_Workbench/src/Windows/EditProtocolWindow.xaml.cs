/*
 * Lets the user edit one protocol in a dialog. The constructor reloads the protocol by id into an
 * EditProtocolModel that serves as DataContext. The Loaded handler fetches any child protocols and
 * calls LoadData, which fills the two user combos and builds one button per tally serial. Apply
 * and OK copy the combo texts into the protocol, mark it complete or not with ValidateData, save
 * it, and recalculate duty dates from month intervals in the app settings. Tally buttons add or
 * remove an assignment and publish an update through MainWindow._controller; that update comes
 * back through Update, which runs LoadData again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Controls;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Reports;
using CheckBox5_1_Workbench.Windows;
using EvteNex;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaktionslogik für EditProtocolWindow.xaml
    /// </summary>
    public partial class EditProtocolWindow : Window, IDataUpdatedReceiver
    {
        /// <summary>
        /// The object passed in by the caller. Only its ChildProtocols are read later, to fetch
        /// each child by id; all editing happens on the fresh copy in editProtocolModel.
        /// </summary>
        private readonly DbProtocolModel srcProtocol;
        /// <summary>
        /// Bound as DataContext; holds the protocol being edited and the root of its attribute
        /// tree.
        /// </summary>
        private EditProtocolModel editProtocolModel = new EditProtocolModel();

        private UserListWindow _userListWindow;
        private string _assigneTallyNr = string.Empty;

        public DbProtocolModel ProtocolModel
        {
            get => editProtocolModel.Protocol;
        }

        /// <summary>
        /// The DataContext is set before InitializeComponent, so it is already in place when the
        /// bound controls are built.
        /// </summary>
        public EditProtocolWindow(DbProtocolModel protocol)
        {
            srcProtocol = protocol;
            editProtocolModel.Protocol = DbInterface.GetProtocol(protocol.Id);
            editProtocolModel.AttributeNodes.Add(DbInterface.GetAttributeTree(editProtocolModel.Protocol));
            DataContext = editProtocolModel;
            InitializeComponent();

            Title = $"{editProtocolModel.Protocol.CheckBoxName} : {editProtocolModel.Protocol.DutyNr}";

            // The cancel text block and cancel text control stay visible only for canceled
            // protocols.
            if (!editProtocolModel.Protocol.IsCanceled)
            {
                isCancelTextBlock.Visibility = Visibility.Hidden;
                addCancelTextControl.Visibility = Visibility.Hidden;
            }

            // A protocol with children is a series protocol. It shows the name fields here, and
            // its attribute tree is hidden further down.
            if (protocol.ChildProtocols.Count > 0)
            {
                checkBoxNameTextBlock.Visibility = Visibility.Visible;
                checkBoxNameTextBox.Visibility = Visibility.Visible;
            }

            // This is the only place the protocol grid is enabled, and only when Authorization
            // allows this window.
            if (Authorization.IsAuthorized(nameof(EditProtocolWindow)))
            {
                gridProtokoll.IsEnabled = true;
            }

            // Keeps the window 100 pixels shorter than the primary screen.
            MaxHeight = SystemParameters.PrimaryScreenHeight - 100;

            if (protocol.ChildProtocols.Count > 0)
                attributeTree.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reacts only if at least one published type is EditUserWindow or EditProtocolWindow;
        /// other types are ignored. The current combo texts are first copied into the protocol
        /// because LoadData clears both combos and then refills their text from the protocol, so
        /// unsaved selections survive the reload.
        /// </summary>
        public void Update(System.Type[] updatedData, object args)
        {
            bool isUpdated = false;
            foreach (System.Type type in updatedData)
            {
                if (type == typeof(EditUserWindow))
                    isUpdated = true;
                if (type == typeof(EditProtocolWindow))
                    isUpdated = true;
            }
            if (isUpdated)
            {
                editProtocolModel.Protocol.SquadLeader = SquadLeaderComboTextControl.CbText;
                editProtocolModel.Protocol.Protocolist = ProtocolistComboTextControl.CbText;
                LoadData();
            }
        }

        /// <summary>
        /// Saves whatever the user entered, complete or not, and only warns afterwards. Duty dates
        /// are recalculated after the save so the calculation uses the stored protocol.
        /// </summary>
        private void ApplyChanges()
        {
            editProtocolModel.Protocol.SquadLeader = SquadLeaderComboTextControl.CbText;
            editProtocolModel.Protocol.Protocolist = ProtocolistComboTextControl.CbText;
            editProtocolModel.Protocol.IsCompleted = ValidateData();

            DbInterface.AddOrUpdateProtocol(editProtocolModel.Protocol);
            if (!editProtocolModel.Protocol.IsCompleted)
            {
                MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnDataIncomplete"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Each interval is a whole number of months read from the app settings. A missing key
            // throws KeyNotFoundException and a non-numeric value throws FormatException, both
            // after the protocol has already been saved.
            Dictionary<Appsettings, string> appsettings = DbInterface.GetAppSettings();
            int intervalDuty = int.Parse(appsettings[Appsettings.AutoSetNextDutyInMonth]);
            int intervalInstruction = int.Parse(appsettings[Appsettings.AutoSetNextInstructionInMonth]);
            int intervalStressDuty = int.Parse(appsettings[Appsettings.AutoSetNextStressDutyInMonth]);
            DbInterface.CalculateDutyDates(editProtocolModel.Protocol.Id, intervalDuty, intervalInstruction, intervalStressDuty);
        }

        /// <summary>
        /// Saves without closing, so the user can keep editing.
        /// </summary>
        private void Apply_Click_Event(object sender, RoutedEventArgs e)
        {
            ApplyChanges();
        }

        /// <summary>
        /// Saves, then closes with DialogResult true. Cancel closes with false and does not save.
        /// </summary>
        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            ApplyChanges();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shows a wait cursor while the child protocols and user lists load.
        /// </summary>
        private void EditProtocolWindow_Loaded_1(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            //wenn protokoll vom serien typ ist, die child protokolle lesen
            if (srcProtocol.ChildProtocols.Count > 0)
            {
                // Each child is fetched again by id, and the result replaces the child list on the
                // edited copy, not on srcProtocol.
                List<DbProtocolModel> childList = new List<DbProtocolModel> ();
                foreach(DbProtocolModel child in srcProtocol.ChildProtocols)
                {
                    childList.Add(DbInterface.GetProtocol (child.Id));
                }
                editProtocolModel.Protocol.ChildProtocols = childList;
            }

            LoadData();

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Users with HasAbility1 fill the squad leader combo and users with HasAbility2 fill the
        /// protocolist combo. A user with both abilities appears in both.
        /// </summary>
        private void LoadData()
        {
            List<DbUserModel> users = DbInterface.GetUserList(false);

            this.SquadLeaderComboTextControl.CbText = string.Empty;
            this.SquadLeaderComboTextControl.ContentComboBox.Items.Clear();
            this.ProtocolistComboTextControl.CbText = string.Empty;
            this.ProtocolistComboTextControl.ContentComboBox.Items.Clear();

            foreach (DbUserModel user in users.Where(f => f.HasAbility1 == true))
                this.SquadLeaderComboTextControl.ContentComboBox.Items.Add(user.GetFullUserName());
            foreach (DbUserModel user in users.Where(f => f.HasAbility2 == true))
                this.ProtocolistComboTextControl.ContentComboBox.Items.Add(user.GetFullUserName());

            // One vertical StackPanel per team, laid out side by side.
            this.stackMembers.Children.Clear();
            this.stackMembers.Orientation = Orientation.Horizontal;
            Dictionary<string, string> tallyNames;
            tallyNames = DbInterface.GetTallyNamesFromProtocolSquad(editProtocolModel.Protocol);
            foreach (DbTeamModel team in editProtocolModel.Protocol.GetTeamMembers())
            {
                StackPanel sp = new StackPanel();
                foreach (string teamMember in team.TallyNrList) // als Tag wird die SerialNr übergeben
                {
                    // Looks up the display name by tally serial. A serial missing from tallyNames
                    // throws KeyNotFoundException.
                    sp.Children.Add(AddTallyButton(tallyNames[teamMember], teamMember));
                }
                this.stackMembers.Children.Add(sp);
            }

            // The texts are restored only after the items are refilled, because clearing the items
            // and text above would otherwise leave the combos empty.
            this.SquadLeaderComboTextControl.CbText = editProtocolModel.Protocol.SquadLeader;
            this.ProtocolistComboTextControl.CbText = editProtocolModel.Protocol.Protocolist;
        }

        /// <summary>
        /// The button's Tag carries the tally serial, which AssignNewUser_Event reads back.
        /// </summary>
        private UIElement AddTallyButton(string name, string tallySerial)
        {
            Button userButton = new Button
            {
                Content = name,
                Margin = new Thickness(2),
                Tag = tallySerial,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MinWidth = 150,
                FontSize = 12
            };
            userButton.Click += AssignNewUser_Event;
            return userButton;
        }

        /// <summary>
        /// Works as a toggle. If the tally has no assignment for this protocol, the user confirms,
        /// picks someone from UserListWindow, and the first selected user is assigned. If it is
        /// already assigned, confirming removes the assignment. Either change publishes an update
        /// that reaches Update and rebuilds the buttons.
        /// </summary>
        private void AssignNewUser_Event(object sender, RoutedEventArgs e)
        {
            _assigneTallyNr = ((Button)sender).Tag.ToString();

            if (DbInterface.GetAssignedTally(editProtocolModel.Protocol.Id, _assigneTallyNr) == null)
            {
                if (MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoAssignTallyToUser"), string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    _userListWindow = new UserListWindow(DbInterface.GetUserList(false), true, false, false);
                    // ShowDialog returns bool?; the cast reads its value, which is true only when
                    // the dialog was accepted.
                    if ((bool)_userListWindow.ShowDialog())
                    {
                        DbInterface.AddAssignedTally(new DbAssignedTallyModel { ProtocolId = editProtocolModel.Protocol.Id, UserId = _userListWindow.SelectedUser.FirstOrDefault().Id, TallySerialNr = _assigneTallyNr }, true);
                        MainWindow._controller.PublishUpdate(typeof(EditProtocolWindow));
                    }
                }
            }
            else
            {
                if (MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoClearTallyAssign"), string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    DbInterface.RemoveAssignedTally(editProtocolModel.Protocol.Id, _assigneTallyNr);
                    MainWindow._controller.PublishUpdate(typeof(EditProtocolWindow));
                }
            }
        }

        /// <summary>
        /// Test, instruction and stress-duty protocols always count as complete. A protocol that is
        /// neither a drill nor a duty never does. Drills and duties need squad leader, protocolist,
        /// duty, postcode, street and city filled in, and canceled ones also need the cancel text.
        /// </summary>
        private bool ValidateData()
        {
            if (editProtocolModel.Protocol.IsTest ||
                editProtocolModel.Protocol.IsInstruction || 
                editProtocolModel.Protocol.IsStressDuty)
                return true;
            else if (!editProtocolModel.Protocol.IsDrill && !editProtocolModel.Protocol.IsDuty)
                return false;

            if (string.IsNullOrEmpty(this.SquadLeaderComboTextControl.CbText)) return false;
            if (string.IsNullOrEmpty(this.ProtocolistComboTextControl.CbText)) return false;
            if (string.IsNullOrEmpty(this.addDutyTextControl.CbText)) return false;
            if (string.IsNullOrEmpty(this.addPLZTextControl.CbText)) return false;
            if (string.IsNullOrEmpty(this.addStreetTextControl.CbText)) return false;
            if (string.IsNullOrEmpty(this.addCityTextControl.CbText)) return false;

            if (editProtocolModel.Protocol.IsCanceled)
                if (string.IsNullOrEmpty(this.addCancelTextControl.CbText)) return false;

            return true;
        }

        private void DetailView_ClickEvent(object sender, MouseButtonEventArgs e)
        {
            // BeginInvoke queues the preview so the click handler returns first. The report button
            // stays disabled until PreviewProtocolReport returns.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                showReportButton.IsEnabled = false;
                PrintReport.PreviewProtocolReport(editProtocolModel.Protocol);
                showReportButton.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }), new object[] { });
        }

        private void AddNewUser_ClickEvent(object sender, RoutedEventArgs e)
        {
            Window w = new EditUserWindow();
            MainWindow._controller.OpenWindow(w, true);
        }

        /// <summary>
        /// The sender must be a ScrollViewer. The wheel delta is subtracted from its offset, so
        /// rolling up moves the view up. Marking the event handled keeps the inner grid from using
        /// the wheel itself.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
