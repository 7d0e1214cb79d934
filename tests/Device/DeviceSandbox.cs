using System.Collections.Concurrent;
using System.Diagnostics;
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Checkbox20Device;
using System.Net.NetworkInformation;

namespace Tests.Device;

/// <summary>
/// A test that drives the device daemon's classes; it touches the device's paths and so runs only
/// inside stubs/device/sandbox.sh.
/// </summary>
public sealed class DeviceFactAttribute : FactAttribute
{
    public DeviceFactAttribute()
    {
        if (Environment.GetEnvironmentVariable("DEVICE_SANDBOX") == null)
        {
            Skip = "runs only inside stubs/device/sandbox.sh";
        }
    }
}

/// <summary>A theory that, as DeviceFact, runs only inside stubs/device/sandbox.sh.</summary>
public sealed class DeviceTheoryAttribute : TheoryAttribute
{
    public DeviceTheoryAttribute() => Skip = new DeviceFactAttribute().Skip;
}

/// <summary>
/// The daemon's classes block pool threads while they wait. In
/// the test process they share one thread pool with the app's timers, so it starts with enough
/// threads for both.
/// </summary>
static class ThreadPoolSetup
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(64, 64);
}

[CollectionDefinition("Device", DisableParallelization = true)]
public class DeviceCollection : ICollectionFixture<DaemonRun>
{
}

/// <summary>
/// The daemon's parts started in this process as Program starts them (keyboard, power inputs,
/// app link on 5557), the board's input devices gpio-keys and gpio-power-ins as FIFOs and the
/// app's key listener (002 KeyboardControl, 5558).
/// </summary>
public sealed class DaemonRun
{
    const string KeysEvent = "event90", PowerInsEvent = "event91";
    const int EvKey = 1;
    readonly Dictionary<string, FileStream> inputWriters = new();
    public readonly BlockingCollection<(CbCommon.GpioList Key, CbCommon.KeyStatus Status)> Keys = new();

    public DaemonRun()
    {
        if (Environment.GetEnvironmentVariable("DEVICE_SANDBOX") == null) return;
        AddInputDevice(KeysEvent, "gpio-keys");
        AddInputDevice(PowerInsEvent, "gpio-power-ins");
        // On the board actual_brightness follows brightness.
        File.Delete("/sys/class/backlight/backlight/actual_brightness");
        File.CreateSymbolicLink("/sys/class/backlight/backlight/actual_brightness", "brightness");
        var appKeyboard = new Checkbox20.KeyboardControl();
        appKeyboard.KeyStatusChanged += (_, e) => Keys.Add((e.Key, e.Status));
        appKeyboard.Init();
        Assert.True(WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(l => l.Port == CbCommon.PortAppKeyboardListener), 5000), "app key listener not started");

        KeyboardControl.GetInstance().Init(false);
        Checkbox20Device.PowerIns.Instance = new PowerIns(false);
        CbBattery.GetInstance().StartMonitoring();
        Assert.True(WaitFor(() => CbBattery.GetInstance().GetBatteryLevel() == 70, 5000), "battery not measured");
        _ = CbRemoteApp.Instance;
    }

    static void AddInputDevice(string eventName, string name)
    {
        Directory.CreateDirectory($"/sys/class/input/{eventName}/device");
        File.WriteAllText($"/sys/class/input/{eventName}/device/name", name + "\n");
        Process.Start("mkfifo", $"/dev/input/{eventName}").WaitForExit();
    }

    /// <summary>
    /// One EV_KEY event and its sync marker as the kernel writes struct input_event.
    /// </summary>
    void Input(string eventName, int code, int value)
    {
        if (!inputWriters.TryGetValue(eventName, out var writer))
        {
            // Opening blocks until the daemon opens the device for reading.
            var open = Task.Run(() => new FileStream($"/dev/input/{eventName}", FileMode.Open, FileAccess.Write));
            Assert.True(open.Wait(5000), $"nothing reads /dev/input/{eventName}");
            inputWriters[eventName] = writer = open.Result;
        }
        int timeSize = 2 * IntPtr.Size;
        var ev = new byte[2 * (timeSize + 8)];
        BitConverter.GetBytes((ushort)EvKey).CopyTo(ev, timeSize);
        BitConverter.GetBytes((ushort)code).CopyTo(ev, timeSize + 2);
        BitConverter.GetBytes(value).CopyTo(ev, timeSize + 4);
        writer.Write(ev);
        writer.Flush();
    }

    public void Key(int code, int value) => Input(KeysEvent, code, value);

    /// <summary>
    /// The next key as the app's KeyboardControl reports it.
    /// </summary>
    public (CbCommon.GpioList Key, CbCommon.KeyStatus Status) NextKey(int timeoutMs = 3000)
    {
        Assert.True(Keys.TryTake(out var key, timeoutMs), "no key arrived at the app");
        return key;
    }

    public static bool WaitFor(Func<bool> condition, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
