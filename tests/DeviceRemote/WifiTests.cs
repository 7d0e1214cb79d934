using System.Diagnostics;
using Checkbox20Device;
using Syvetra.Tools;
using static Checkbox20_CommonTypes.CbCommon;
using static Tests.DeviceRemote.RemoteDevice;

namespace Tests.DeviceRemote;

/// <summary>
/// The daemon's Wi-Fi client (CbWifi) on the wpa_supplicant stand-in, driven as the Workbench and
/// the app drive it.
/// </summary>
[Collection("RemoteDevice")]
public class WifiTests
{
    // Checkbox20Comm.ReqId
    private const byte GetWifiDevices = 17, ConnectWifiDevice = 18, DisconnectWifiDevice = 20, ForgetWifi = 21,
        EnableWifi = 41, DisableWifi = 42;

    private readonly RemoteDevice _device;

    public WifiTests(RemoteDevice device)
    {
        _device = device;
        // xUnit runs this for every test. Each test therefore starts with Wi-Fi enabled, even
        // after a test that disabled it.
        _device.Send(EnableWifi);
    }

    private TTKeyValueStr Network(string ssid)
    {
        // Single throws when the SSID is missing from the list or appears twice.
        return _device.Send(GetWifiDevices, attempts: 1)["DEVICES"].Array.Single(d => (string)d["SSID"] == ssid);
    }

    [Tests.Device.DeviceFact]
    public void Connect_ConnectedAndReported_Disconnect_Forget()
    {
        Assert.Equal(new[] { "Feuerwache", "Geraetehaus-Gast", "Nachbar-WLAN" },
            _device.Send(GetWifiDevices, attempts: 1)["DEVICES"].Array.Select(d => (string)d["SSID"]));
        Assert.Equal("-45", (string)Network("Feuerwache")["SIGNAL"]);

        // A wrong password fails and leaves the network unknown.
        Assert.Equal("Error", (string)_device.Send(ConnectWifiDevice, Kv("SSID", "Feuerwache", "PASS", "falsch123"), 15000)["RESULT"]);
        Assert.Equal(0, (int)Network("Feuerwache")["KNOWN"]);

        Assert.Equal("Success", (string)_device.Send(ConnectWifiDevice, Kv("SSID", "Feuerwache", "PASS", "florian112"), 15000)["RESULT"]);
        Assert.Equal(new[] { 1, 1 }, new[] { (int)Network("Feuerwache")["CONNECTED"], (int)Network("Feuerwache")["KNOWN"] });
        Assert.StartsWith("ssid=Feuerwache\nip_address=", CbWifi.GetInstance().GetConnectionInfo());
        // The connection to Feuerwache, listed at -45, rates as Best.
        Assert.Equal(WifiMetric.Best, CbWifi.GetInstance().GetActualWifiSignalMetric());

        Assert.Equal("Success", (string)_device.Send(DisconnectWifiDevice, Kv("SSID", "Feuerwache"))["RESULT"]);
        Assert.Equal(WifiMetric.Unknown, CbWifi.GetInstance().GetActualWifiSignalMetric());
        Assert.Equal("Success", (string)_device.Send(ForgetWifi, Kv("SSID", "Feuerwache"))["RESULT"]);
        Assert.Equal(0, (int)Network("Feuerwache")["KNOWN"]);
        // Forgetting a network that is no longer known is an error.
        Assert.Equal("Error", (string)_device.Send(ForgetWifi, Kv("SSID", "Feuerwache"))["RESULT"]);
    }

    [Tests.Device.DeviceFact]
    public void Connect_UnknownSsid_Error()
    {
        Assert.Equal("Error", (string)_device.Send(ConnectWifiDevice, Kv("SSID", "Nirgendwo", "PASS", "irgendwas"), 15000)["RESULT"]);
        Assert.Equal("Error", (string)_device.Send(DisconnectWifiDevice, Kv("SSID", "Nirgendwo"))["RESULT"]);
    }

    [Tests.Device.DeviceFact]
    public void Disable_InterfaceDown_KnownNetworksKept()
    {
        // This leaves a known network behind, so the test can check that disabling keeps it.
        _device.Send(ConnectWifiDevice, Kv("SSID", "Geraetehaus-Gast", "PASS", ""), 15000);

        _device.Send(DisableWifi);

        Assert.Empty(_device.Send(GetWifiDevices, attempts: 1)["DEVICES"].Array);
        Assert.Equal(WifiMetric.Disabled, CbWifi.GetInstance().GetActualWifiSignalMetric());
        // dbus-send exits non-zero when the supplicant answers with an error, which shows that
        // wlan0 is no longer registered.
        var getInterface = Process.Start("dbus-send", "--system --print-reply --dest=fi.w1.wpa_supplicant1 /fi/w1/wpa_supplicant1 fi.w1.wpa_supplicant1.GetInterface string:wlan0");
        getInterface.WaitForExit();
        Assert.NotEqual(0, getInterface.ExitCode);

        _device.Send(EnableWifi);
        Assert.Equal(1, (int)Network("Geraetehaus-Gast")["KNOWN"]);
        // The network is forgotten here so that other tests find it unknown.
        _device.Send(ForgetWifi, Kv("SSID", "Geraetehaus-Gast"));
    }
}
