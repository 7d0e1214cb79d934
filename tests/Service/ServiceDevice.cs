using System.Diagnostics;
using Tests.DeviceStart;

namespace Tests.Service;

/// <summary>
/// The started device (DeviceStart.DeviceRun) as the service tests drive it: past the EULA into Idle, commands inside
/// the device (its mount and network namespaces), its files and its machine-command log.
/// </summary>
static class ServiceDevice
{
    /// <summary>Boots with the location set and accepts the EULA.</summary>
    public static DeviceRun BootToIdle(string userData, string args = "nosleep")
    {
        Directory.CreateDirectory(Path.Combine(userData, "rtdata"));
        File.WriteAllText(Path.Combine(userData, "rtdata", "location.set"), "");
        var device = new DeviceRun(userData, null, args);
        device.WaitFor("UI view EulaView");
        device.Keys("ok");
        device.WaitFor("UI view Idle");
        return device;
    }

    /// <summary>From Idle into the service menu, then down to its entry and in.</summary>
    public static void OpenSettingsEntry(this DeviceRun device, int entry)
    {
        device.Keys("ok");
        device.WaitFor("UI view Settings  SELECTED=0");
        for (int i = 0; i < entry; i++)
        {
            device.Keys("down");
            device.WaitFor($"UI view Settings  SELECTED={i + 1}");
        }
        device.Keys("ok");
    }

    static int Pid(this DeviceRun device) => int.Parse(device.Root.Split('/')[2]);

    /// <summary>A shell command inside the device; its output.</summary>
    public static string Sh(this DeviceRun device, string command)
    {
        using var p = device.Start("sh", "-c", command);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>A process inside the device with stdin and stdout at hand (the caller ends it).</summary>
    public static Process Start(this DeviceRun device, params string[] command)
    {
        var psi = new ProcessStartInfo("nsenter") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-t", device.Pid().ToString(), "-m", "-n" }.Concat(command))
        {
            psi.ArgumentList.Add(a);
        }
        return Process.Start(psi);
    }

    /// <summary>GET from the app's monitoring service.</summary>
    public static string Http(this DeviceRun device, string path) =>
        device.Sh($"curl -s --max-time 10 'http://127.0.0.1:5560{path}'");

    public static string ReadFile(this DeviceRun device, string path) =>
        File.Exists(device.Root + path) ? File.ReadAllText(device.Root + path) : "";

    /// <summary>The screen as the UI stand-in keeps it, one key=value a line.</summary>
    public static string Screen(this DeviceRun device) => device.ReadFile("/run/device-sandbox/ui/screen");

    public static string Shims(this DeviceRun device) => device.ReadFile("/run/device-sandbox/shims.log");

    /// <summary>A USB stick with the given files (name, content) in the device's port (stubs/device/usbstick).</summary>
    public static void PlugStick(this DeviceRun device, params (string Name, byte[] Content)[] files)
    {
        string dir = device.Root + "/tmp/stick";
        Directory.CreateDirectory(dir);
        foreach (var (name, content) in files)
        {
            File.WriteAllBytes(Path.Combine(dir, name), content);
        }
        device.Sh($"{DeviceRun.RepoRoot()}/stubs/device/usbstick plug /tmp/stick");
    }

    /// <summary>A Bluetooth speaker paired and connected (state of the bluetoothctl stand-in).</summary>
    public static void ConnectSpeaker(this DeviceRun device, string mac)
    {
        string state = device.Root + "/run/device-sandbox/state/";
        File.WriteAllText(state + "bt.devices", $"{mac} Speaker\n");
        File.WriteAllText(state + "bt.paired", mac + "\n");
        File.WriteAllText(state + "bt.connected", mac + "\n");
    }

    /// <summary>
    /// Presses a key until its effect is seen. The service views that refresh themselves (display, Wi-Fi, firmware
    /// update) can replace a key press by their refresh, as on the device, where the user presses again.
    /// </summary>
    public static void Press(this DeviceRun device, string key, Func<bool> seen, string what)
    {
        for (int i = 0; i < 3; i++)
        {
            device.Keys(key);
            if (Tests.Device.DaemonRun.WaitFor(seen, 5_000))
            {
                return;
            }
        }
        Assert.Fail($"{what} not seen after pressing {key} three times; output:\n{device.Output}");
    }

    public static void Until(Func<bool> condition, string what, DeviceRun device, int timeoutMs = 20_000)
    {
        if (!Tests.Device.DaemonRun.WaitFor(condition, timeoutMs))
        {
            Assert.Fail($"{what} not seen within {timeoutMs} ms; output:\n{device.Output}");
        }
    }
}
