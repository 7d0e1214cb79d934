using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Syvetra.Tools;
using static Checkbox20_CommonTypes.CbCommon;

namespace Tests.Device;

/// <summary>
/// The daemon's links to the app: keys on 5558, power inputs on 5561, device control on 5557.
/// </summary>
[Collection("Device")]
public class LinkTests(DaemonRun run)
{
    const int KeyUpCode = 103, AuxCode = 30;

    [DeviceFact]
    public void KeyOnGpioKeysArrivesAtTheAppAsPressedThenReleased()
    {
        while (run.Keys.TryTake(out _)) { }
        run.Key(KeyUpCode, 1);
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Pressed), run.NextKey());
        run.Key(KeyUpCode, 0);
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Released), run.NextKey());
        Assert.Equal((GpioList.KEY_UP, KeyStatus.Initial), run.NextKey());
    }

    [DeviceFact]
    public void AuxPowerInputArrivesAtTheAppAndInThePowerSupplyState()
    {
        while (run.PowerIns.TryTake(out _)) { }
        run.PowerIn(AuxCode, 1);
        Assert.True(run.PowerIns.TryTake(out var data, 3000), "no power-input message");
        var tts = new TTKeyValueStr(';', '=');
        tts.FromString(data);
        Assert.Equal(PowerInLines.AuxIn, (PowerInLines)tts["line"].ToInt());
        Assert.Equal(1, tts["state"].ToInt());

        var state = DaemonRun.Request(REQ_DeviceControl.GetPowerSupplyState);
        Assert.Equal((0, 0, 1), (state["usbIn"].ToInt(), state["wpsIn"].ToInt(), state["auxIn"].ToInt()));

        run.PowerIn(AuxCode, 0);
        Assert.True(run.PowerIns.TryTake(out data, 3000), "no power-input message");
        Assert.Equal(0, DaemonRun.Request(REQ_DeviceControl.GetPowerSupplyState)["auxIn"].ToInt());
    }

    [DeviceFact]
    public void DeviceControlRequestsAreAnswered()
    {
        File.WriteAllText($"/sys/class/gpio/gpio{(int)GpioList.KEY_OK}/value", "1");
        var io = new TTKeyValueStr { { "ioNr", ((int)GpioList.KEY_OK).ToString() } };
        Assert.Equal(GpioStatus.HIGH.ToString(), (string)DaemonRun.Request(REQ_DeviceControl.GetIoValue, io)["data"]);
        File.WriteAllText($"/sys/class/gpio/gpio{(int)GpioList.KEY_OK}/value", "0");
        Assert.Equal(GpioStatus.LOW.ToString(), (string)DaemonRun.Request(REQ_DeviceControl.GetIoValue, io)["data"]);

        // The sandbox's ADC values: 3.70 V at 25 °C.
        CbBattery.GetInstance().MeasureBatteryLevel();
        Assert.Equal("70", (string)DaemonRun.Request(REQ_DeviceControl.GetBatteryLevel)["data"]);
    }
}
