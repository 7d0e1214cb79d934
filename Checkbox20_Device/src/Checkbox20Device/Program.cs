/*
 * Boots the device side of the Checkbox20. It frees log space when the user-data partition is
 * nearly full, sets the hostname and logger, and brings up GPIO, battery monitoring and keyboard
 * control. It then starts the UI and App processes plus the WiFi, Bluetooth, database, remote and
 * firmware services. The command-line words debug, nosleep and uimon change which processes start
 * and turn off standby. Startup is strictly ordered: the logger comes after the hostname it is
 * named by, and the App starts only once the battery is no longer low. Main then blocks forever,
 * and any exception in the main sequence is logged and followed by a reboot.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Tmds.DBus;
using Exception = System.Exception;
using System.Net;
using Checkbox20_ProtocolDatabase;

namespace Checkbox20Device
{
    internal class Program
    {
        /// <summary>
        /// Pause in milliseconds between refreshes of the low-battery view while startup waits for
        /// charge.
        /// </summary>
        private const int LowBatteryWaitInterval = 2500;

        private static void DummyMassiveWorkerThread()
        {
            var dummy = 0;

            while (true)
            {
                dummy++;
            }
        }

        private static void BashMultiProcTest(object id)
        {
            string tmpDir = $"/home/root/proc_{id}";

            CbCommon.Bash($"mkdir {tmpDir}", true, 9000);

            CbCommon.Bash($"sleep 10", true, 15000);

            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
            else
            {
                throw new Exception($"Dir {tmpDir} not found!");
            }
        }

        private static void Main(string[] args)
        {
            // Registered first so that exceptions escaping outside the try below still reach
            // console and log; such exceptions are not followed by the reboot in the finally.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var logsDeleted = false;

            DriveInfo userDataDrive = new DriveInfo("/mnt/userdata");

            // Below 1 MiB free (1 * 1024 * 1024 bytes), the oldest quarter of device and app logs
            // is removed, ordered by last write time. Integer division means 10 files lose the 2
            // oldest and fewer than 4 lose none.
            if (userDataDrive.AvailableFreeSpace < 1 * 1024 * 1024)
            {
                //Log-Directory gefüllt

                if (Directory.Exists(CbCommon.LogDirectory))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(CbCommon.LogDirectory);

                    List<FileInfo> logFiles = dirInfo.EnumerateFiles("*device*.log").OrderBy(f => f.LastWriteTime).ToList();

                    int countToDelete = logFiles.Count / 4;

                    for (int i = 0; i < countToDelete; i++)
                    {
                        logFiles[i].Delete();
                    }

                    logFiles = dirInfo.EnumerateFiles("*app*.log").OrderBy(f => f.LastWriteTime).ToList();

                    countToDelete = logFiles.Count / 4;

                    for (int i = 0; i < countToDelete; i++)
                    {
                        logFiles[i].Delete();
                    }
                }

                // Set even if the log directory is missing. The warning is written only after
                // CbLogger.Init, since the logger isn't ready at this point.
                logsDeleted = true;
            }

            bool debug = false;

            // Fallback name used as the log file prefix if updating or reading the hostname
            // throws.
            string hostname = "Checkbox20-initial";

            try
            {
                //hostname
                CbHostNameManager.Update();
                hostname = CbHostNameManager.GetName();
            }
            catch (Exception _e)
            {
                Console.WriteLine(_e.ToString());
            }

            //Init type based logger
            CbLogger.Init(CbLogger.LogLevel.DEBUG, CbCommon.LogDirectory, $"{hostname}-device", null, CbCommon.LogFilesCount);

            CbLogger.Info(typeof(Program), $"Startup Checkbox20 DeviceControl V{Assembly.GetExecutingAssembly().GetName().Version}");

            if (logsDeleted)
            {
                CbLogger.Warning(typeof(Program), $"Userdata overfill occurred. Log-File-Delete has been performed! Available Space: {userDataDrive.AvailableFreeSpace}");
            }

            // Everything from here on runs under the try whose finally reboots the device, so a
            // failure anywhere in this startup sequence ends in a reboot.
            try
            {
                //enable wakeup by USBC
                string wakeupState = CbCommon.Bash("cat /sys/devices/soc0/usbc_det/power/wakeup");

                // Writes enabled to the sysfs wakeup attribute only when it doesn't already report
                // it, so the USB-C detect line can wake the system.
                if (!wakeupState.Contains("enabled"))
                {
                    CbCommon.Bash("echo enabled > /sys/devices/soc0/usbc_det/power/wakeup");
                }

                var uiParams = "";

                // Each argument is matched by substring, and later matches overwrite uiParams.
                // With args uimon nosleep, for example, uiParams ends as nosleep rather than the
                // joined list. Any of the three words disables standby.
                foreach (var arg in args)
                {
                    if (arg.Contains("debug"))
                    {
                        debug = true;
                        uiParams = "nosleep";
                        CbStandbyManager.Enabled = false;

                        // In debug mode the second argument, whichever word came first, is parsed
                        // as the development PC address. IPAddress.Parse throws on text that isn't
                        // an address, which leads to the reboot path.
                        if (args.Length > 1)
                        {
                            CbCommon.DebugDevelopmentPcIpAddress = IPAddress.Parse(args[1]);
                        }
                    }

                    if (arg.Contains("nosleep"))
                    {
                        uiParams = "nosleep";
                        CbStandbyManager.Enabled = false;
                    }

                    if (arg.Contains("uimon"))
                    {
                        uiParams = string.Join(' ', args);
                        CbStandbyManager.Enabled = false;
                    }
                }

                CbLogger.Debug(typeof(Program), $"Check Path: {CbCommon.RuntimeDirectory}");

                if (!Directory.Exists(CbCommon.RuntimeDirectory))
                {
                    Directory.CreateDirectory(CbCommon.RuntimeDirectory);
                }

                //delete old log-files
                if (Directory.Exists(CbCommon.LogDirectory))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(CbCommon.LogDirectory);

                    // UI log files are removed at every start, unlike device and app logs, which
                    // are only trimmed when space runs out.
                    foreach (var file in dirInfo.EnumerateFiles("cb-ui-*.log"))
                    {
                        file.Delete();
                    }
                }

                // gpio_keys stays unloaded across DeviceControl init, the two gpioget reads and
                // the start of battery monitoring, and is loaded again right after monitoring
                // starts.
                CbCommon.Bash("modprobe gpio_keys -r");

                DeviceControl deviceControl = DeviceControl.GetInstance();

                deviceControl.Init();

                deviceControl.SetIoValue(CbCommon.GpioList.SC3_SEL, CbCommon.GpioStatus.HIGH);
                deviceControl.SetIoValue(CbCommon.GpioList.FRAM_CS, CbCommon.GpioStatus.HIGH);

                CbLogger.Debug(typeof(Program), "Init DeviceControl completed");

                // A pin reading that contains 0 counts as true. These sink flags and the USB plug
                // state seed PowerSupplyState before StartMonitoring, with barrelSink passed for
                // two of its four arguments.
                var usbcSink = CbCommon.Bash("gpioget 3 27").Contains("0");
                var barrelSink = CbCommon.Bash("gpioget 2 24").Contains("0");
                var usbPlugIn = UsbPluggedInStateProvider.Instance.IsUsbPluggedIn();
                CbBattery.GetInstance().PowerSupplyState = new PowerSupplyState(usbPlugIn, barrelSink, usbcSink, barrelSink);
                CbBattery.GetInstance().StartMonitoring();

                CbCommon.Bash("modprobe gpio_keys");


                PowerIns.Instance = new PowerIns(debug);

                if (debug == false)
                {
                    //Init User-Interface
                    CbLogger.Debug(typeof(Program), "Startup Checkbox20-UI");

                    // The UI language argument prefers the text stored in LanguageInfoFile, and
                    // otherwise maps the LanguageId parameter through GetLanguageTxtId.
                    var language = File.Exists(CbCommon.LanguageInfoFile)
                        ? File.ReadAllText(CbCommon.LanguageInfoFile)
                        : CbCommon.GetLanguageTxtId(CbParameters.GetInstance().LanguageId.Value);

                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "/opt/Checkbox20/checkbox-ui",
                        Arguments = language + " -platform linuxfb",
                        RedirectStandardOutput = false,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    var proc = new System.Diagnostics.Process { StartInfo = startInfo };
                    // The UI process is started and not awaited; startup continues at once.
                    proc.Start();
                }

                //Init TimeDate-Manager
                CbTimeDateManager.Init();

                //Init keyboard control
                KeyboardControl.GetInstance().Init(debug);

                CbLogger.Debug(typeof(Program), "Init KeyboardControl completed");

                // Read once for logging, so the later "battery-level is ok" message reports this
                // first value, not the level after waiting.
                var batteryLevel = CbBattery.GetInstance().GetBatteryLevel();

                CbLogger.Info(typeof(Program), $"Check battery-level: {batteryLevel} %");

                // Blocks startup while the battery is low. Every 2.5 s it redraws the low-battery
                // view and status and triggers a monitoring pass, so IsLowBattery can change.
                // WiFi, Bluetooth and the App start only after this loop exits.
                while (CbBattery.GetInstance().IsLowBattery())
                {
                    Checkbox20_Device.CbUserInterface.ShowLowBatteryView();
                    CbUserInterface.ShowBatteryStatus(CbBattery.GetInstance().GetBatteryLevel(), CbBattery.GetInstance().IsChargingActive(), CbBattery.GetInstance().IsPowerSupplied());
                    CbBattery.GetInstance().TriggerMonitoring();
                    Thread.Sleep(LowBatteryWaitInterval);
                }

                CbLogger.Info(typeof(Program), $"battery-level is ok ({batteryLevel})");

                // WiFi setup failures are logged and don't stop startup. With WiFi disabled,
                // hostapd is stopped and the WiFi is disabled instead.
                if (CbParameters.GetInstance().EnableWifi.Value == 1)
                {
                    try
                    {
                        CbHostApdManager.Init();
                        CbWifi.GetInstance().Init();
                    }
                    catch (Exception _e)
                    {
                        CbLogger.Error(typeof(Program), _e);
                    }
                }
                else
                {
                    CbHostApdManager.Stop();
                    CbWifi.GetInstance().Disable();
                }

                if (CbParameters.GetInstance().EnableBluetooth.Value == 1)
                {
                    CbBluetooth.GetInstance().Init();
                }

                // Reading Instance forces the protocol database singleton to be created now,
                // before the App and remote services start.
                _ = CbProtocolDatabase.Instance;

                if (debug == false)
                {
                    //Upload and check Transponder-Firmware at startup
                    var transponderFirmwareUpdate = new CbTransponderFirmwareUpdate("/opt/Checkbox20/");
                    transponderFirmwareUpdate.PerformUpdate();

                    //Start-Up Checkbox20 main App (dotnet)
                    CbLogger.Debug(typeof(Program), "Startup Checkbox20 App");

                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "Checkbox20",
                        Arguments = uiParams,
                        RedirectStandardOutput = false,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    var proc = new System.Diagnostics.Process { StartInfo = startInfo };
                    proc.Start();

                    // Priority can only be set on a running process, so this must follow Start.
                    proc.PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                }

                CbLogger.Debug(typeof(Program), "Start TcpListener");

                // As with the database, reading Instance creates the remote-app singleton at this
                // point in startup.
                _ = CbRemoteApp.Instance;

                CbFirmwareUpdate.GetInstance();

                // Infinite sleep keeps Main alive, so the try is left only through an exception.
                Thread.Sleep(-1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                CbLogger.Error(typeof(Program), e);
            }
            finally
            {
                //perform reboot
                CbLogger.Info(typeof(Program), "Perform reboot because of an exception!");
                // Runs after any exception caught above, so the device reboots rather than running
                // with part of its startup missing.
                CbCommon.Bash("reboot");
            }
        }

        /// <summary>
        /// Last resort for exceptions that no try handles: writes them to the console and logs them
        /// as FATAL, but does not reboot.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var unhandledException = e.ExceptionObject as Exception;

            Console.WriteLine(unhandledException.ToString());

            CbLogger.Error(typeof(Program), "FATAL Unhandled Exception!", unhandledException);
        }
    }
}
