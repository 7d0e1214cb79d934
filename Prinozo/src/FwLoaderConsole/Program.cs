/*
 * Updates firmware on devices reached over a serial port, working through each firmware folder
 * named fw_* in the current directory as a resumable state machine. PerformFwLoading keeps its
 * state, the folder list and the current index in a PersistentDictionary file and rewrites the
 * state after every step, so a run that was killed continues where it stopped. For each folder it
 * opens the shared Remote connection, sends the devices into their bootloader and scans their IDs.
 * It then matches .hex files to devices by name, downloads bootloader and user program where
 * versions differ or an update is forced, and resets the machine. Failures are retried within the
 * run; if retries do not help, the stored state forces the update on the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using Syvetra;
using Prinozo.FWLoader;


namespace FwLoaderConsole
{
    /// <summary>
    /// Draws a console progress line of at most MaxPoints dots, adding dots as CurrentValue rises
    /// toward MaxValue; it only writes and never erases, so a new line of dots needs MaxValue to be
    /// set again, which clears the counters.
    /// </summary>
    class ProgressDotBar
    {
        #region Private 

        const int MaxPoints = 80;

        /// <summary>
        /// calculatedPoints is the dot count the current value should show and drawnPoints the
        /// count already written, so each update writes only the difference.
        /// </summary>
        int calculatedPoints;
        int drawnPoints;

        int currentValue;
        int maxValue;

        #endregion

        #region Public

        public int MaxValue
        {
            get
            {
                return maxValue;
            }
            set
            {
                // Clearing before the new maximum is stored restarts the bar at zero dots;
                // CreateFlashDump reuses one bar per memory range this way.
                Clear();
                maxValue = value;
            }
        }

        public int CurrentValue
        {
            get
            {
                return currentValue;
            }
            set
            {
                // Once all 80 dots are drawn the setter ignores further values, so currentValue
                // keeps the last accepted value and the trailing newline is written once.
                if (drawnPoints < MaxPoints)
                {
                    currentValue = value;
                    // Integer scaling: with MaxValue 32 and currentValue 12 this gives 80*12/32 =
                    // 30 dots in total, and a jump from 0 to 12 writes all 30 in one call.
                    calculatedPoints = (MaxPoints * currentValue) / MaxValue;
                    for (int i = drawnPoints; i < calculatedPoints; i++)
                    {
                        Console.Write('.');
                        drawnPoints++;
                    }
                    // Reaching or passing the maximum ends the line, so later console output
                    // starts on a fresh line.
                    if(currentValue >= maxValue)
                        Console.Write("\n");
                }
            }
        }

        public ProgressDotBar(int maxValue) 
        {
            // Goes through the MaxValue property, which clears the counters, then draws the zero
            // state, which writes nothing.
            MaxValue = maxValue;
            CurrentValue = 0;
        }

        public ProgressDotBar(): this(100)
        {
        }

        public void Clear()
        {
            currentValue = 0;
            calculatedPoints = 0;
            drawnPoints = 0;
        }

        /// <summary>
        /// Advances one step; callers size MaxValue to their step count, such as the block count in
        /// DownLoad.
        /// </summary>
        public void Inc()
        {
            CurrentValue++;
        }

        #endregion
    }

    /// <summary>
    /// Describes one firmware folder to process and is stored in the state file through
    /// XmlSerializer, which needs the public parameterless constructor and writes only read/write
    /// properties, so Version is recomputed from VersionString rather than saved.
    /// </summary>
    [Serializable]
    public class FwItem
    {
        //  n=1 : Device-name (Example "CSH000385")
        //  n=3 : Version (Example "0.9.0")
        public string DeviceName { get; set; }
        public string VersionString { get; set; }
        /// <summary>
        /// A leading 'V' is stripped before parsing, so VersionString "V0.9.0" gives Version 0.9.0;
        /// a string that does not parse throws when this property is read.
        /// </summary>
        public Version Version { get { return new Version(VersionString.TrimStart('V')); } }
        public string FwFolderPath { get; set; }
        public bool VersionCheckPerformed { get; set; }
        /// <summary>
        /// Set by the Exit state after a failed run, so the next FirmwareUpdate pass for this
        /// folder updates every device that has matching files, whatever their versions.
        /// </summary>
        public bool ForceUpdate { get; set; }

        public FwItem()
        {
        }

        /// <summary>
        /// Takes the last name of the path, which must split at '_' into four segments: segment 1
        /// is the device name and segment 3 the version string, e.g. fw_ABC_x_V1.2.0 gives ABC and
        /// V1.2.0. The "fw_" check matches anywhere in the name, not only at its start.
        /// </summary>
        public FwItem(string fwFolderPath)
        {
            VersionCheckPerformed = false; // will be set to true after the FW file has been loaded.
            ForceUpdate = false;
            string fileName = Path.GetFileName(fwFolderPath);
            if(fileName.Contains("fw_"))
            {
                FwFolderPath = fwFolderPath;
                string[] parts = fileName.Split('_');
                if (parts.Length == 4)
                {
                    DeviceName = parts[1];
                    VersionString = parts[3];
                }
                else
                {
                    // A name with three or five segments, such as fw_ABC_V1.2.0, ends here, and
                    // the exception stops ScanForFirmwareFolder.
                    throw new InvalidDataException("No valid fw-Directory recognized! wrong number of segments detected!");
                }
            }
            else
            {
                throw new InvalidDataException("No valid fw-Directory recognized! \"fw_\" could not be found!");
            }
        }

    }

    /// <summary>
    /// A concrete list type, so the folder list is stored in the state file under its own type name
    /// and can be cast back to FwItems.
    /// </summary>
    [Serializable]
    public class FwItems : List<FwItem>
    {
        public FwItems()
        {

        }
    }

    /// <summary>
    /// States of the loop in PerformFwLoading; the normal order is Init, ScanForFirmwareFolder,
    /// then FirmwareUpdate and GoToNextDevice repeating once per folder, then Exit.
    /// </summary>
    public enum FwProgressState
    {
        Init = 0,
        ScanForFirmwareFolder,
        Exit,
        FirmwareUpdate,
        GoToNextDevice
    }

    class Program
    {
        #region private constants

        /// <summary>
        /// Number of reset attempts in ResetFromBootloader.
        /// </summary>
        const int CommandRetries = 3;
        /// <summary>
        /// How many times within one run an exception sends the loop from Exit back to
        /// FirmwareUpdate.
        /// </summary>
        const int ErrorRetries = 3;

        //TIMEOUT-CONST
        const int CommandTimeout = 6000;

        /// <summary>
        /// Process exit codes, passed to Environment.Exit and stored as "returnCode" in the state
        /// file; 0xA0 is 160.
        /// </summary>
        const int ERROR_SUCCESS = 0;
        const int ERROR_EXCEPTION = -1;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_BAD_ARGUMENTS = 0xA0;
        #endregion

        #region private props

        /// <summary>
        /// One connection shared by every static method; its Comm and FwComm exist only between
        /// Open and Close.
        /// </summary>
        static readonly Remote remote = new Remote();   //class of the remote control
        #endregion

        #region private methods

        /// <summary>
        /// The result is only written to the log at start-up.
        /// </summary>
        static bool IsRunningOnUnix()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Matches by substring, so "fw" also matches a process named "fwloader"; the first match
        /// returns true.
        /// </summary>
        static bool IsProcessRunning(string processName)
        {

            Process[] pList = Process.GetProcesses();
            foreach (Process p in pList)
            {
                if (p.ProcessName.Contains(processName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a fixed command frame over the ordinary comm channel; ScanDevices then waits on
        /// FwComm for the bootloader, so this must run after Open and before the scan.
        /// </summary>
        static void StartBootloader()
        {
            remote.Comm.Write("\u00020F;;EC\u0003");
        }

        /// <summary>
        /// Needs an open Remote. Each entry from ScanIDs is read as a hexadecimal ID, e.g. "1A"
        /// becomes 26, and each device is then asked for name, versions, block size, memory size
        /// and bootloader status; a non-hex entry makes int.Parse throw, which the state loop
        /// handles as an error.
        /// </summary>
        static List<DeviceInfo> ScanDevices()
        {
            List<DeviceInfo> deviceInfos = new List<DeviceInfo>();

            Log.LogMessage("Procedure", "device-scan: waiting for bootloader");
            remote.FwComm.WaitForBootloader();

            Log.LogMessage("Procedure", "device-scan: scanning devices");
            string[] idList = remote.FwComm.ScanIDs();
            for (int i = 0; i < idList.Length; i++)
            {
                // Empty slots in the ID list are skipped.
                if (!string.IsNullOrEmpty(idList[i]))
                {
                    int id = int.Parse(idList[i], System.Globalization.NumberStyles.HexNumber);
                    DeviceInfo deviceInfo = new DeviceInfo
                    {
                        ID = id,
                        Name = remote.FwComm.GetName(id),
                        BootLoaderVersionDevice = remote.FwComm.GetBootLoaderVersion(id),
                        UserProgVersionDevice = remote.FwComm.GetUserVersion(id),
                        BlockSize = remote.FwComm.GetBlockSize(id),
                        MemSize = remote.FwComm.GetMemSize(id),
                        BootLoaderStatus = remote.FwComm.GetGlobalBootLoaderStatus(id)
                    };
                    deviceInfos.Add(deviceInfo);
                    Log.LogMessage("Procedure", $"device-scan: device found: id={deviceInfo.ID}, name={deviceInfo.Name}, boot={deviceInfo.BootLoaderVersionDevice}, user={deviceInfo.UserProgVersionDevice}");
                }
            }
            return deviceInfos;
        }

        /// <summary>
        /// After clearing old file data, fills each device's file fields from the .hex files and
        /// sets its update flags. A file belongs to a device when the text before the first '_'
        /// equals the device name; the second segment picks boot, user or bll. The version is the
        /// last segment with trailing '.', 'h', 'e', 'x' characters trimmed, e.g.
        /// ABC_user_1.2.3.hex gives 1.2.3.
        /// </summary>
        static void AnalyseFirmwareFiles(string path, ref List<DeviceInfo> deviceInfos, bool forceDoUpdate)
        {
            // name_boot_0_1_0.hex|name_user_0_0_19.hex
            deviceInfos.ForEach((dI) => { dI.ClearFileData(); });

            // Only the folder itself is searched; subfolders are not.
            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] files = dir.GetFiles("*.hex");
            
            for (int i = 0; i < deviceInfos.Count; i++)
            {
                for (int j = 0; j < files.Length; j++)
                {
                    string[] filename_parts = files[j].Name.Split('_');
                    // If several files match the same device and kind, the one enumerated later
                    // overwrites the earlier, and GetFiles gives no order guarantee.
                    if (filename_parts[0] == deviceInfos[i].Name)
                    {
                        switch (filename_parts[1])
                        {
                            case "boot":
                                deviceInfos[i].BootLoaderVersionFile = filename_parts[filename_parts.Length - 1].TrimEnd('.', 'h', 'e', 'x');
                                deviceInfos[i].BootLoaderFilePath = files[j].FullName;
                                break;
                            case "user":
                                deviceInfos[i].UserProgVersionFile = filename_parts[filename_parts.Length - 1].TrimEnd('.', 'h', 'e', 'x');
                                deviceInfos[i].UserProgFilePath = files[j].FullName;
                                break;
                            case "bll":
                                deviceInfos[i].BllFilePath = files[j].FullName;
                                break;
                        }
                        // Set for any name match, including a second segment other than boot, user
                        // or bll.
                        deviceInfos[i].IsFileOpened = true;
                    }
                }
            }

            for (int i = 0; i < deviceInfos.Count; i++)
            {
                // A bootloader update needs both the boot and the bll file; versions are compared
                // as strings, so 1.2 and 1.2.0 count as different.
                if(!string.IsNullOrEmpty(deviceInfos[i].BootLoaderFilePath) && !string.IsNullOrEmpty(deviceInfos[i].BllFilePath))
                {
                    if (forceDoUpdate || (deviceInfos[i].BootLoaderVersionDevice != deviceInfos[i].BootLoaderVersionFile))
                    {
                        deviceInfos[i].DoBootloaderUpdate = true;
                    }
                }

                // The user program needs only its own file.
                if(!string.IsNullOrEmpty(deviceInfos[i].UserProgFilePath))
                {
                    if (forceDoUpdate || (deviceInfos[i].UserProgVersionDevice != deviceInfos[i].UserProgVersionFile))
                    {
                        deviceInfos[i].DoUserProgUpdate = true;
                    }
                }
            }


        }

        /// <summary>
        /// Reads every flash range reported for the device in 2048-byte chunks and writes each
        /// range to an Intel HEX file in dumpPath, named after its start and end address. An
        /// exception is logged and stops the remaining ranges, but the completion message is still
        /// logged.
        /// </summary>
        private static void CreateFlashDump(int deviceId, string dumpPath)
        {
            var dotBar = new ProgressDotBar();

            if (!Directory.Exists(dumpPath))
            {
                Directory.CreateDirectory(dumpPath);
            }

            //read flash from controller
            List<KeyValuePair<ulong, ulong>> flashAddressPairs;
            flashAddressPairs = remote.FwComm.GetFlashAddresses(deviceId);
            // With a null range list the method ends after a log line and writes no file.
            if (flashAddressPairs == null)
            {
                Log.LogMessage("Procedure", $"No flash-addresses available for device with id {deviceId}");
                return;
            }

            try
            {
                for (int i = 0; i < flashAddressPairs.Count; i++)
                {
                    ulong memDumpStart = flashAddressPairs[i].Key;
                    ulong memDumpEnd = flashAddressPairs[i].Value;

                    ulong memDumpSize = memDumpEnd - memDumpStart;
                    // The capacity reserves two characters per byte of the range.
                    var sb = new StringBuilder((int)memDumpSize * 2);
                    // One bar step per 2048-byte chunk: a range of 0x10000 bytes gives MaxValue
                    // 32.
                    dotBar.MaxValue = (int)(memDumpEnd - memDumpStart) / 2048;

                    Log.LogMessage("Procedure", "Read memory from 0x" + memDumpStart.ToString("X8").ToUpper() + " to 0x" + memDumpEnd.ToString("x8").ToUpper());

                    // Each read asks for 2048 bytes starting at i02, the last one included.
                    for (var i02 = memDumpStart; i02 < memDumpEnd; i02 = i02 + 2048)
                    {
                        sb.Append(remote.FwComm.ReadFlash(127, (long)i02, 2048));
                        dotBar.Inc();
                    }

                    string hexString = FwComm.ConvertToIntexHexString(sb.ToString(), (uint)memDumpStart);

                    // Both addresses come out as eight uppercase hex digits, e.g.
                    // MemDump_0x08000000_0x08010000.hex.
                    string file = string.Format("MemDump_0x{0}_0x{1}.hex", memDumpStart.ToString("X8").ToUpper(), memDumpEnd.ToString("x8").ToUpper());
                    file = Path.Combine(dumpPath, file);
                    File.WriteAllText(file, hexString);

                    Log.LogMessage("Procedure", "Memory dump saved to: " + file);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Procedure", "CreateFlashDump-Exception occurred!", ex);
            }

            Log.LogMessage("Procedure", "Memory dump completed");

        }

        /// <summary>
        /// Loads the hex file into FwComm, which reports the block count that sizes the progress
        /// bar, erases the device's flash, then programs block by block until FwComm reports the
        /// last block. Erasing comes after loading and before programming; any failure propagates
        /// to the state loop.
        /// </summary>
        static void DownLoad(int id, string filename, int memSize, int blockSize)
        {

            int blockCount = 0;

            // Init ------------------------------------------------------------
            Log.LogMessage("Procedure", "Loading firmware file...");
            remote.FwComm.LoadFwFile(ref blockCount, filename, memSize, blockSize);

            // Clearing memory ------------------------------------------------------------
            ProgressDotBar progress = new ProgressDotBar(blockCount);
            Log.LogMessage("Procedure", "Clearing memory...");
            remote.FwComm.EraseFlash(id);

            // Download ------------------------------------------------------------
            Log.LogMessage("Procedure", "Starting firmware download...");
            while (!remote.FwComm.LastProgrammedBlock)
            {
                remote.FwComm.ProgrammBlock(id, blockSize);
                progress.Inc();
            }

        }

        /// <summary>
        /// Runs each device's flagged updates in turn. A bootloader update writes the boot file,
        /// then the bll file, and starts the bootloader-loader. It then forces the user program to
        /// be written in the same pass. After each successful download the device's version field
        /// is set to the file version.
        /// </summary>
        static void DownloadFwToFlash(List<DeviceInfo> deviceInfos)
        {
            for (int i = 0; i < deviceInfos.Count; i++)
            {
                if (deviceInfos[i].DoBootloaderUpdate || deviceInfos[i].DoUserProgUpdate)
                    Log.LogMessage("Procedure", $"---------- Update {deviceInfos[i].Name} [Id = {deviceInfos[i].ID}] ----------");

                if (deviceInfos[i].DoBootloaderUpdate)
                {
                    Log.LogMessage("Procedure", $"Download Bootloader to {deviceInfos[i].Name} [Id = {deviceInfos[i].ID}]");
                    // AnalyseFirmwareFiles sets the flag only when both paths are non-empty;
                    // otherwise the error is logged and the user-program step below still runs if
                    // flagged.
                    if (deviceInfos[i].BootLoaderFilePath != null && deviceInfos[i].BllFilePath != null)
                    {
                        DownLoad(deviceInfos[i].ID, deviceInfos[i].BootLoaderFilePath, deviceInfos[i].MemSize, deviceInfos[i].BlockSize);

                        Log.LogMessage("Procedure", $"Download Bootloader-Loader to {deviceInfos[i].Name} [Id = {deviceInfos[i].ID}]");
                        DownLoad(deviceInfos[i].ID, deviceInfos[i].BllFilePath, deviceInfos[i].MemSize, deviceInfos[i].BlockSize);

                        Log.LogMessage("Procedure", "Start Bootloader-Loader...");
                        remote.FwComm.StartBootLoaderLoader(deviceInfos[i].ID);

                        deviceInfos[i].DoBootloaderUpdate = false;
                        // Forces the user-program step for this device even when its version
                        // already matched.
                        deviceInfos[i].DoUserProgUpdate = true;
                        deviceInfos[i].BootLoaderVersionDevice = deviceInfos[i].BootLoaderVersionFile;
                    }
                    else
                    {
                        Log.LogError("Procedure", "No Bootloader-File or/and Bootloader-Loader-File available!");
                    }

                }

                if (deviceInfos[i].DoUserProgUpdate)
                {
                    Log.LogMessage("Procedure", $"Download UserProgram to {deviceInfos[i].Name} [Id = {deviceInfos[i].ID}]");
                    if (deviceInfos[i].UserProgFilePath != null)
                    {
                        DownLoad(deviceInfos[i].ID, deviceInfos[i].UserProgFilePath, deviceInfos[i].MemSize, deviceInfos[i].BlockSize);

                        deviceInfos[i].DoUserProgUpdate = false;
                        deviceInfos[i].UserProgVersionDevice = deviceInfos[i].UserProgVersionFile;
                    }
                    else
                    {
                        Log.LogError("Procedure", "No UserProgram-File available!");
                    }
                }
            }
        }

        /// <summary>
        /// Sends Reset(0) and checks the connection up to CommandRetries times, and
        /// IsMachineConnected opens Comm again if it is closed. On success it waits one second
        /// before returning. After three failures it throws, which the state loop handles as an
        /// error.
        /// </summary>
        static void ResetFromBootloader()
        {
            for (int i = 0; i < CommandRetries; i++)
            {
                remote.FwComm.Reset(0);
                if (remote.IsMachineConnected())
                {
                    Thread.Sleep(1000);
                    return;
                }
            }
            throw new InvalidOperationException("Machine can not be resetted to user programm!");
        }

        /// <summary>
        /// Runs the resumable state machine. The file state.state in the current directory holds
        /// the session folder, the current state, the firmware folder list, the index and the
        /// return code. The finally block stores progressState after every pass. The
        /// --portName:&lt;port&gt; argument is required, --debug waits for a debugger and
        /// --devicename is optional.
        /// </summary>
        static void PerformFwLoading(string[] args)
        {
            FwProgressState progressState = FwProgressState.Init;
            int errorRetryCtr = 0;
            FwItems fwItems = null;
            int fwItemsIdx = 0;
            string? portName = null;

            try
            {
                PersistentDictionary dict = new(Path.Combine(Environment.CurrentDirectory, "state.state"));

                // The first run for a state file creates a session folder named by time stamp and
                // GUID; resumed runs reuse the stored path, so all log files of one session share
                // a folder.
                if (!dict.Contains("sessionGuid"))
                {
                    Guid guid = Guid.NewGuid();
                    DateTime currentTime = DateTime.Now;
                    string formattedDateTime = currentTime.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                    string path = Path.Combine(Environment.CurrentDirectory, $"fwSession_{formattedDateTime}_{guid}");

                    Directory.CreateDirectory(path);
                    dict.Add("sessionGuid", guid.ToString());
                    dict.Add("sessionPath", path);
                }

                // Log calls made before this line are dropped because the logger does not exist
                // yet.
                Log.Init(LogLevel.INFO, (string?)dict["sessionPath"], "FwLoader", rolloverCount: 10);
                Log.LogMessage("Procedure", $"FwLoader V{Assembly.GetExecutingAssembly().GetName().Version?.ToString()} has been started: CurrentDirectory={Environment.CurrentDirectory}, Args={args}");

                if (IsRunningOnUnix())
                {
                    Log.LogMessage("Procedure", "Running on Unix");
                }
                else
                {
                    Log.LogMessage("Procedure", "Running on Windows");
                }

                // Without arguments the process ends with code 160 before the loop starts.
                if (args == null || args.Length == 0)
                {
                    Log.LogError("Procedure", "No args passed!");
                    Environment.Exit(ERROR_BAD_ARGUMENTS);
                }

                //DEBUG TIME-CONSTRUCT (debug is to see as --debugParam)
                if ((String.IsNullOrEmpty(Array.Find(args, s => s.Contains("--debug", StringComparison.Ordinal)))) == false)
                    while (!Debugger.IsAttached)
                    {
                        // When any argument contains --debug, the process blocks here until a
                        // debugger attaches.
                        Thread.Sleep(100);
                    }

                // The first argument containing --devicename is taken; without one the value falls
                // back to ".*".
                string deviceName = Array.Find(args, s => s.Contains("--devicename", StringComparison.Ordinal));
                if ((String.IsNullOrEmpty(deviceName)) == true)
                {
                    deviceName = ".*";
                }

                string portNameArg = Array.Find(args, s => s.Contains("--portName:", StringComparison.Ordinal));
                if ((String.IsNullOrEmpty(portNameArg)) == true)
                {
                    Log.LogError("Procedure", "No \"portName\" specified!");
                    Environment.Exit(ERROR_BAD_ARGUMENTS);
                }

                // Takes the text after the first ':' up to any next one, e.g. --portName:COM3
                // gives COM3.
                portName = portNameArg.Split(':')[1];

                // Runs until the Exit state calls Environment.Exit; each pass handles one state.
                while (true)
                {
                    try
                    {
                        Log.LogMessage("Procedure", $"@ProgressState: {progressState}");
                        switch (progressState)
                        {
                            case FwProgressState.Init:
                            {
                                // A stored state means an earlier run stopped before finishing;
                                // that state is resumed together with the stored folder list and
                                // index.
                                if (dict.Contains("state"))
                                {
                                    Log.LogMessage("Procedure", "PersistentDictionary-File \"state.state\" already exists. This means that the previous session has been terminated. This session now will continue at the last state...");
                                    progressState = (FwProgressState)dict["state"];
                                }
                                else
                                {
                                    progressState = FwProgressState.ScanForFirmwareFolder;
                                }
                                break;
                            }

                            case FwProgressState.ScanForFirmwareFolder:
                            {
                                fwItems = new();
                                // Only folders directly in the current directory are found; a
                                // matching folder with the wrong segment count makes FwItem throw,
                                // which sends the loop to Exit with the exception code.
                                string[] dirs = Directory.GetDirectories(Environment.CurrentDirectory, "fw_*");
                                foreach (string dir in dirs)
                                {
                                    fwItems.Add(new FwItem(dir));
                                }

                                if (fwItems.Count == 0)
                                {
                                    Log.LogError("Procedure", "Can not find a valid firmware directory!");
                                    // No folders: code 2 is stored, and because no "fwItems" entry
                                    // exists, Exit stores ScanForFirmwareFolder for the next run.
                                    dict.Add("returnCode", ERROR_FILE_NOT_FOUND);
                                    progressState = FwProgressState.Exit;
                                }
                                else
                                {

                                    Log.LogMessage("Procedure", "Valid firmware directories found: " + string.Join(" | ", dirs));
                                    // List and index are stored so FirmwareUpdate and
                                    // GoToNextDevice read them from the file, also after a
                                    // restart.
                                    dict.Add("fwItems", fwItems);
                                    dict.Add("fwItemsIdx", 0);
                                    progressState = FwProgressState.FirmwareUpdate;
                                }
                                break;
                            }

                            case FwProgressState.FirmwareUpdate:
                            {
                                // Read from the file rather than the local variables, so this
                                // state works the same after a resume.
                                fwItems = (FwItems?)dict["fwItems"];
                                fwItemsIdx = (int)dict["fwItemsIdx"];
                                
                                // Open builds a connection only when none exists, which is why
                                // GoToNextDevice and the error path close it first.
                                remote.Open(portName);
                                StartBootloader();
                                List<DeviceInfo> deviceInfo = ScanDevices();
                                // The folder's ForceUpdate flag makes every device with matching
                                // files update regardless of version.
                                AnalyseFirmwareFiles(fwItems[fwItemsIdx].FwFolderPath, ref deviceInfo, fwItems[fwItemsIdx].ForceUpdate);

                                DownloadFwToFlash(deviceInfo);

                                Log.LogMessage("Procedure", "Reset device...");
                                ResetFromBootloader();

                                progressState = FwProgressState.GoToNextDevice;
                                break;
                            }

                            case FwProgressState.GoToNextDevice:
                            {
                                fwItems = (FwItems?)dict["fwItems"];
                                fwItemsIdx = (int)dict["fwItemsIdx"];
                                // With three folders the indices are 0, 1 and 2; at index 2 the
                                // loop moves to Exit with success.
                                if (fwItemsIdx < (fwItems.Count - 1))
                                {
                                    // Closing here lets the next FirmwareUpdate open a fresh
                                    // connection.
                                    remote.Close();

                                    // The pre-increment stores the new index before the state
                                    // changes.
                                    dict["fwItemsIdx"] = ++fwItemsIdx;
                                    progressState = FwProgressState.FirmwareUpdate;
                                }
                                else
                                {
                                    dict.Add("returnCode", ERROR_SUCCESS);
                                    progressState = FwProgressState.Exit;
                                }

                                break;
                            }

                            case FwProgressState.Exit:
                            {
                                // The code was stored by the state that moved here or by the
                                // exception handler below.
                                int returnCode = (int)dict["returnCode"];
                                // An exception sends the loop back to FirmwareUpdate up to three
                                // times; the counter lives only in memory, so a restarted process
                                // gets three new attempts.
                                if (returnCode == ERROR_EXCEPTION && errorRetryCtr < ErrorRetries)
                                {
                                    Log.LogMessage("Procedure", $"Try to try it again... (errorRetryCtr={errorRetryCtr})");
                                    errorRetryCtr++;
                                    progressState = FwProgressState.FirmwareUpdate;
                                }
                                else
                                {
                                    if (returnCode == ERROR_SUCCESS)
                                    {
                                        // Success deletes the state file, so the next run starts
                                        // with a new session and a fresh folder scan.
                                        dict.RemoveBackFile();
                                        dict = null;
                                    }
                                    else if (dict.ContainsKey("fwItems"))
                                    {
                                        // Try it with ForceDoUpdate
                                        fwItems = (FwItems?)dict["fwItems"];
                                        // Marks the current folder for a forced update and stores
                                        // FirmwareUpdate as the state, so the next run repeats
                                        // this folder with every update forced.
                                        fwItemsIdx = (int)dict["fwItemsIdx"];
                                        fwItems[fwItemsIdx].ForceUpdate = true;
                                        dict["fwItems"] = fwItems;      // To make sure that ForceDoUpdate is saved into the dictionary
                                        dict["state"] = FwProgressState.FirmwareUpdate;
                                    }
                                    else
                                    {
                                        // Without a stored folder list the next run scans for
                                        // folders again.
                                        dict["state"] = FwProgressState.ScanForFirmwareFolder;
                                    }

                                    Log.LogMessage("Procedure", $"FwLoader completed with Return-Code {returnCode}");
                                    // The process ends here with the stored code, so the break
                                    // below is not reached.
                                    System.Environment.Exit(returnCode);
                                }
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Procedure", "FwLoader-Progress-Exception occurred!", ex);
                        // The exception is recorded as code -1 and the loop goes to Exit, which
                        // decides between a retry and ending.
                        dict.Add("returnCode", ERROR_EXCEPTION);
                        progressState = FwProgressState.Exit;
                        // Closed so that a retried FirmwareUpdate reopens the port.
                        remote.Close();
                    }
                    finally
                    {
                        // Stored after every pass, whether the step succeeded or failed.
                        dict["state"] = progressState;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.LogError("Procedure", "FwLoader-Exception occurred!", ex);
                // Errors outside the loop, such as one while reading the state file, are logged,
                // and the console waits for a key press before the method returns.
                Console.ReadKey();
            }
        }

        #endregion

        #region public methods

        static void Main(string[] args)
        {
            // All work, including setting the process exit code, happens in PerformFwLoading.
            PerformFwLoading(args);
        }

        #endregion

    }
}
