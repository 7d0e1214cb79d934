using System.Reflection;
using Checkbox20_CommonTypes;
using Syvetra.Tools;
using static Checkbox20_CommonTypes.CbCommon;

namespace Tests.Device;

/// <summary>
/// The inactivity standby with a Standby time of one second, the modes set as the app sets them
/// (the app's DeviceControl.ChangeStandbyMode) and keys as keep-alive.
/// </summary>
[Collection("Device")]
public class StandbyTests(DaemonRun run) : IDisposable
{
    const int KeyOkCode = 352;
    const string Brightness = "/sys/class/backlight/backlight/brightness", PowerState = "/sys/power/state";
    readonly short standbyTime = CbParameters.GetInstance().Standby.Value;

    static void SetStandbyTime(short seconds)
    {
        // The parameter's minimum is 60 s; the test lowers it.
        var standby = CbParameters.GetInstance().Standby;
        typeof(NumericPar<short>).GetProperty("MinValue")!.SetValue(standby, (short)0);
        standby.Value = seconds;
    }

    static void SetMode(StandbyMode mode) => Checkbox20.DeviceControl.ChangeStandbyMode(mode);

    static bool IsBlanked() => File.ReadAllText(Brightness).Trim() == "0";

    static bool IsSuspended() => File.ReadAllText(PowerState).Trim() == "mem";

    public void Dispose()
    {
        SetMode(StandbyMode.All);
        CbParameters.GetInstance().Standby.Value = standbyTime;
    }

    [DeviceFact]
    public void InactivityBlanksAndSuspendsAsTheModeAllowsAndKeysKeepTheDeviceAwake()
    {
        File.WriteAllText(PowerState, "freeze mem disk\n");
        SetMode(StandbyMode.Display);
        SetStandbyTime(1);

        // Display: no keep-alive blanks the display, without a suspend.
        Assert.True(DaemonRun.WaitFor(IsBlanked, 5000), "display not blanked");
        Assert.False(IsSuspended());

        // A key reveals the display; keys within the standby time keep it on.
        run.Key(KeyOkCode, 1);
        run.Key(KeyOkCode, 0);
        Assert.True(DaemonRun.WaitFor(() => !IsBlanked(), 2000), "display not revealed");
        for (int i = 0; i < 8; i++)
        {
            Thread.Sleep(300);
            run.Key(KeyOkCode, 1);
            run.Key(KeyOkCode, 0);
            Assert.False(IsBlanked());
        }

        // None keeps the device awake.
        SetMode(StandbyMode.None);
        Assert.False(DaemonRun.WaitFor(() => IsBlanked() || IsSuspended(), 2500));

        // All suspends.
        SetMode(StandbyMode.All);
        Assert.True(DaemonRun.WaitFor(IsSuspended, 5000), "no suspend");

        // After the wake-up the keys work again.
        SetMode(StandbyMode.None);
        Thread.Sleep(1500);
        while (run.Keys.TryTake(out _)) { }
        run.Key(KeyOkCode, 1);
        Assert.Equal((GpioList.KEY_OK, KeyStatus.Pressed), run.NextKey());
        run.Key(KeyOkCode, 0);
    }
}
