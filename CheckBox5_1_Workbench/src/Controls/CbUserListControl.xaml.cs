using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbUserListControl.xaml: the users, with new, edit, delete and
    /// transponder programming.
    /// </summary>
    public partial class CbUserListControl : UserControl, IDataUpdatedReceiver, IAsyncInitializer
    {
        /// <summary>
        /// Filled by Initialize and bound in EndInitialize; later reloads bind a new list directly.
        /// </summary>
        private List<DbUserModel> _userList;

        public CbUserListControl()
        {
            InitializeComponent();

            // Layout file per grid name. OpenOrCreate gives an empty file on first start, and an
            // empty file keeps the default layout.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridUser.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                if (fs.Length > 0) XamDataGridUser.LoadCustomizations(fs);
            }
        }

        public void BeginInitialize()
        {
        }

        public void Initialize()
        {
            _userList = DbInterface.GetUserList();
        }

        public void EndInitialize()
        {
            XamDataGridUser.DataSource = _userList;
        }

        /// <summary>
        /// Edited and imported users are published as DbUserModel.
        /// </summary>
        public void Update(Type[] updatedData, object args)
        {
            if (updatedData.Contains(typeof(DbUserModel)) || updatedData.Contains(typeof(CbUserListControl)))
            {
                LoadUserList();
            }
        }

        private void LoadUserList()
        {
            XamDataGridUser.DataSource = DbInterface.GetUserList();
        }

        /// <summary>
        /// Returns the selected rows that hold a DbUserModel, or an empty list when none do. Delete
        /// and transponder programming both use it.
        /// </summary>
        private List<DbUserModel> GetSelectedUsers()
        {
            return XamDataGridUser.Records.Where(f => f.IsSelected).Select(f => (f as DataRecord).DataItem as DbUserModel).Where(f => f != null).ToList();
        }

        private void MouseDoubleClick_Event(object sender, MouseButtonEventArgs e)
        {
            // Nothing opens unless the active item is a user.
            if (!(XamDataGridUser.ActiveDataItem is DbUserModel)) return;

            MainWindow._controller.OpenWindow(new EditUserWindow(XamDataGridUser.ActiveDataItem as DbUserModel));
            LoadUserList();
        }

        private void New_ClickEvent(object sender, RoutedEventArgs e)
        {
            // The list reloads as soon as OpenWindow returns; saved users also arrive through
            // Update.
            MainWindow._controller.OpenWindow(new EditUserWindow());
            LoadUserList();
        }

        private void DeleteRows_Event(object sender, RoutedEventArgs e)
        {
            var deleteList = GetSelectedUsers().Select(f => f.Id).ToList();
            if (deleteList.Count == 0) return;

            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("CommonRemove") + " (" + deleteList.Count + ")", string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                // Only the Ids are passed, and all are removed in one call.
                DbInterface.RemoveUserById(deleteList);
                LoadUserList();
            }
        }

        private void ProgTally_ClickEvent(object sender, RoutedEventArgs e)
        {
            var userList = GetSelectedUsers();
            // With no user selected, no window opens.
            if (userList.Count == 0) return;

            // The window receives the selected models themselves; the list is reloaded afterwards.
            MainWindow._controller.OpenWindow(new TallyProgUserListWindow(userList));
            LoadUserList();
        }

        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // A right click selects the row under the pointer so that the buttons act on it; a
            // click outside any row changes nothing.
            DataRecordPresenter recordPresenter = Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject, typeof(DataRecordPresenter), false) as DataRecordPresenter;

            if (recordPresenter != null)
            {
                recordPresenter.IsSelected = true;
            }
        }

        private void XamDataGridLayoutUpdate_Event(object sender, EventArgs e)
        {
            // Delete and transponder programming share one rule: they are enabled while any row is
            // selected.
            var isSelected = XamDataGridUser.Records.Any(f => f.IsSelected);
            deleteButton.IsEnabled = isSelected;
            progTallyButton.IsEnabled = isSelected;
        }

        private void XamDataGridUser_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create replaces the stored layout after each column move; the constructor
            // reads it back.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridUser.Name + ".xml"), FileMode.Create, FileAccess.Write))
                XamDataGridUser.SaveCustomizations(fs);
        }
    }
}
