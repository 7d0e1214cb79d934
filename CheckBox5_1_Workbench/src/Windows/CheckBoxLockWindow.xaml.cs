/*
 * Shows and edits the lock bit mask held in parameter number 88 of the supplied parameter list,
 * with one checkbox for each of bits 0, 1, 2, 3 and 6. Locking rebuilds the mask from the checked
 * boxes, stores it in that parameter's Value and sends it with an ENABLE_REQ_LOCK request;
 * unlocking sends DISABLE_REQ_LOCK with no data. Both requests run asynchronously, and their
 * results come back through the static CommInterface completion event. The window subscribes to
 * that event in the constructor and unsubscribes in Window_Closing. The event handler moves to the
 * UI thread, re-enables the button that was pressed, refreshes the checkboxes and reports success
 * or error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;

using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using EvteNex;


namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for CheckBoxLockWindow.xaml
    /// </summary>
    public partial class CheckBoxLockWindow : Window
    {

        /// <summary>
        /// Null when the list has no parameter 88; every method checks for this before reading or
        /// writing Value.
        /// </summary>
        private DbParameterModel _lockParameter; 

        public CheckBoxLockWindow(List<DbParameterModel> parList)
        {
            InitializeComponent();

            // Parameter number 88 holds the lock bit mask; when it is absent the checkboxes stay
            // at their defaults and the lock button does nothing.
            _lockParameter = parList.FirstOrDefault(f => f.ParameterNr == 88);

            DisplayLockStatus();

            // The event is static, so this subscription keeps the window reachable until
            // Window_Closing removes it.
            CommInterface.ProcessDataComm_CompletedEvent += CommInterface_ProcessDataComm_CompletedEvent;

        }

        private void DisplayLockStatus()
        { 
            if(_lockParameter != null)
            {
                // Example: a Value of 75 (binary 01001011) sets bits 0, 1, 3 and 6, so the tally,
                // parameter, firmware and date/time boxes are checked and the name box is not. Bit
                // 7 is never shown.
                LockTallyCheckBox.IsChecked = Utils.IsBitSet((byte)_lockParameter.Value ,0);
                LockParameterCheckBox.IsChecked = Utils.IsBitSet((byte)_lockParameter.Value, 1);
                LockCheckBoxNameCheckBox.IsChecked = Utils.IsBitSet((byte)_lockParameter.Value, 2);
                LockFirmwareUpdateCheckBox.IsChecked = Utils.IsBitSet((byte)_lockParameter.Value, 3);
                LockDateTimeCheckBox.IsChecked = Utils.IsBitSet((byte)_lockParameter.Value, 6);
            }
        }

        #region Button Events

        private void LockCheckBox_ClickEvent(object sender, RoutedEventArgs e)
        { 
            if (_lockParameter == null)
                return;
            // The mask is cleared first so that it is built only from the boxes that are checked
            // now, and bits from the earlier state don't carry over.
            _lockParameter.Value = 0;

            // Every child of cbList is cast to CheckBox and its IsChecked is read through .Value.
            // So the panel must hold only two-state checkboxes, and their Name values must match
            // the case labels below.
            foreach(var item in cbList.Children)
            {
                System.Windows.Controls.CheckBox cb = (System.Windows.Controls.CheckBox)item;
                if (cb.IsChecked.Value)
                {
                    switch (cb.Name)
                    { 
                        case "LockTallyCheckBox": _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 0); break;
                        case "LockParameterCheckBox": _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 1); break;
                        case "LockCheckBoxNameCheckBox": _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 2); break;
                        case "LockFirmwareUpdateCheckBox": _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 3); break;
                        // Date/time locking sets both bit 6 and bit 7. Example: with tally and
                        // date/time checked, the mask is 1 + 64 + 128 = 193.
                        case "LockDateTimeCheckBox":
                            _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 6);
                            _lockParameter.Value = Utils.BitSet((byte)_lockParameter.Value, 7);
                            break;
                    }
                }
            }

            // The button stays disabled until the ENABLE_REQ_LOCK branch of the completion handler
            // turns it back on, so it can't be pressed again while a request is pending.
            lockButton.IsEnabled = false;
            CommInterface.ProcessDataCommAsync(DC_REQ.ENABLE_REQ_LOCK, new object[] { _lockParameter }, null);
        }

        private void UnlockCheckBox_ClickEvent(object sender, RoutedEventArgs e)
        {           
            unlockButton.IsEnabled = false;
            CommInterface.ProcessDataCommAsync(DC_REQ.DISABLE_REQ_LOCK, null, null);
        }

        #endregion


        /// <summary>
        /// The completion event may be raised off the UI thread, so each branch posts its work to
        /// the Dispatcher before it touches any control. Request IDs other than the two lock
        /// requests are ignored.
        /// </summary>
        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, ProcessDataComm_EventArgs eventArgs)
        {
            switch (eventArgs.RequestId)
            {
                case DC_REQ.ENABLE_REQ_LOCK:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        lockButton.IsEnabled = true;
                        if (!eventArgs.HasError)
                        {
                            // On success, the checkboxes are redrawn from the mask that was just
                            // sent.
                            DisplayLockStatus();
                            System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("LockCbLocked"));
                        }
                        else
                        {
                            ErrorHandler.ShowException(CbLanguage.CbLanguage.GetText("ErrorLockCheckbox"));
                        }
                    }));
                    break;
                case DC_REQ.DISABLE_REQ_LOCK:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        unlockButton.IsEnabled = true;
                        if (!eventArgs.HasError)
                        {
                            // After a successful unlock, the local mask is cleared so that the
                            // display shows every box unchecked.
                            if (_lockParameter != null)
                                _lockParameter.Value = 0;
                            DisplayLockStatus();
                            System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("LockCbUnLocked"));
                        }
                        else
                        {
                            ErrorHandler.ShowException(CbLanguage.CbLanguage.GetText("ErrorUnlockCheckbox"));
                        }
                    }));
                    break;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            CommInterface.ProcessDataComm_CompletedEvent -= CommInterface_ProcessDataComm_CompletedEvent;
        }
        private void Close_ClickEvent(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
