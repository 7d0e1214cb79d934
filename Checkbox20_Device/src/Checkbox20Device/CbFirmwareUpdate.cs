/*
 * Watches udev for one fixed block-device path to track whether a firmware USB stick is present,
 * scans the folders under /media/ for RAUC bundles, and runs "rauc install" on a background
 * thread. GetFirmwareVersion must run before StartFirmwareUpdate, because it stores the bundle
 * path that the install uses. Callers then poll IsFinished and GetProgressMessage. The worker
 * thread writes the progress text, and static fields hold the running process and the finished
 * flag, so every instance shares them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Checkbox20_CommonTypes;
using Checkbox20_Device;

namespace Checkbox20Device
{
    class CbFirmwareUpdate
    {
        /// <summary>
        /// Debounce value handed to UdevMonitor.Subscribe along with UdevUSBCallback.
        /// </summary>
        private const int USBStickDetectDebouncingTime = 1000;
        private static CbFirmwareUpdate _instance;
        const string _mediaPath = "/media/";
        private string _fwFilename = string.Empty;
        private static Process _updateProcess;
        private static bool _isFinished;
        private Thread _updateThread;
        private string _currentProgressMessage = String.Empty;

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static CbFirmwareUpdate GetInstance()
        {
            if (_instance == null)
            {
                _instance = new CbFirmwareUpdate();
            }
            return _instance;
        }

        public bool IsFirmwareUsbStickAvailable { get; private set; }

        public CbFirmwareUpdate()
        {
            UdevMonitor.Instance.Subscribe(
                "/devices/soc0/soc/2100000.aips-bus/2184200.usb/ci_hdrc.0/usb1/1-1/1-1:1.0/host0/target0:0:0/0:0:0:0/block/sda",
                UdevUSBCallback, USBStickDetectDebouncingTime);
        }

        /// <summary>
        /// Checks only the *.rauc files directly inside each subfolder of /media/ and keeps the
        /// highest parsed version. Because the dictionary is keyed by version, a later file with
        /// the same version replaces an earlier one. For example, bundles named a_b_V1.2.3 and
        /// a_b_V1.10.0 compare as versions, so the method returns "V1.10.0". It throws if /media/
        /// does not exist.
        /// </summary>
        public string GetFirmwareVersion()
        {
            if (!Directory.Exists(_mediaPath))
            {
                throw new InvalidProgramException($"{_mediaPath} is not available!");
            }

            var direct = Directory.GetDirectories(_mediaPath);
            var swVersions = new System.Collections.Generic.Dictionary<Version, string>();
            foreach (var dir in direct)
            {
                var files = Directory.GetFiles(dir, "*.rauc", SearchOption.TopDirectoryOnly);
                foreach (var filename in files)
                {
                    var fwVersion = GetFwVersion(filename);
                    if (fwVersion != null)
                    {
                        swVersions[fwVersion] = filename;
                    }
                }
            }
            var highestVersion =
                    swVersions.OrderByDescending(f => f.Key)
                        .FirstOrDefault();

            // With no bundle found, FirstOrDefault gives a pair whose Value is null. That clears
            // any earlier selection and makes the method return an empty string.
            _fwFilename = highestVersion.Value;
            if (string.IsNullOrEmpty(_fwFilename))
            {
                return string.Empty;
            }
            return "V" + highestVersion.Key.ToString();
        }

        /// <summary>
        /// Takes the third underscore-separated token of the name without its extension and trims
        /// leading 'V'. For example, "cb_fw_V2.1.0" yields 2.1.0. A name with fewer tokens or an
        /// unparsable version throws, so it returns null and the file is skipped.
        /// </summary>
        private Version GetFwVersion(string filename)
        {
            try
            {
                return new Version(
                    Path.GetFileNameWithoutExtension(filename)
                    .Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)[2]
                    .TrimStart('V'));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null or empty _fwFilename fails File.Exists, so calling this before a bundle is found
        /// only sets an error message. Each successful call starts a new thread.
        /// </summary>
        public void StartFirmwareUpdate()
        {
            if (File.Exists(_fwFilename))
            {
                CbLogger.Info(typeof(CbFirmwareUpdate), $"Start Firmwareupdate: {_fwFilename}");

                _isFinished = false;
                _updateThread = new Thread(StartFirmwareUpdateThread);
                _updateThread.Name = "FirmwareUpdateThread";
                _updateThread.Start();
            }
            else
            {
                CbLogger.Error(typeof(CbFirmwareUpdate), $"Firmwareupdate file not found: {_fwFilename}");
                _currentProgressMessage = "Error: Firmwarefile not found";
            }
        }

        private void StartFirmwareUpdateThread()
        {
            // The process field is static, so a thread that starts while an install is already
            // running leaves without launching a second rauc.
            if (_updateProcess != null)
            {
                return;
            }

            try
            {
                _currentProgressMessage = String.Empty;

                _updateProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "rauc",
                        ArgumentList = { "install", _fwFilename },
                        RedirectStandardInput = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                _updateProcess.Start();

                // Standard error is read in the background so a full pipe cannot stall rauc.
                string pendingErrorLine = null;
                _updateProcess.ErrorDataReceived += (s, args) =>
                {
                    if (args.Data != null)
                    {
                        // Only the newest stderr line is kept, and unread older lines are
                        // overwritten.
                        Interlocked.Exchange(ref pendingErrorLine, args.Data);
                    }
                };
                _updateProcess.BeginErrorReadLine();

                string errorMsg = string.Empty;

                while ((!_updateProcess.HasExited))
                {
                    // Prefers stdout lines and falls back to the latest stderr line. The last text
                    // read stays in errorMsg for the failure log.
                    if (!_updateProcess.StandardOutput.EndOfStream)
                    {
                        errorMsg = _updateProcess.StandardOutput.ReadLine();
                    } else if (Volatile.Read(ref pendingErrorLine) != null)
                    {
                        errorMsg = Interlocked.Exchange(ref pendingErrorLine, null);
                    }
                    CbLogger.Info(typeof(CbFirmwareUpdate), $"Firmwareupdate Status: {errorMsg}");

                    // Keeps the text after the first '%' as the progress message. For example,
                    // "20% Checking slot" gives " Checking slot". A '%' at position 0 or at the
                    // very end is ignored.
                    int index = errorMsg.IndexOf("%");
                    if (index > 0 && errorMsg.Length > index + 1)
                    {
                        _currentProgressMessage = errorMsg.Remove(0, index + 1);
                        CbLogger.Info(typeof(CbFirmwareUpdate),
                            $"Firmwareupdate Progress: {_currentProgressMessage}");
                    }
                }
                // The parameterless WaitForExit also waits for the asynchronous stderr reading to
                // finish.
                _updateProcess.WaitForExit();
                // Set for failed exit codes too. It is not set when an exception is thrown.
                _isFinished = true;

                if (_updateProcess.ExitCode == 0)
                {
                    _currentProgressMessage = "100%";
                }
                else
                {
                    CbLogger.Error(typeof(CbFirmwareUpdate),
                        $"Error during update occurred: ExitCode={_updateProcess.ExitCode}, Message={errorMsg}");
                    _currentProgressMessage = "Error during update occurred. Please restart.";

                }
            }
            catch (Exception e)
            {
                CbLogger.Error(typeof(CbFirmwareUpdate), e);
                _currentProgressMessage = "Error during update occurred";
            }
            finally
            {
                // Clearing the field lets IsFinished fall back to _isFinished and lets a later
                // StartFirmwareUpdate install again.
                _updateProcess = null;
            }
        }

        public bool IsFinished()
        {
            // Without an install process, reports whether the last one ran to its exit.
            if (_updateProcess == null)
            {
                return _isFinished;
            }
            return _updateProcess.HasExited;
        }

        private void _updateProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            CbLogger.Info(typeof(CbFirmwareUpdate), $"Firmwareupdate Error: {e.Data}");
        }

        private void _updateProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            CbLogger.Info(typeof(CbFirmwareUpdate), $"_updateProcess_OutputDataReceived Status: {e.Data}");
        }

        /// <summary>
        /// Empty at the start of an install, "100%" after a zero exit code, otherwise the last
        /// parsed progress or an error text.
        /// </summary>
        public string GetProgressMessage()
        {
            return _currentProgressMessage;
        }


        /// <summary>
        /// "add" is checked before "remove". Text that contains neither leaves the availability
        /// flag as it was.
        /// </summary>
        private void UdevUSBCallback(string udevOutput)
        {
            CbLogger.Info(typeof(CbFirmwareUpdate), $"UdevUSBCallback: {udevOutput}");
            if (udevOutput.Contains("add"))
            {
                CbLogger.Debug(typeof(CbFirmwareUpdate), "USB device added");
                IsFirmwareUsbStickAvailable = true;
            }
            else if (udevOutput.Contains("remove"))
            {
                CbLogger.Debug(typeof(CbFirmwareUpdate), "USB device removed");
                IsFirmwareUsbStickAvailable = false;
            }
        }
    }
}
