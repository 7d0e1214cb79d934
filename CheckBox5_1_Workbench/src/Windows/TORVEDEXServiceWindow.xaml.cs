/*
 * Service window for a connected CheckBox device. It sends write requests through CommInterface's
 * asynchronous request calls: name and serial, date, the duty-number parameter, factory reset and
 * protocol clearing. Tally programming runs as a loop. SendProgTallyReq sends a
 * WRITE_READ_TALLY_EXPIRY request. The completion handler is subscribed in the constructor and
 * removed in Window_Closed. It advances the tally number and the remaining count, then sends the
 * next request until the count reaches zero. Two buttons also start firmware loader programs from
 * the application folder.
 */
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using System;
using System.Windows;
using CheckBox5_1_Workbench.CbLanguage;
using Infragistics.Windows.Editors;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for TORVEDEXServiceWindow.xaml
    /// </summary>
    public partial class TORVEDEXServiceWindow : Window
    {
        /// <summary>
        /// Parameter number that SetDutyNr_Event writes the duty number to.
        /// </summary>
        private const int _dutyNrParameterNr = 84;
        /// <summary>
        /// This instance becomes the window's DataContext. OK_Click_Event sends its name and
        /// serial, SetDutyNr_Event its duty number, and tally programming its prefix and number.
        /// </summary>
        private class CheckBoxSettings
        {
            public int SerialNr { get; set; }
            public string CheckBoxName { get; set; }

            public int DutyNr { get; set; }
            public int TallyNr { get; set; }
            public string TallyName { get; set; }
        }
        private CheckBoxSettings _settings;
        /// <summary>
        /// The tally from the latest programming request; after completion, a non-empty SerialNr
        /// decides whether the loop moves on.
        /// </summary>
        private DbTallyModel _actTally;

        public TORVEDEXServiceWindow(DateTime cbDateTime, string cbName, ushort serial)
        {
            this.InitializeComponent();
            this.dateEditor.Value = cbDateTime;
            this.timeEditor.Value = cbDateTime;
            _settings = new CheckBoxSettings();
            _settings.SerialNr = serial;
            _settings.CheckBoxName = cbName;
            _settings.DutyNr = 0;
            // Tally numbering starts at 1 and is appended to this prefix as two digits.
            _settings.TallyNr = 1;
            _settings.TallyName = "TORVEDEX-TALLY-";
            this.DataContext = _settings;
            // The event is reached through the CommInterface type, so this handler stays attached
            // until Window_Closed removes it.
            CommInterface.ProcessDataComm_CompletedEvent += CommInterface_ProcessDataComm_CompletedEvent;
        }

        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, CheckBox5_1_Workbench.Comm.ProcessDataComm_EventArgs eventArgs)
        {
            // Only tally programming completions are handled; all other request ids are ignored.
            if (eventArgs.RequestId == DC_REQ.WRITE_READ_TALLY_EXPIRY)
            {
                // Continues only when there is no Progress instance or its Close returns false.
                if (!(Progress.Instance?.Close() ?? false))
                {
                    if (_actTally != null && !String.IsNullOrEmpty(_actTally.SerialNr))
                    {
                        // Parses the count the user typed; text that is not a whole number counts
                        // as zero, so the sequence ends with the done message.
                        int counter;
                        int.TryParse(tallyProgCounterTextBox.Text, out counter);
                        // Lowers the remaining count shown in the box, for example 3 becomes 2.
                        counter--;
                        tallyProgCounterTextBox.Text = counter.ToString();
                        // The number wraps from 99 back to 1, so the name suffix always stays two
                        // digits.
                        _settings.TallyNr++;
                        if (_settings.TallyNr > 99)
                        {
                            _settings.TallyNr = 1;
                        }
                        tallyNrTextBlock.Text = _settings.TallyNr.ToString();
                        tallySerialInf.Text = _actTally.SerialNr;
                        // With 2 typed in, the first success leaves 1 and sends the next tally;
                        // the second leaves 0 and shows the done message.
                        if (counter > 0)
                        {
                            SendProgTallyReq();
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("Programmierung fertiggestellt.", String.Empty,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        // No serial came back, so the same tally number is sent again without
                        // changing the count or the number.
                        SendProgTallyReq();
                    }
                }
            }
        }

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            // Name and serial go out as two separate asynchronous requests, and the window stays
            // open.
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_FNAME, _settings.CheckBoxName);
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_SERIAL_NR, _settings.SerialNr);
        }

        private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            // No is the default button, so pressing Enter does not reset the device.
            if (MessageBoxResult.Yes.Equals(MessageBox.Show("Bist du dir ganz sicher?\r\nDie Daten sind dann unwiderruflich weg!", "Restore", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No)))
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.RESTORE_FACTORY_DEFAULTS);
            }
        }

        private void WriteNameCallback(IAsyncResult ar)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
            }));
        }

        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void GetDateTime_ClickEvent(object sender, RoutedEventArgs e)
        {
            // Writes the PC's current time to the device. The callback then shows DateTime.Now
            // again rather than a value read back from the device.
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_DATE, new object[] { DateTime.Now }, GetDateTimeCallback);
        }

        void GetDateTimeCallback(IAsyncResult ar)
        {
            // The callback may run off the UI thread, so the editor updates go through the
            // Dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.dateEditor.Value = DateTime.Now;
                this.timeEditor.Value = DateTime.Now;
            }));
        }

        private void ClearProtocol_Event(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnDeleteProtocol"), "",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.RESET_PROTOCOL);
            }
        }

        private void ProgTallyInfinity_Event(object sender, RoutedEventArgs e)
        {
            // Starts the loop with the current tally number; the count is read from the text box
            // at each completion.
            SendProgTallyReq();
        }

        /// <summary>
        /// Builds a new tag each time, named from prefix and number, e.g. "TORVEDEX-TALLY-" with 7 gives
        /// "TORVEDEX-TALLY-07".
        /// </summary>
        private void SendProgTallyReq()
        {
            // A fresh model each time keeps the previous response's serial from counting as
            // success for this tag.
            _actTally = new DbTallyModel();
            _actTally.Name = $"{_settings.TallyName}{_settings.TallyNr.ToString("00")}";
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_READ_TALLY_EXPIRY, _actTally);
        }

        private void SetDutyNr_Event(object sender, RoutedEventArgs e)
        {
            List<DbParameterModel> parameterModels = new List<DbParameterModel>();
            DbParameterModel parameterModel = new DbParameterModel();
            parameterModel.ParameterNr = _dutyNrParameterNr;
            parameterModel.Value = (short)_settings.DutyNr;
            parameterModels.Add(parameterModel);
            // The parameter list is built before asking, so answering No simply discards it.
            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("WarnOverwriteDutyNr"), "",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_PARAMETER, parameterModels);
            }
        }


        private void startUsbFwLoader(object sender, RoutedEventArgs e)
        {
            try
            {
                // BaseDirectory ends with a path separator, so plain concatenation yields the full
                // path of the loader.
                Process.Start($"{AppDomain.CurrentDomain.BaseDirectory}CBFirmwareUSB.exe");
            }
            catch (Win32Exception)
            {
                //The system cannot find the file specified...
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }

        private void startRS232FwLoader(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as the USB loader, with the RS232 program.
                Process.Start($"{AppDomain.CurrentDomain.BaseDirectory}CBFirmwareRS232.exe");
            }
            catch (Win32Exception)
            {
                //The system cannot find the file specified...
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaching here stops completions from reaching a closed window.
            CommInterface.ProcessDataComm_CompletedEvent -= CommInterface_ProcessDataComm_CompletedEvent;
        }
    }
}
