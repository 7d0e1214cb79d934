using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for UserListWindow.xaml. Picks users and, for reports, a period and the
    /// protocol types.
    /// </summary>
    public partial class UserListWindow : Window
    {
        private readonly bool _isSingleSelection;

        /// <summary>
        /// A null user list hides the list. With isSingleSelection OK needs exactly one user;
        /// otherwise any number, including none, may be chosen.
        /// </summary>
        public UserListWindow(List<DbUserModel> userList, bool isSingleSelection, bool showPeriod, bool showProtocolTypes)
        {
            InitializeComponent();
            _isSingleSelection = isSingleSelection;

            if (userList == null)
                userListBox.Visibility = Visibility.Collapsed;
            else
                userListBox.ItemsSource = userList;
            userListBox.SelectionMode = isSingleSelection ? SelectionMode.Single : SelectionMode.Extended;

            periodPanel.Visibility = showPeriod ? Visibility.Visible : Visibility.Collapsed;
            protocolTypePanel.Visibility = showProtocolTypes ? Visibility.Visible : Visibility.Collapsed;
            startDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            endDatePicker.SelectedDate = DateTime.Today;
        }

        public IEnumerable<DbUserModel> SelectedUser
        {
            get { return userListBox.SelectedItems.Cast<DbUserModel>(); }
        }

        public DateTime StartDate
        {
            get { return (startDatePicker.SelectedDate ?? DateTime.MinValue).Date; }
        }

        /// <summary>
        /// The end of the chosen day, so protocols of that day are included.
        /// </summary>
        public DateTime EndDate
        {
            get { return endDatePicker.SelectedDate.HasValue ? endDatePicker.SelectedDate.Value.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue; }
        }

        public bool IsDuty
        {
            get { return dutyCheckBox.IsChecked == true; }
        }

        public bool IsDrill
        {
            get { return drillCheckBox.IsChecked == true; }
        }

        public bool IsAll
        {
            get { return allCheckBox.IsChecked == true; }
        }

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            if (_isSingleSelection && userListBox.SelectedItem == null) return;
            DialogResult = true;
        }

        private void UserListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_isSingleSelection) OK_Click_Event(sender, e);
        }
    }
}
