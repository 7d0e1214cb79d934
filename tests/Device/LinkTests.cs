/*
 * One DaemonRun fixture, shared across the "Device" collection and started once in this process,
 * serves every test here. Each test drives the daemon through a sandbox path (the gpio-keys FIFO,
 * a GPIO value file, the buzzer GPIO) or a DeviceControl request, then checks what the app side
 * sees.
 */
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using static Checkbox20_CommonTypes.CbCommon;

namespace Tests.Device;

/// <summary>
/// The daemon's links to the app: keys on 5558, device control on 5557
/// (requests sent by the app's DeviceControl).
/// </summary>
[Collection("Device")]
public class LinkTests(DaemonRun run)
{
    const int KeyUpCode = 103;

    [DeviceFact]
    public void KeyOnGpioKeysArrivesAtTheAppAsPressedThenReleased()
    {
        // The shared Keys queue can still hold keys from earlier tests, and NextKey would return
        // those first.
        while (run.Keys.TryTake(out _)) { }
        run.Key(KeyUpCode, 1);
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Pressed), run.NextKey());
        run.Key(KeyUpCode, 0);
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Released), run.NextKey());
        // Each release is followed by a third report, Initial, so one press and release yields
        // three keys at the app.
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Initial), run.NextKey());
    }

    [DeviceFact]
    public void DeviceControlRequestsAreAnswered()
    {
        // The value is written into the sandbox's sysfs file for KEY_OK's GPIO number and read
        // back by the app through the daemon.
        File.WriteAllText($"/sys/class/gpio/gpio{(int)GpioList.KEY_OK}/value", "1");
        Assert.Equal(GpioStatus.HIGH, Checkbox20.DeviceControl.GetGpioValue(GpioList.KEY_OK));
        File.WriteAllText($"/sys/class/gpio/gpio{(int)GpioList.KEY_OK}/value", "0");
        Assert.Equal(GpioStatus.LOW, Checkbox20.DeviceControl.GetGpioValue(GpioList.KEY_OK));

        // The sandbox's ADC values: 3.70 V at 25 °C.
        CbBattery.GetInstance().MeasureBatteryLevel();
        // The fresh measurement above keeps the answer from resting on an earlier reading.
        Assert.Equal(70, Checkbox20.DeviceControl.GetBatteryLevel());
    }

    [DeviceFact]
    public void DangerAlarmSoundsBesideTheInactivityAlarm()
    {
        // The danger alarm sounds 250 ms tones, the inactivity alarm 100 ms tones.
        static int LongestTone(int ms)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // on holds the start time of the current high phase, or -1 when low; a tone still high
            // when sampling stops is not counted.
            long on = -1, longest = 0;
            while (watch.ElapsedMilliseconds < ms)
            {
                bool high = File.ReadAllText($"/sys/class/gpio/gpio{(int)GpioList.BuzzerEnable}/value").Trim() == "1";
                if (high && on < 0) on = watch.ElapsedMilliseconds;
                if (!high && on >= 0) { longest = Math.Max(longest, watch.ElapsedMilliseconds - on); on = -1; }
                Thread.Sleep(10);
            }
            return (int)longest;
        }

        Checkbox20.DeviceControl.EnableInactivityAlarm();
        Thread.Sleep(500);
        Checkbox20.DeviceControl.EnableAlarmSignal();
        try
        {
            // The 200 to 1000 ms range accepts 250 ms tones and rejects 100 ms ones, so the danger
            // alarm must stay audible alongside the inactivity alarm.
            Assert.InRange(LongestTone(3000), 200, 1000);
            Checkbox20.DeviceControl.DisableInactivityAlarm();
            Assert.InRange(LongestTone(2000), 200, 1000);
        }
        finally
        {
            // Both alarms are switched off even on failure, so the buzzer does not keep sounding
            // into other tests on the shared daemon.
            Checkbox20.DeviceControl.DisableInactivityAlarm();
            Checkbox20.DeviceControl.DisableAlarmSignal();
        }
    }

    [DeviceFact]
    public void BashReturnsAllOutputLinesAlsoAfterABlankLine()
    {
        // The expected string keeps blank lines and puts the stderr lines after the stdout lines.
        Assert.Equal("a\n\nb\ne\n\nf\n", CbCommon.Bash("printf 'a\\n\\nb\\n'; printf 'e\\n\\nf\\n' >&2"));
    }
}
