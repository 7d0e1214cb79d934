/*
 * Offers a firmware update for a connected CheckBox whose current firmware version is passed in.
 * On load, the major version of that firmware picks the target firmware, the model label and the
 * languages offered, based on embedded resources. The start button loads the matching embedded hex
 * text and runs FwUpdateProcess on a worker thread through an asynchronous delegate call. That
 * worker repeats whole attempts until the device reports the end of programming or the user gives
 * up. It reports back to the UI only through Dispatcher.BeginInvoke, and _isUpdateActive blocks
 * closing the window until FirmwareUpdateCompleted clears it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Comm;
using log4net;
using Poelz.CBComm;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.Forms.MessageBox;

namespace CheckBox5_1_Workbench.Windows;

/// <summary>
///   Interaktionslogik für FirmwareUpdateWindow.xaml
/// </summary>
public partial class FirmwareUpdateWindow
{
    /// <summary>
    /// Target firmware for each major version line; UserControl_Loaded picks one by the major
    /// number of the device's current firmware.
    /// </summary>
    private const string _v1Firmware = "V01.02.58";
    private const string _v2Firmware = "V02.05.01";
    private const string _v3Firmware = "V03.01.23";
    private const string _v4Firmware = "V04.02.33";
    private const string _v5Firmware = "V05.00.00";
    private static readonly ILog log = LogManager.GetLogger(typeof(FirmwareUpdateWindow));
    /// <summary>
    /// Firmware version passed to the constructor; an empty or null value makes the window close as
    /// soon as it loads.
    /// </summary>
    private string _cbFirmwareVersion;
    /// <summary>
    /// Set only for majors 1 and 2; it decides whether a cold start during the update triggers the
    /// extra message box.
    /// </summary>
    private bool _isRs232Type;
    /// <summary>
    /// Read on the UI thread in the closing handler while the worker thread sets it, so it is
    /// shared between both threads.
    /// </summary>
    private bool _isUpdateActive;

    public FirmwareUpdateWindow(string fwVersion)
    {
        InitializeComponent();
        _cbFirmwareVersion = fwVersion;
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without a version there is nothing to compare or update, so the window closes before any
        // other step runs.
        if (string.IsNullOrEmpty(_cbFirmwareVersion))
        {
            Close();
            return;
        }

        CbActualFirmwareVersion.Text = _cbFirmwareVersion;
        CbSerialLabel.Text = CBComm.Instance.GetSerNr().ToString(CultureInfo.InvariantCulture);
        // Replacing the V with a space turns, for example, "V03.01.23" into " 03.01.23", which
        // gives major 3.
        var version = new Version(_cbFirmwareVersion.Replace('V', ' '));
        // A major outside 1 to 5 matches no case, so the target version and model label are left
        // untouched and _isRs232Type stays false.
        switch (version.Major)
        {
            case 1:
                CbTargetFirmwareVersion.Text = _v1Firmware;
                _isRs232Type = true;
                CbModeLabel.Text = CbLanguage.CbLanguage.GetText("CommonCbModelRS232");
                break;
            case 2:
                CbTargetFirmwareVersion.Text = _v2Firmware;
                _isRs232Type = true;
                CbModeLabel.Text = CbLanguage.CbLanguage.GetText("CommonCbModelRS232");
                break;
            case 3:
                CbTargetFirmwareVersion.Text = _v3Firmware;
                CbModeLabel.Text = CbLanguage.CbLanguage.GetText("CommonCbModelUSB");
                break;
            case 4:
                CbTargetFirmwareVersion.Text = _v4Firmware;
                CbModeLabel.Text = CbLanguage.CbLanguage.GetText("CommonCbModelUSB");
                break;
            case 5:
                CbTargetFirmwareVersion.Text = _v5Firmware;
                CbModeLabel.Text = CbLanguage.CbLanguage.GetText("CommonCbModelUSB");
                break;
        }

        var manifestResources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
        // A language is offered only if some embedded resource name contains both "V" plus the
        // major number and that language's code.
        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("DE")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.GERMAN, Content = CbLanguage.CbLanguage.GetText("CommonLanguageDE")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("EN")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.ENGLISH, Content = CbLanguage.CbLanguage.GetText("CommonLanguageEN")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("FR")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.FRENCH, Content = CbLanguage.CbLanguage.GetText("CommonLanguageFR")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("IT")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.ITALIAN, Content = CbLanguage.CbLanguage.GetText("CommonLanguageIT")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("KA")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.CARINTHIAN, Content = CbLanguage.CbLanguage.GetText("CommonLanguageKA")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("SL")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.SLOVAKIAN, Content = CbLanguage.CbLanguage.GetText("CommonLanguageSL")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("SLO")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.SLOVENIAN, Content = CbLanguage.CbLanguage.GetText("CommonLanguageSLO")
            });
        }

        if (manifestResources.Any(r => r.Contains(string.Format("V{0}", version.Major)) && r.Contains("LUX")))
        {
            LanguageSelectionComboBox.Items.Add(new ComboBoxItem
            {
                Tag = CB_LANGUAGE.LUXEMBOURGISH, Content = CbLanguage.CbLanguage.GetText("CommonLanguageLUX")
            });
        }

        // Preselects the entry whose tag equals the application's current language. If none
        // matches, nothing is selected and the start button later reports that no firmware was
        // found.
        for (var i = 0; i < LanguageSelectionComboBox.Items.Count; i++)
        {
            if ((CB_LANGUAGE)((ComboBoxItem)LanguageSelectionComboBox.Items[i]).Tag ==
                CbLanguage.CbLanguage.GetSelectedLanguage) LanguageSelectionComboBox.SelectedIndex = i;
        }

        log.InfoFormat("Prepare firmware update:\r\nCheckBoxModel: {0}\r\nSerial: {1}\r\nActual Firmware: {2}\r\nTarget Firmware:{3}\r\nLanguage: {4}\r\n",
            CbModeLabel.Text, CbSerialLabel.Text, CbActualFirmwareVersion.Text, CbTargetFirmwareVersion.Text,
            LanguageSelectionComboBox.Text);
    }

    /// <summary>
    /// Builds the resource name from group and name. For example, "V3" and "V03.01.23_DE" give
    /// "CheckBox5_1_Workbench.Firmware.V3.V03.01.23_DE.hex". Returns an empty string when no such
    /// resource exists.
    /// </summary>
    private string GetFirmware(string group, string name)
    {
        var fwFileStream =
            Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(string.Format("CheckBox5_1_Workbench.Firmware.{0}.{1}.hex", group, name));
        if (fwFileStream == null) return string.Empty;
        using (var stream = new StreamReader(fwFileStream))
        {
            // The buffer is sized by the stream's byte length, and the string keeps only the
            // characters this one Read call delivered.
            var buffer = new char[fwFileStream.Length];
            var readCount = stream.Read(buffer, 0, buffer.Length);
            return new string(buffer, 0, readCount);
        }
    }

    private void UpdateProgressBar(int actValue, int max)
    {
        // Called from the worker thread, so the progress bar is changed by posting to the UI
        // dispatcher without waiting.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            FirmwareUpdateProgressBar.Minimum = 0;
            FirmwareUpdateProgressBar.Maximum = max;
            FirmwareUpdateProgressBar.Value = actValue;
        }));
    }

    /// <summary>
    /// Runs on a worker thread. Each pass of the while loop is one full attempt: prepare the
    /// loader, load it, then send the hex lines. The loop ends only when FwProgramLine throws
    /// "eRMT_FW_END" or the user confirms cancelling. If an attempt sends every line without that
    /// signal, the whole attempt runs again.
    /// </summary>
    private void FwUpdateProcess(string fw)
    {
        _isUpdateActive = true;
        var i = 0;
        // The saved port name is turned into a number, so "COM4" gives 4.
        var targetPort = int.Parse(Properties.Settings.Default.LastComPort.Replace("COM", string.Empty));
        // Splitting on '\n' alone drops empty lines, but any '\r' stays at the end of each line.
        var hexLines = fw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        UpdateProgressBar(i++, hexLines.Count());
        // Disconnects the regular connection before the firmware loader is prepared on the same
        // port.
        CommInterface.CbDisconnect();
        var fwUpdateActive = true;
        while (fwUpdateActive)
            try
            {
                log.Info("Start firmware update.");
                var firstLine = true;
                // The progress counter restarts with each attempt, so the bar starts over after an
                // error.
                i = 0;
                WriteFwUpdateStatus(CbLanguage.CbLanguage.GetText("FwStatusSending"));
                var actualSerialNr = 0;
                try
                {
                    CBComm.Instance.PrepareFwLoaderFromBuffer(targetPort, fw, out actualSerialNr);
                }
                catch (CBCommException ex)
                {
                    // A cold-start report is tolerated and the attempt continues. Any other
                    // communication error is rethrown to the outer handler.
                    if (ex.Message != "eCB_FW_COLDSTART") throw;
                    if (_isRs232Type) MessageBox.Show(CbLanguage.CbLanguage.GetText("FwPressTransponderButton"));
                }

                CBComm.Instance.LoadFwLoader();
                // The first hex line is skipped here; only the lines after it are passed to
                // FwProgramLine.
                foreach (var line in hexLines)
                    if (firstLine)
                    {
                        firstLine = false;
                    }
                    else
                    {
                        try
                        {
                            CBComm.Instance.FwProgramLine(line);
                        }
                        catch (CBCommException ex)
                        {
                            // "eRMT_FW_END" is treated as the end signal rather than a failure. It
                            // clears the loop flag, while the remaining lines of this pass are
                            // still iterated.
                            if (ex.Message != "eRMT_FW_END") throw;
                            fwUpdateActive = false;
                        }

                        UpdateProgressBar(i++, hexLines.Count());
                    }

                CBComm.Instance.CloseFwLoader();
            }
            catch (Exception ex)
            {
                log.Info("Exception during firmware update!", ex);
                // Closes the loader before asking the user, so the next attempt starts from a
                // closed loader.
                CBComm.Instance.CloseFwLoader();
                // Wait blocks the worker until the dialogs are answered, so fwUpdateActive is
                // decided before the while condition is checked again. OK retries. Cancel followed
                // by Yes stops. Cancel followed by No retries.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                            CbLanguage.CbLanguage.GetText("FwErrorOccoured"), string.Empty,
                            System.Windows.MessageBoxButton.OKCancel,
                            System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.Cancel)
                        if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                                CbLanguage.CbLanguage.GetText("FwCloseWarning"), string.Empty,
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.Yes)
                        {
                            fwUpdateActive = false;
                            log.Info("Firmware update is canceled.");
                        }
                })).Wait();
            }
    }

    /// <summary>
    /// Completion callback of the asynchronous delegate call. It runs after both a successful
    /// update and a cancelled one, and marshals to the UI thread.
    /// </summary>
    private void FirmwareUpdateCompleted(IAsyncResult result)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            WriteFwUpdateStatus(CbLanguage.CbLanguage.GetText("FwStatusEnd"));
            CloseFwUpdateButton.IsEnabled = true;
            // Writes back the serial number that was read into the label when the window loaded.
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_SERIAL_NR, new object[] { CbSerialLabel.Text });
            // Clearing the flag here is what lets the closing handler allow the window to close
            // again.
            _isUpdateActive = false;
        }));
    }

    private void WriteFwUpdateStatus(string msg)
    {
        Dispatcher.BeginInvoke(new Action(() => { FirmwareUpdaterStatusLabel.Content = msg; }));
    }

    private delegate void FwUpdateProcessDelegate(string fw);

    /// <summary>
    /// Maps a language to the suffix used in firmware resource names. Any unlisted language gives
    /// an empty suffix, so the lookup name ends in "_" and the start button reports no firmware.
    /// </summary>
    private string GetFwLanguageAbbr(CB_LANGUAGE language)
    {
        switch (language)
        {
            case CB_LANGUAGE.GERMAN:
                return "DE";
            case CB_LANGUAGE.FRENCH:
                return "FR";
            case CB_LANGUAGE.ENGLISH:
                return "EN";
            case CB_LANGUAGE.CARINTHIAN:
                return "KA";
            case CB_LANGUAGE.ITALIAN:
                return "IT";
            case CB_LANGUAGE.SLOVAKIAN:
                return "SL";
            case CB_LANGUAGE.SLOVENIAN:
                return "SLO";
            case CB_LANGUAGE.LUXEMBOURGISH:
                return "LUX";
        }

        return string.Empty;
    }

    #region Eventhandling

    private void FirmwareUpdateStartButton_ClickEvent(object sender, System.Windows.RoutedEventArgs e)
    {
        // The major number is parsed again from the stored version, because it names the resource
        // group, for example "V3".
        var version = new Version(_cbFirmwareVersion.Replace('V', ' '));
        var selectedItem = LanguageSelectionComboBox.SelectedItem as ComboBoxItem;
        if (selectedItem == null)
        {
            MessageBox.Show(CbLanguage.CbLanguage.GetText("FwNoFirmwareFound"));
            return;
        }

        var language = (CB_LANGUAGE)selectedItem.Tag;
        // Combines group and name, for example "V3" and "V03.01.23_DE", for GetFirmware.
        var fw = GetFirmware(string.Format("V{0}", version.Major),
            string.Format("{0}_{1}", CbTargetFirmwareVersion.Text, GetFwLanguageAbbr(language)));
        if (string.IsNullOrEmpty(fw))
        {
            MessageBox.Show(CbLanguage.CbLanguage.GetText("FwNoFirmwareFound"));
            return;
        }

        if (MessageBox.Show(CbLanguage.CbLanguage.GetText("FwStartWarning"), string.Empty,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No) return;
        // Shows the progress area and swaps the start button for a disabled close button, which
        // FirmwareUpdateCompleted enables again.
        ProgresStackPanel.Visibility = System.Windows.Visibility.Visible;
        StartFwUpdateButton.Visibility = System.Windows.Visibility.Collapsed;
        CloseFwUpdateButton.Visibility = System.Windows.Visibility.Visible;
        CloseFwUpdateButton.IsEnabled = false;
        WriteFwUpdateStatus(CbLanguage.CbLanguage.GetText("FwStatusBeginn"));
        var updateProcessDelegate = new FwUpdateProcessDelegate(FwUpdateProcess);
        // Runs FwUpdateProcess on a thread-pool thread with FirmwareUpdateCompleted as the
        // callback, so the UI thread stays free during the update.
        updateProcessDelegate.BeginInvoke(fw, FirmwareUpdateCompleted, null);
    }

    private void FirmwareUpdateCloseButton_ClickEvent(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void FirmwareUpdateWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // While the worker thread is updating, closing is refused with a message so the transfer
        // is not cut off.
        if (_isUpdateActive)
        {
            MessageBox.Show(CbLanguage.CbLanguage.GetText("FwInterruptError"), string.Empty,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            e.Cancel = true;
        }
    }

    #endregion
}
