/*
 * Shows the organisation list in an Infragistics XamDataGrid and lets the user create, edit and
 * delete entries through an editor window and a confirmation dialog. The list is read from
 * DbInterface with entries whose Id is Guid.Empty left out. Initialize caches it and EndInitialize
 * binds it, so Initialize must run first or the grid is bound to null. After an edit window
 * closes, a delete or a matching Update notification, the list is fetched again and rebound. The
 * grid's column layout is read from a per-user XML file at construction and written back whenever
 * a field is moved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Windows;
using CheckBox5_1_Workbench;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using EvteNex;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// CbFiredepartmentListControl.xaml の相互作用ロジック
    /// </summary>
    public partial class CbFiredepartmentListControl : UserControl, IDataUpdatedReceiver, IAsyncInitializer, IInitializer
    {
        /// <summary>
        /// Filled by Initialize and only read by EndInitialize; later reloads bind a fresh list
        /// straight to the grid instead.
        /// </summary>
        private List<DbOrganisationModel> _firedepartmentList;

        public CbFiredepartmentListControl()
        {
            InitializeComponent();

            // OpenOrCreate creates an empty file on first run, and the length check then skips
            // loading, so a missing layout file leaves the grid at its default layout.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridOrganization.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                if(fs.Length > 0) XamDataGridOrganization.LoadCustomizations(fs);
            }
        }

        public void BeginInitialize()
        {
        }

        public void EndInitialize()
        {
            var firedepartmentList = _firedepartmentList;

            XamDataGridOrganization.DataSource = firedepartmentList;
        }

        public void Initialize()
        {
            // Entries with an empty Id are filtered out here and again in LoadFiredepartmentList,
            // so both paths show the same rows.
            _firedepartmentList = DbInterface.GetOrganisationList().Where(f => f.Id != Guid.Empty).ToList();
        }

        /// <summary>
        /// Reloads only if the updated types include this control's own type; any other type in the
        /// array is ignored.
        /// </summary>
        public void Update(Type[] updatedData, object args)
        {
            var isOrganisation = false;
            foreach (var data in updatedData)
            {
                if (data == typeof(CbFiredepartmentListControl))
                {
                    isOrganisation = true;
                }
            }
            if (isOrganisation)
            {
                LoadFiredepartmentList();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void LoadFiredepartmentList()
        {
            var firedepartmentList = DbInterface.GetOrganisationList().Where(f => f.Id != Guid.Empty).ToList();
            XamDataGridOrganization.DataSource = firedepartmentList;

        }

        private void MouseDoubleClick_Event(object sender, MouseButtonEventArgs e)
        {
            if (!(XamDataGridOrganization.ActiveDataItem is DbOrganisationModel)) return;

            // The selected row's model is handed to the editor; when the editor closes,
            // editFiredepartmentWindow_Closed reloads the whole list.
            var window = new EditFiredepartmentWindow(XamDataGridOrganization.ActiveDataItem as DbOrganisationModel);

            window.Closed += editFiredepartmentWindow_Closed;
            MainWindow._controller.OpenWindow(window);
        }

        private void DeleteRows_Event(object sender, EventArgs e)
        {
            // Collects the Ids of all selected rows so they can be removed in one
            // RemoveOrganisationById call.
            var deleteList = new List<Guid>();
            var warnText = string.Empty;
            var selectedEntrys = XamDataGridOrganization.Records.Where(f => f.IsSelected);
            if (selectedEntrys == null || selectedEntrys.Count() == 0) return;
            foreach (Record entry in selectedEntrys)
            {
                var model = (entry as DataRecord).DataItem as DbOrganisationModel;
                deleteList.Add(model.Id);
            }

            // The count picks singular or plural wording and is also formatted into the text, e.g.
            // three selected rows give the list message with 3.
            if (deleteList.Count > 1)
            {
                warnText = CbLanguage.CbLanguage.GetText("WarnDeleteFiredepartmentList");
            }
            else
            {
                warnText = CbLanguage.CbLanguage.GetText("WarnDeleteFiredepartment");
            }

            if (System.Windows.Forms.MessageBox.Show(string.Format(warnText, deleteList.Count), string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                // Removal happens only after Yes, and the grid is then rebound from the database
                // rather than edited in place.
                DbInterface.RemoveOrganisationById(deleteList);
                LoadFiredepartmentList();
            }
        }

        private void MouseRightButtonDown_Event(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row presenter so a right-click also selects
            // that row; clicks outside a row leave the selection unchanged.
            DataRecordPresenter recordPresenter = Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject, typeof(DataRecordPresenter), false) as DataRecordPresenter;

            if (recordPresenter != null)
            {
                recordPresenter.IsSelected = true;
            }
        }

        private void XamDataGridLayoutUpdate_Event(object sender, EventArgs e)
        {
            var selectedEntrys = XamDataGridOrganization.Records.Where(f => f.IsSelected);
            // Keeps the delete button enabled only while at least one record is selected, so
            // DeleteRows_Event normally sees a non-empty selection.
            if (selectedEntrys == null || selectedEntrys.Count() == 0)
            {
                deleteButton.IsEnabled = false;
            }
            else
            {
                deleteButton.IsEnabled = true;
            }
        }

        #region -- Control Events --

        private void New_ClickEvent(object sender, RoutedEventArgs e)
        {
            try
            {
                // A window built without a model is used to create a new organisation; it shares
                // the reload-on-close handler with the edit path.
                var window = new EditFiredepartmentWindow();
                window.Closed += editFiredepartmentWindow_Closed;
                MainWindow._controller.OpenWindow(window);
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }


        private void editFiredepartmentWindow_Closed(object sender, EventArgs e)
        {
            LoadFiredepartmentList();
        }

        private void XamDataGridOrganization_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create truncates the file that the constructor reads, so the saved layout
            // fully replaces the previous one after each column move.
            using (FileStream fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridOrganization.Name + ".xml"), FileMode.Create, FileAccess.Write))
                XamDataGridOrganization.SaveCustomizations(fs);
        }
        #endregion
    }
}
