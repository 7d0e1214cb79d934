/*
 * Edits the parameter list handed to the constructor, showing one parameter group at a time in a
 * single grid that moves between tabs. The grid binds to the objects in _checkBoxParameterList.
 * LoadParameterList merges stored organisation and default values into them, and the Write and
 * Read buttons copy between Value and the organisation columns. Save sends the whole list through
 * CommInterface as a WRITE_PARAMETER request, and its completion reloads the grid and reports the
 * result. _valueChanged tracks Value changes not yet sent, so unloading can offer to save them;
 * the completion handler is attached on Loaded and detached on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;

using Infragistics.Windows.Input;

using CheckBox5_1_Workbench.CbLanguage;
namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbParameterControl.xaml
    /// </summary>
    public partial class CbParameterControl : IDataUpdatedReceiver, IAsyncInitializer
    {
        /// <summary>
        /// Replaced by Update, merged into by LoadParameterList and sent whole on save; the grid
        /// rows are these same objects, so grid edits change the entries directly.
        /// </summary>
        private List<DbParameterModel> _checkBoxParameterList;
        /// <summary>
        /// Set by Value cell edits and by WriteParToCb_ClickEvent, and cleared as soon as a save
        /// request is sent, not when it completes.
        /// </summary>
        private bool _valueChanged = false;
        public CbParameterControl(List<DbParameterModel> parList)
        {
            // With a null list the constructor returns before InitializeComponent, so no content,
            // saved layout or CellUpdated handler is set up.
            if (parList == null) return;
            _checkBoxParameterList = parList;
            InitializeComponent();
            using (var fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath,
                                                        XamDataGridParameter.Name + ".xml"), FileMode.OpenOrCreate, FileAccess.Read))
            {
                if (fs.Length > 0) XamDataGridParameter.LoadCustomizations(fs);
            }
            XamDataGridParameter.CellUpdated += new EventHandler<CellUpdatedEventArgs>(XamDataGridParameter_CellUpdated);
        }

        void XamDataGridParameter_CellUpdated(object sender, CellUpdatedEventArgs e)
        {
            // Uses the event's cell, not the active cell, to detect an edit of the Value column.
            if (e.Cell.Field.Name == "Value")
                _valueChanged = true;
        }

        public void BeginInitialize()
        {
        }

        #region IInitializer Members

        public void EndInitialize()
        {
        }

        public void Initialize()
        {
        }
        #endregion

        public void Update(Type[] updatedData, object args)
        {
            bool update = false;
            foreach (var data in updatedData)
            {
                if (data == typeof(CbParameterControl)) update = true;
            }
            if (update)
            {
                // args must be the replacement List<DbParameterModel>; any other object makes the
                // as-cast store null. The reload keeps the group of the selected tab.
                _checkBoxParameterList = args as List<DbParameterModel>;
                LoadParameterList(GetSelectedParameterGroup());
            }
        }

        #region COMM_CALLBACK
        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, ProcessDataComm_EventArgs eventArgs)
        {
            if (eventArgs.RequestId == DC_REQ.WRITE_PARAMETER)
            {
                // BeginInvoke queues the work on this control's UI thread, where the tab control,
                // grid and message boxes can be used.
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!eventArgs.HasError)
                        {
                            // Int32.Parse needs the selected tab's Tag to be numeric, unlike the
                            // TryParse in GetSelectedParameterGroup.
                            int selPGroup = Int32.Parse((xamTabControl.SelectedItem as TabItemEx).Tag.ToString());
                            LoadParameterList((PARGROUP)selPGroup);
                            System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoParameterSaved"), string.Empty,
                                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ErrorWriteParameter"), string.Empty,
                                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }));
            }
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadParameterList(PARGROUP.ALL);
            // Removed again in CbParameterControl_OnUnloaded, so each Loaded/Unloaded pair adds
            // and drops one subscription.
            CommInterface.ProcessDataComm_CompletedEvent += CommInterface_ProcessDataComm_CompletedEvent;
        }

        private void LoadParameterList(PARGROUP pGroup)
        {
            var checkboxParList = DbInterface.GetParameterList(pGroup);
            var outputParList = new List<DbParameterModel>();
            // ALL keeps every entry of the in-memory list, and a parameter with no stored row gets
            // 0 for the three organisation values and the default. With parameters 1, 2 and 3 in
            // memory and only 1 and 3 stored, parameter 2 shows zeros.
            if (pGroup == PARGROUP.ALL)//if all parameter are there we need to take from the db
            {
                foreach (var par in _checkBoxParameterList)
                {
                    var newPar = checkboxParList.FirstOrDefault(f => f.ParameterNr == par.ParameterNr);
                    if (newPar == null)
                    {
                        par.OrganisationValue = 0;
                        par.OrganisationValue2 = 0;
                        par.OrganisationValue3 = 0;
                        par.DefaultValue = 0;
                    }
                    else
                    {
                        par.OrganisationValue = newPar.OrganisationValue;
                        par.OrganisationValue2 = newPar.OrganisationValue2;
                        par.OrganisationValue3 = newPar.OrganisationValue3;
                        par.DefaultValue = newPar.DefaultValue;
                    }
                    outputParList.Add(par);
                }
            }
            else
            {
                // A single group is driven by the stored rows instead, so a stored parameter
                // missing from the in-memory list is left out.
                foreach (var par in checkboxParList)
                {
                    var newPar = _checkBoxParameterList.Where(f => f.ParameterNr == par.ParameterNr).FirstOrDefault();
                    if (newPar != null)
                    {
                        // For a single group all three organisation values and DefaultValue are
                        // copied.
                        newPar.OrganisationValue = par.OrganisationValue;
                        newPar.OrganisationValue2 = par.OrganisationValue2;
                        newPar.OrganisationValue3 = par.OrganisationValue3;
                        newPar.DefaultValue = par.DefaultValue;
                        outputParList.Add(newPar);
                    }
                }
            }

            // Sorted by ParameterNr; the rows are the list's own objects, so grid edits write
            // straight into _checkBoxParameterList.
            XamDataGridParameter.DataSource =
                outputParList.OrderBy(f => f.ParameterNr).ToList();
        }

        private void xamDataGridOrganization_RecordUpdating(object sender, RecordUpdatingEventArgs e)
        {
            // Clamps Value into MinValue..MaxValue before the record commits. With 0..100, an
            // entry of 120 becomes 100 and -5 becomes 0.
            var dbParModel = e.Record.DataItem as DbParameterModel;
            if (dbParModel == null) return;
            if (dbParModel.Value > dbParModel.MaxValue) dbParModel.Value = dbParModel.MaxValue;
            if (dbParModel.Value < dbParModel.MinValue) dbParModel.Value = dbParModel.MinValue;
        }

        private void ParGroupChanged_event(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            var tabItem = e.AddedItems[0] as TabItemEx;
            if (tabItem != null)
            {
                // All tabs share one grid instance, and a WPF element can have only one logical
                // parent, so the grid is detached from its current tab before becoming this tab's
                // content.
                if (tabItem.Content == null)
                {
                    var parent = XamDataGridParameter.Parent as TabItemEx;
                    if (parent != null) parent.Content = null;
                    tabItem.Content = XamDataGridParameter;
                }

                int parGroup = Int32.Parse(tabItem.Tag.ToString());
                LoadParameterList((PARGROUP) parGroup);
            }
        }

        private void SaveCheckBoxPar_Event(object sender, RoutedEventArgs e)
        {
            // Commits a cell still being edited, so its value is in the list before it is sent.
            if (XamDataGridParameter.ActiveCell != null) XamDataGridParameter.ActiveCell.EndEditMode();
            object[] args = new object[] {_checkBoxParameterList};
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_PARAMETER, args);
            _valueChanged = false;
        }

        private void xamDataGridOrganization_CellUpdated_1(object sender, CellUpdatedEventArgs e)
        {
            var parName = e.Cell.Field.Name;
            // Organisation values are stored per record at once, without the save button and
            // without setting _valueChanged.
            if(parName=="OrganisationValue" || parName=="OrganisationValue2"||parName=="OrganisationValue3")
                DbInterface.UpdateOrganisationParameterValue(e.Cell.Record.DataItem as DbParameterModel);
        }

        private short GetValidParameterValue(DbParameterModel par, int value)
        {
            // Out-of-range input falls back to DefaultValue rather than being clamped. With
            // MinValue 0, MaxValue 100 and DefaultValue 10, 150 yields 10 while 42 yields 42.
            if (value<par.MinValue || value > par.MaxValue)
            {
                return par.DefaultValue;
            }
            else
            {
                return (short)value;
            }
        }
        private void WriteParToCb_ClickEvent(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnOverwriteCbxValues"), "Warning",
                                          System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                if ((writeParToCbComboBox.SelectedItem as ComboBoxItem) == null) return;
                var selTag = (writeParToCbComboBox.SelectedItem as ComboBoxItem).Tag.ToString();
                switch (selTag)
                { 
                    case "Org1":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.Value = GetValidParameterValue(par, par.OrganisationValue);
                        }
                        break;
                    case "Org2":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.Value = GetValidParameterValue(par, par.OrganisationValue2);
                        }
                        break;
                    case "Org3":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.Value = GetValidParameterValue(par, par.OrganisationValue3);
                        }
                        break;
                    case "Def":
                        foreach (var par in _checkBoxParameterList)
                        {
                            // The default is copied as is, without the range check used for the
                            // organisation values.
                            par.Value = par.DefaultValue;
                        }
                        break;
                    // An unknown tag changes no value, but the grid is still reloaded and marked
                    // changed below.
                    default:
                        break;
                }
                //now update the grid (only required if changes were made)
                int selPGroup = Int32.Parse((xamTabControl.SelectedItem as TabItemEx).Tag.ToString());
                LoadParameterList((PARGROUP)selPGroup);
                // The new values exist only in memory until SaveCheckBoxPar_Event sends them, so
                // the control is marked changed.
                _valueChanged = true;
            }
        }

        private void ReadParFromCb_ClickEvent(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnOverwriteAttrValues"), "Warning",
                                                     System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                // Copies each parameter's current Value into the chosen organisation column; there
                // is no Def case, so default values stay untouched.
                var selTag = (readParFromCbComboBox.SelectedItem as ComboBoxItem).Tag.ToString();
                switch (selTag)
                { 
                    case "Org1":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.OrganisationValue = par.Value;
                        }
                        break;
                    case "Org2":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.OrganisationValue2 = par.Value;
                        }
                        break;
                    case "Org3":
                        foreach (var par in _checkBoxParameterList)
                        {
                            par.OrganisationValue3 = par.Value;
                        }
                        break;
                    default:
                        break;
                }
                // Must come before the reload, because LoadParameterList copies the stored
                // organisation values back onto these objects and would otherwise overwrite the
                // values just copied.
                DbInterface.UpdateOrganisationParameterValue(_checkBoxParameterList);
                LoadParameterList(GetSelectedParameterGroup());
            }
        }
        private PARGROUP GetSelectedParameterGroup()
        {
            // Returns ALL when no tab is selected, when the Tag does not parse, or when it parses
            // to 0.
            int parGroupTag = 0;
            var selTabItem = xamTabControl.SelectedItem as TabItemEx;
            if(selTabItem==null)return PARGROUP.ALL;
            int.TryParse(selTabItem.Tag.ToString(), out parGroupTag);
            if (parGroupTag == 0) return PARGROUP.ALL;
            else return (PARGROUP)parGroupTag;

        }

        private void XamDataGridOrganization_OnFieldPositionChanged(object sender, FieldPositionChangedEventArgs e)
        {
            // FileMode.Create truncates, so each field move rewrites the whole saved layout.
            using (var fs = new FileStream(Path.Combine(Context.RuntimeContext.UserSettingsPath, XamDataGridParameter.Name + ".xml"), FileMode.Create, FileAccess.Write))
            {
                XamDataGridParameter.SaveCustomizations(fs);
            }
        }

        private void CbParameterControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The prompt appears only when _valueChanged is set. Yes sends the list through the
            // save button's path with null sender and args, which that handler does not read.
            if (_valueChanged && System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ParameterUnsavedChanges"), string.Empty,
                                                     System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) ==
                System.Windows.Forms.DialogResult.Yes)
            {
                //user has to be notified about unsaved changes
                SaveCheckBoxPar_Event(null,null);
            }
            // Detaching stops the unloaded control from reacting to later WRITE_PARAMETER
            // completions.
            CommInterface.ProcessDataComm_CompletedEvent -= CommInterface_ProcessDataComm_CompletedEvent;
        }

//prevent deleting the rows inside the grid
        private void XamDataGridParameter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Handling the preview event stops the Delete key before the grid processes it.
                e.Handled = true;
            }
        }

    }
}
