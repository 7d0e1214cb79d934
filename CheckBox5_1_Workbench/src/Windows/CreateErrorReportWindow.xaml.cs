/*
 * Builds a zip error report from a dialog. Clicking OK asks for a target path, copies the checkbox
 * states into fields, and runs CreateReport on a background thread through a delegate's
 * BeginInvoke. The worker first writes sysinfo.txt into the log folder and, if requested, device
 * debug data. It then zips the log folder and/or the database file and deletes the temporary text
 * files. The completion callback re-enables the OK button on the UI thread. The fields are the
 * only state shared between the UI and the worker, and they are set before the worker starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using log4net;
using Microsoft.Win32;
using EvteNex;
using Ionic.Zip;

using Utils = CheckBox5_1_Workbench.Util.Utils;
using CbLng = CheckBox5_1_Workbench.CbLanguage.CbLanguage;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for CreateErrorReportWindow.xaml
    /// </summary>
    public partial class CreateErrorReportWindow : Window
    {
        #region Private Fields

        private static readonly ILog log = LogManager.GetLogger(typeof(CreateErrorReportWindow));

        /// <summary>
        /// Snapshots of the dialog's checkboxes, taken on the UI thread so the worker thread never
        /// reads WPF controls directly.
        /// </summary>
        private bool _readCheckBox; 
        private bool _copyErrorLogs;
        private bool _copyDb;

        #endregion Private Fields

        #region Constructor

        public CreateErrorReportWindow()
        {
            InitializeComponent();
        }

        #endregion Constructor

        #region Private Methods

        private void OK_Click_Event(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until CreateReportCallback runs or the save dialog is
            // cancelled, which prevents overlapping report runs.
            okButton.IsEnabled = false;
            progressAnimation.Visibility = Visibility.Visible;

            var saveFileDialog = new SaveFileDialog();
            // Month and day are padded to two digits, so month 3 day 7 gives
            // "..._03_07_CheckBox_error_report.zip".
            saveFileDialog.FileName = string.Format("{0}_{1}_{2}_CheckBox_error_report.zip", DateTime.Now.Year, DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"));
            var result = saveFileDialog.ShowDialog();
            if (result.Value)
            {
                _readCheckBox = readCheckBox.IsChecked.Value;
                _copyErrorLogs = copyErrorLogs.IsChecked.Value;
                _copyDb = copyLocalDb.IsChecked.Value;

                var createReportDelegate = new CreateReportDelegate(CreateReport);
                // The callback fires after CreateReport returns. Because CreateReport catches its
                // own exceptions, the callback also fires after a failed run.
                createReportDelegate.BeginInvoke(saveFileDialog.FileName, CreateReportCallback, null);
            }
            else
            {
                okButton.IsEnabled = true;
                progressAnimation.Visibility = Visibility.Hidden;
            }
        }

        private delegate void CreateReportDelegate(string filename);
        private void CreateReportCallback(IAsyncResult result)
        {
            // The callback runs on the worker thread, so UI changes must be marshalled through the
            // Dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                okButton.IsEnabled = true;
                progressAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private void CreateReport(string filename)
        {
            try
            {
                CreateSystemInfo();

                if (_readCheckBox)
                {
                    // On a Checkbox20 connection the debug request is sent but its result is
                    // discarded, so no checkbox.txt is written here. Other connection types go
                    // through CheckBoxDebug, which writes the file.
                    if(CommInterface.GetConnectionType() == CONN_TYPE.Checkbox20)
                    {
                        CommInterface.ProcessDataComm(DC_REQ.READ_DEBUG, null); 
                    }
                    else
                        CheckBoxDebug();
                }

                // This step must come after the text files are written, because AddDirectory picks
                // up whatever the log folder holds at this point. Without error logs selected,
                // neither text file ends up in the archive.
                using (ZipFile zip = new ZipFile())
                {
                    zip.CompressionMethod = Ionic.Zip.CompressionMethod.Deflate;
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
                    zip.Strategy = Ionic.Zlib.CompressionStrategy.Default;
                    zip.Encryption = EncryptionAlgorithm.None;
                    // A threshold of -1 turns off DotNetZip's parallel deflate, so compression
                    // runs on this single thread.
                    zip.ParallelDeflateThreshold = -1;

                    if (_copyErrorLogs)
                    {
                        zip.AddDirectory(Context.RuntimeContext.LogFilePath);
                    }

                    if (_copyDb)
                    {
                        zip.AddFile(Context.RuntimeContext.DatabaseFilePath);
                    }

                    zip.Save(filename);
                }

                // Cleanup happens only after a successful Save. If any earlier step throws, the
                // catch skips it and the temporary files stay in the log folder.
                if (File.Exists(Context.RuntimeContext.LogFilePath + @"\sysinfo.txt"))
                {
                    File.Delete(Context.RuntimeContext.LogFilePath + @"\sysinfo.txt");
                }

                if (File.Exists(Context.RuntimeContext.LogFilePath + @"\checkbox.txt"))
                {
                    File.Delete(Context.RuntimeContext.LogFilePath + @"\checkbox.txt");
                }

                System.Windows.Forms.MessageBox.Show(CbLng.GetText("InfoStatusDataSaved"),
                                                      string.Empty,
                                                      System.Windows.Forms.MessageBoxButtons.OK,
                                                      System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        private static void CreateSystemInfo()
        {
            try
            {
                // OpenOrCreate does not truncate an existing file. The writes start at position 0
                // and overwrite the file from its beginning.
                FileStream fileStream = File.Open(Context.RuntimeContext.LogFilePath + @"\sysinfo.txt", FileMode.OpenOrCreate);
                try
                {
                    fileStream.Position = 0;

                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // The version line is followed by three CRLF pairs, which separate it from the
                    // system information block.
                    byte[] bytes = Utils.GetBytes(string.Format("CheckBox Workbench V: {0}\r\n\r\n\r\n", assembly.GetName().Version.ToString()));
                    fileStream.Write(bytes, 0, bytes.Length);

                    bytes = Utils.GetBytes(Utils.GetSystemInformation());
                    fileStream.Write(bytes, 0, bytes.Length);

                    bytes = Utils.GetBytes(Utils.GetDeviceInformation("Win32_Processor"));
                    fileStream.Write(bytes, 0, bytes.Length);
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and not rethrown, so the report still proceeds without
                // system information.
                log.Error(ex);
            }
        }

        private static void CheckBoxDebug()
        {
            // A null result skips file creation entirely, and the report is then built without
            // checkbox.txt.
            var processDataComm_eventArgs = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.READ_DEBUG, null);

            List<string> lines = new List<string>();

            if (processDataComm_eventArgs != null)
            {
                // The result array is read by position: parameter list, raw received text, serial,
                // version, model. The casts throw if the layout differs.
                object[] results = (object[])processDataComm_eventArgs.Result;

                List<DbParameterModel> debugStructs = results[0] as List<DbParameterModel>;
                string receivedData = (string)results[1];
                ushort serial = (ushort)results[2];
                string version = (string)results[3];
                var model = (string)results[4];

                // The output is a header line, a blank line, the raw data, another blank line,
                // then one line per parameter, such as "ParNr.: 5, Value: 12".
                lines.Add(string.Format("{0}, Serial:{1}, Version:{2}", model, serial, version));
                lines.Add(string.Empty);
                lines.Add(receivedData);
                lines.Add(string.Empty);

                foreach (var line in debugStructs)
                {
                    lines.Add(string.Format("ParNr.: {0}, Value: {1}", line.ParameterNr, line.Value));
                }

                File.WriteAllLines(Context.RuntimeContext.LogFilePath + @"\checkbox.txt", lines);
            }
        }

        /// <summary>
        /// Only Cancel closes the window. A finished report leaves the dialog open.
        /// </summary>
        private void Cancel_Click_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion Private Methods
    }
}
