/*
 * Each test boots a whole device with ServiceDevice.BootToIdle and its own userData directory. It
 * changes the device's world by writing files under device.Root, the device's file system seen
 * from outside. It then waits for a UI status or view line, a shim log entry, or the run's exit
 * code. Time limits are generous because the device reacts on its own timers.
 */
using Tests.Device;
using Tests.DeviceStart;

namespace Tests.Service;

/// <summary>
/// What the started device does beside its screens: the header status, the monitoring HTTP service, power inputs,
/// the battery, the Workbench link's remote mode and standby.
/// </summary>
public class BackgroundTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets a fresh temporary userData that Dispose
    /// deletes.
    /// </summary>
    readonly string userData = Directory.CreateTempSubdirectory("userdata").FullName;

    public void Dispose() => Directory.Delete(userData, true);

    /// <summary>Both battery cells' ADC reading (70 % at boot).</summary>
    internal static void Battery(DeviceRun device, int raw)
    {
        // Both cells get the same raw reading.
        foreach (var cell in new[] { 0, 1 })
        {
            File.WriteAllText($"{device.Root}/sys/bus/iio/devices/iio:device0/in_voltage{cell}_raw", raw + "\n");
        }
    }

    [DeviceFact]
    public void HeaderStatusFollowsTheBatteryWithinSeconds()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        Battery(device, 1350);   // 3.40 V
        // WaitFor matches by prefix, so the fields after WIFI_AP_ENABLE are not checked here.
        device.WaitFor("UI status SignalsStatus  BATT_LEVEL=40  BATT_CHARGE=0  WIFI_AP_ENABLE=1", 20_000);
    }

    [DeviceFact]
    public void MonitoringServiceAnswersInfoClockParametersActionsAndAttributes()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        Assert.Equal("serial=65535,name=Feuerwehrname,", device.Http("/Info"));
        Assert.True(DateTimeOffset.TryParse(device.Http("/RTC"), System.Globalization.CultureInfo.InvariantCulture, out var clock));
        // The device clock is only required to lie within one minute of the test host's clock.
        Assert.InRange(clock, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddMinutes(1));
        Assert.Contains("MinimalNumberOfMember+2#", device.Http("/Parameter"));
        Assert.Equal("actions=[],", device.Http("/Actions?index=0"));
        Assert.Equal("opAttr=[],troopAttr=[],", device.Http("/Attributes"));
    }

    [DeviceFact]
    public void PowerInputEventShowsExternalPowerInTheHeader()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        // A new input device appears under the device root, with the name the daemon looks for.
        Directory.CreateDirectory($"{device.Root}/sys/class/input/event7/device");
        File.WriteAllText($"{device.Root}/sys/class/input/event7/device/name", "gpio-power-ins\n");
        device.Sh("mkfifo /dev/input/event7");
        // opening blocks until the daemon reads the device
        var open = Task.Run(() => new FileStream($"{device.Root}/dev/input/event7", FileMode.Open, FileAccess.Write));
        Assert.True(open.Wait(10_000), "the daemon does not read gpio-power-ins");
        // Disposing the writer closes the FIFO after the single event is written.
        using (var input = open.Result)
        {
            // On a 64-bit process each input_event is 24 bytes (16-byte time, then type at 16,
            // code at 18, value at 20); the second 24 zero bytes are the EV_SYN marker.
            var ev = new byte[48];   // struct input_event: EV_KEY AUX (30) on, then EV_SYN
            BitConverter.GetBytes((ushort)1).CopyTo(ev, 16);
            BitConverter.GetBytes((ushort)30).CopyTo(ev, 18);
            BitConverter.GetBytes(1).CopyTo(ev, 20);
            input.Write(ev);
        }
        device.WaitFor("UI status SignalsStatus  BATT_LEVEL=70  BATT_CHARGE=0  WIFI_AP_ENABLE=1  WIFI_METRIC=Unknown  SHOW_BT_SYMBOL=0  SHOW_CONNECT_SYMBOL=0  PWR_SUPPLIED=1", 20_000);
    }

    [DeviceFact]
    public void LowBatteryWarnsAndSpeaksThenAnEmptyBatteryPowersOff()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        // With a connected speaker, the header shows SHOW_BT_SYMBOL=1, and the warning prompt has
        // a Bluetooth target whose address appears in the aplay command.
        device.ConnectSpeaker("00:11:22:33:44:55");
        Battery(device, 1230);   // 3.10 V, 10 %
        device.WaitFor("UI status SignalsStatus  BATT_LEVEL=10  BATT_CHARGE=0  WIFI_AP_ENABLE=1  WIFI_METRIC=Unknown  SHOW_BT_SYMBOL=1  SHOW_CONNECT_SYMBOL=0  PWR_SUPPLIED=0  SHOW_BATT_WARN=1", 20_000);
        ServiceDevice.Until(() => device.Shims().Contains("aplay -D bluealsa:DEV=00:11:22:33:44:55,PROFILE=a2dp /opt/Checkbox20/audio/Batteriespannung-zu-niedrig-Achtung-Batteriespannung-zu-niedrig.wav"),
            "low-battery prompt", device);
        Battery(device, 1100);   // below 3.0 V
        // An empty battery ends the run with 191, whereas a reboot ends it with 190.
        Assert.Equal(191, device.WaitForExit());
    }

    [DeviceFact]
    public void RemoteModeWhileTheWorkbenchIsConnectedEndsWithCancelAndReloadsTheParameters()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        using var workbench = device.Start("python3", DeviceRun.RepoRoot() + "/tests/Service/workbench.py");
        // The Workbench script reports "plugged" before it accepts requests. Each reply echoes the
        // request id in hex: 36 becomes 24, 10 becomes 0A.
        Assert.Equal("plugged", workbench.StandardOutput.ReadLine());
        workbench.StandardInput.WriteLine("36");   // Connect
        Assert.StartsWith("reply 24;", workbench.StandardOutput.ReadLine());
        device.WaitFor("UI view RemoteView", 20_000);
        workbench.StandardInput.WriteLine("10 FNAME=Wache Nord,");   // SetFName
        Assert.StartsWith("reply 0A;", workbench.StandardOutput.ReadLine());
        device.Keys("cancel");
        // After cancel, the idle view shows the name that was set during remote mode, which proves
        // the parameters were reloaded.
        device.WaitFor("UI view Idle  FFNAME=Wache Nord");
        workbench.StandardInput.Close();
        workbench.WaitForExit();
    }

    [DeviceFact]
    public void IdleDeviceBlanksAndSleepsAfterTheStandbyTime()
    {
        // The parameter file is in place before boot, so the device starts with a 60 s standby
        // time.
        Directory.CreateDirectory(Path.Combine(userData, "rtdata"));
        File.WriteAllText(Path.Combine(userData, "rtdata", "parameter"),
            "<CbParameters><Standby><Value>60</Value><ParId>99</ParId></Standby></CbParameters>");   // the shortest standby time
        using var device = ServiceDevice.BootToIdle(userData, "");   // without "nosleep"
        // Suspend shows up as "mem" written to the device's /sys/power/state.
        ServiceDevice.Until(() => device.ReadFile("/sys/power/state").Trim() == "mem", "suspend", device, 90_000);
        // Single fails the test unless exactly one device log file exists.
        string Log() => File.ReadAllText(Directory.GetFiles(Path.Combine(userData, "logs"), "*-device-*").Single());
        Assert.Contains("Standby: suspend", Log());
        ServiceDevice.Until(() => Log().Contains("Standby: woken up"), "wake-up", device);   // the sandbox's suspend returns at once
    }
}
