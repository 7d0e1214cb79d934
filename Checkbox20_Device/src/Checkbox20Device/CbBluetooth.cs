/*
 * Controls Bluetooth by running command-line tools through Bash and searching their text output
 * for fixed phrases. connmanctl switches the radio on and off, bluetoothctl scans, lists, pairs,
 * trusts, connects and removes devices, and aplay plays a WAV file over BlueALSA. Most operations
 * return "Success" or "Error" strings. Pairing data is copied to a backup folder after each
 * successful Pair or Remove. Init copies it back and restarts the daemon. A static cache remembers
 * the device that GetConnectedDevice last managed to connect, and PlayAudioFile plays through that
 * device.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

using Checkbox20_CommonTypes;

using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20Device;

internal class CbBluetooth
{
    private const string BluetoothConfigFolder = "/var/lib/bluetooth";
    /// <summary>
    /// Pair and Remove copy pairing data here after they succeed, and Init copies it back.
    /// </summary>
    private const string BluetoothConfigBackupFolder = "/mnt/userdata/bluetooth";

    /// <summary>
    /// Only Scan uses this value, as the 5000 ms it waits for bluetoothctl to exit before killing
    /// it.
    /// </summary>
    private const int BluetoothDaemonRestartTimeout = 5_000;

    #region Singleton

    private static CbBluetooth _instance;

    public static CbBluetooth GetInstance()
    {
        if (_instance == null)
        {
            _instance = new CbBluetooth();
        }

        return _instance;
    }

    #endregion Singleton

    /// <summary>
    /// This static field is shared by all callers. GetConnectedDevice fills it and reuses it, and
    /// clears it when reconnecting fails.
    /// </summary>
    private static CbBluetoothDevice? _connectedDevice;

    /// <summary>
    /// The value must be six hex pairs joined by colons. For example, "aa:BB:01:23:45:67" passes
    /// and "AA-BB-01-23-45-67" fails, so only hex digits and colons reach the bluetoothctl commands
    /// built from it.
    /// </summary>
    private static bool IsValidMac(string mac)
    {
        return !string.IsNullOrEmpty(mac)
               && Regex.IsMatch(mac, "^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$");
    }

    private void SaveConfig()
    {
        // Save paired devices config
        DirectoryCopy(BluetoothConfigFolder, BluetoothConfigBackupFolder, true);
    }

    private void RestoreConfig()
    {
        // Restore paired devices config
        if (Directory.Exists(BluetoothConfigBackupFolder))
        {
            DirectoryCopy(BluetoothConfigBackupFolder, BluetoothConfigFolder, true);
        }
    }

    private static void RestartBluetoothDaemon()
    {
        // We need to restart bluetooth to load saved paired devices
        Bash("systemctl restart bluetooth");
        
        // The fixed 3 s pause lets the restarted daemon come up before Init returns and other
        // bluetoothctl commands run.
        Thread.Sleep(3_000);
    }

    /// <summary>
    /// Both phrases count as success, so enabling a radio that is already on returns true. Disable
    /// follows the same pattern.
    /// </summary>
    public bool Enable()
    {
        var res = Bash("connmanctl enable bluetooth");

        return res.Contains("Already enabled") || res.Contains("Enabled bluetooth");
    }

    public bool Disable()
    {
        var res = Bash("connmanctl disable bluetooth");

        return res.Contains("Already disabled") || res.Contains("Disabled bluetooth");
    }

    /// <summary>
    /// Starts an interactive bluetoothctl with standard input redirected and types scan on.
    /// Scanning then runs for the 10 s sleep.
    /// </summary>
    public void Scan()
    {
        Process p = null;

        try
        {
            p = new Process
                {
                    StartInfo = new ProcessStartInfo
                                {
                                    FileName = "bluetoothctl",
                                    Arguments = string.Empty,
                                    RedirectStandardInput = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                }
                };

            p.Start();
            
            p.StandardInput.WriteLine("scan on");
            Thread.Sleep(10_000);
        }
        finally
        {
            if (p != null)
            {
                try
                {
                    p.StandardInput.WriteLine("scan off");
                    // After scan off, closing standard input ends bluetoothctl's input. If it is
                    // still running after 5000 ms it is killed, and the process is disposed in
                    // every case.
                    p.StandardInput.Close();

                    if (!p.WaitForExit(BluetoothDaemonRestartTimeout))
                    {
                        p.Kill();
                    }
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Runs two passes, paired devices first and then all known devices. Each device found costs an
    /// extra bluetoothctl info call.
    /// </summary>
    public List<CbBluetoothDevice> GetDeviceList()
    {
        List<CbBluetoothDevice> res = [];

        // The loop starts at GetPaired and moves to GetNotPaired and then Finished, so each
        // listing command runs once, in that order.
        GetDeviceState state = GetDeviceState.GetPaired;

        while (state != GetDeviceState.Finished)
        {
            var devicesRaw = string.Empty;

            switch (state)
            {
                case GetDeviceState.GetNotPaired:
                    devicesRaw = Bash("bluetoothctl devices");
                    state = GetDeviceState.Finished;
                    break;

                case GetDeviceState.GetPaired:
                    devicesRaw =  Bash("bluetoothctl paired-devices");
                    state = GetDeviceState.GetNotPaired;
                    break;
            }

            // Remove new line feed
            // Split by space
            // Skip device id
            // Return object list

            // Format of output is Device MAC Name Name...
            foreach (var line in devicesRaw.Split('\n'))
            {
                // A line such as "Device 00:11:22:33:44:55 Living Room" splits into parts whose
                // third element, "Living", becomes the name. Empty lines and lines with fewer than
                // three parts are skipped.
                var parts = line.Split(' ');

                // Some data instead of empty list
                // Get device info
                if (parts.Length >= 3 && parts[0].ToUpper().Contains("DEVICE"))
                {
                    string mac = parts[1].Trim();

                    var info = Bash($"bluetoothctl info {mac}");

                    // A device is marked paired unless the info output contains "Paired: no", and
                    // connected unless it contains "Connected: no". Info output without those
                    // lines therefore marks the device as both.
                    CbBluetoothDevice d = new CbBluetoothDevice(
                            /*name*/  parts[2].Trim(),
                            /*mac*/ mac,
                            /*isPaired*/ !info.Contains("Paired: no"),
                            /*isConnected*/ !info.Contains("Connected: no"));

                    // A MAC already added from the paired pass is skipped in the second pass, so
                    // each device appears once and paired devices come first.
                    if (!res.Any(d => d.MAC == mac))
                    {
                        res.Add(d);
                    }
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Pair, trust and connect run in that order. The first step whose output lacks its success
    /// phrase returns "Error" and skips the later steps.
    /// </summary>
    public string Pair(string mac)
    {
        if (!IsValidMac(mac))
        {
            return "Error";
        }

        var resPair = Bash($"bluetoothctl pair {mac}");

        if (!resPair.Contains("Pairing successful"))
        {
            return "Error";
        }

        var resTrust = Bash($"bluetoothctl trust {mac}");

        if (!resTrust.Contains("trust succeeded"))
        {
            return "Error";
        }

        var resConnect =  Bash($"bluetoothctl connect {mac}");

        if (!resConnect.Contains("Connection successful"))
        {
            return "Error";
        }
        
        // Only a complete pairing is backed up, so Init can restore it after a restart.
        SaveConfig();
        return "Success";
    }

    public string Remove(string mac)
    {
        if (!IsValidMac(mac))
        {
            return "Error";
        }

        var resRemove = Bash($"bluetoothctl remove {mac}");

        if (!resRemove.Contains("Device has been removed"))
        {
            return "Error";
        }

        SaveConfig();
        return "Success";
    }

    public bool IsConnected(string mac)
    {
        if (!IsValidMac(mac))
        {
            return false;
        }

        var res = Bash($"bluetoothctl info {mac}");

        return res.Contains("Connected: yes");
    }

    public bool IsConnected(CbBluetoothDevice? device)
    {
        if (device is null)
        {
            return false;
        }

        return IsConnected(device.MAC);
    }

    /// <summary>
    /// Returns the cached device if it is connected, or if one reconnect attempt succeeds. With no
    /// cached device, it tries the listed devices in order. When nothing connects it returns null
    /// and clears the cache, so the next call searches the list again.
    /// </summary>
    public CbBluetoothDevice? GetConnectedDevice()
    {
        // Try to connect paired device from list
        if (_connectedDevice is null)
        {
            var devices = GetDeviceList();

            // The first device that connects is cached and returned. If none connects, the cache
            // stays null: IsConnected(null) returns false, Connect(null) returns "Error", and the
            // method falls through to return null.
            foreach (var device in devices)
            {
                if (Connect(device) == "Success")
                {
                    _connectedDevice = device;

                    return _connectedDevice;
                }
            }
        }

        // It is already connected
        if (IsConnected(_connectedDevice))
        {
            return _connectedDevice;
        }

        // Try to connect it again
        Connect(_connectedDevice);

        // One reconnect attempt is made. If the device is still not connected, the cache is
        // dropped.
        if (IsConnected(_connectedDevice))
        {
            return _connectedDevice;
        }

        // Unable to connect Bluetooth speaker device. All attempts to connect it have failed.
        _connectedDevice = null;
        return _connectedDevice;
    }

    public string Connect(string mac)
    {
        if (!IsValidMac(mac))
        {
            return "Error";
        }

        var res = Bash($"bluetoothctl connect {mac}");
        
        if (!res.Contains("Connection successful"))
        {
            return "Error";
        }

        return "Success";
    }

    public string Connect(CbBluetoothDevice? device)
    {
        if (device is null)
        {
            return "Error";
        }

        return Connect(device.MAC);
    }

    /// <summary>
    /// No MAC is passed, and success depends on the exact phrase "Successful disconnected"
    /// appearing in the output.
    /// </summary>
    public string Disconnect()
    {
        var res = Bash("bluetoothctl disconnect");
        
        if (!res.Contains("Successful disconnected"))
        {
            return "Error";
        }

        return "Success";
    }

    public void PlayAudioFile(string filename)
    {
        var device = GetConnectedDevice();

        if (device == null)
        {
            CbLogger.Info(typeof(CbBluetooth),
                          $"Cannot play audio file. No device connected!");
            return;
        }

        // The file name is placed inside single quotes in the shell command, so a quote in it
        // would end the quoted path early. A name such as "beep" plays
        // /opt/Checkbox20/audio/beep.wav on the cached device's MAC with the a2dp profile.
        if (filename != null && filename.Contains('\''))
        {
            CbLogger.Info(typeof(CbBluetooth),
                          "Cannot play audio file. Invalid file name!");
            return;
        }

        // Play file on the connected device via BlueALSA
        Bash($"aplay -D bluealsa:DEV={device.MAC},PROFILE=a2dp '/opt/Checkbox20/audio/{filename}.wav'", false);
    }
    
    /// <summary>
    /// The order matters: the backup has to be in place before the restart so the daemon starts
    /// with the restored pairings.
    /// </summary>
    public void Init()
    {
        // Restore previously saved config (if any)
        RestoreConfig();

        // Restart daemon to initialize bluetooth with latest config
        RestartBluetoothDaemon();
    }

    /// <summary>
    /// These are the states of GetDeviceList's loop, which begins at GetPaired even though
    /// GetNotPaired is declared first.
    /// </summary>
    private enum GetDeviceState
    {
        GetNotPaired,
        GetPaired,
        Finished
    }
}
