/*
 * Each test boots a fresh device on its own temporary user-data directory, brings it past the EULA
 * to Idle, opens one service-menu entry by its index and drives it with keys. Results are read
 * from several places: the UI telegram lines in the device output, the screen file, the shim log,
 * sysfs and other files inside the device's root, and the parameter and country files on the host
 * side of the user-data directory. Tests that end in a power action check the exit code, 190 after
 * a reboot and 191 after a shutdown.
 */
using System.Text;
using Ionic.Zip;
using Microsoft.Data.Sqlite;
using Tests.Device;
using Tests.DeviceStart;

namespace Tests.Service;

/// <summary>
/// The service menu (OK in Idle) of the started device: keys in through the keypad stand-in, screens, files and the
/// machine-command log out.
/// </summary>
public class ServiceMenuTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own directory and no two tests
    /// share the parameter file or the protocol database.
    /// </summary>
    readonly string userData = Directory.CreateTempSubdirectory("userdata").FullName;

    /// <summary>
    /// Runs after the test method, whose using declaration has already disposed the device.
    /// </summary>
    public void Dispose() => Directory.Delete(userData, true);

    /// <summary>
    /// Returns the text from the opening tag up to the closing tag, opening tag included. For
    /// example, "&lt;EnableWifi&gt;&lt;Value&gt;0&lt;/Value&gt;&lt;/EnableWifi&gt;" gives
    /// "&lt;EnableWifi&gt;&lt;Value&gt;0&lt;/Value&gt;". Callers only test it with Contains, so the
    /// leading tag does not matter.
    /// </summary>
    string Parameter(string name)
    {
        string xml = File.ReadAllText(Path.Combine(userData, "rtdata", "parameter"));
        int at = xml.IndexOf($"<{name}>"), end = xml.IndexOf($"</{name}>");
        return at < 0 || end < 0 ? "" : xml.Substring(at, end - at);   // "" while the app rewrites the file
    }

    [DeviceFact]
    public void OperationsListShowsTheStoredOperationsAndCancelLeavesTheMenuToIdle()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        // The row goes straight into the database while the device runs. The inner block closes
        // the connection before the menu is opened.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(userData, "db", "protocol.db")}"))
        {
            db.Open();
            var insert = new SqliteCommand("INSERT INTO Operations (IsActive, OperationNumber, UniqueOperationId, FirmwareVersion, StartTimeStamp, EndTimeStamp) " +
                                           "VALUES ('0', 7, @id, '1.0.0.0', '2026-03-01T10:15:00.0000000+00:00', '2026-03-01T11:20:00.0000000+00:00')", db);
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
            insert.ExecuteNonQuery();
        }

        device.OpenSettingsEntry(0);
        string list = device.WaitFor("UI view OperationsMask");
        // The expected line splits the stored start and end timestamps (offset +00:00) into one
        // date and two times.
        Assert.Contains("DUTY_NR=7,DATE=2026-03-01,TSTART=10:15:00,TEND=11:20:00", list);
        // The first cancel returns to the service menu, still on entry 0. The second cancel
        // returns to Idle.
        device.Keys("cancel");
        device.WaitFor("UI view Settings  SELECTED=0");
        device.Keys("cancel");
        device.WaitFor("UI view Idle");
    }

    [DeviceFact]
    public void DisplaySwitchesAutoBrightnessAndTestsAlarmSignalAndLeds()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(1);
        device.WaitFor("UI view SettingDisplayMask  SELECTED=0  DISP_ENABLE=0");
        // The manual brightness is recorded first, so that the Until below can detect any change
        // the light sensor causes.
        string manual = device.ReadFile("/sys/class/backlight/backlight/brightness");
        // Press sends the key up to three times, waiting 5 s after each, because this view's own
        // refresh can replace a press. Wrapping the field in newlines matches a whole key=value
        // line, so DISP_ENABLE=10 would not count.
        device.Press("ok", () => device.Screen().Contains("\nDISP_ENABLE=1\n"), "auto brightness on");
        Assert.Contains("<Value>1</Value>", Parameter("DisplayAutoBrightness"));
        // the daemon reloads the parameters and follows the light sensor
        ServiceDevice.Until(() => device.ReadFile("/sys/class/backlight/backlight/brightness") != manual, "auto brightness", device);

        // manual brightness is skipped while auto brightness is on
        device.Press("down", () => device.Screen().Contains("\nSELECTED=2\n"), "alarm-signal line");
        device.Press("ok", () => device.Screen().Contains("\nALARM_ENABLE=1\n"), "alarm signal test");
        // The value is trimmed because the file ends in a newline. Until polls for up to 20 s.
        ServiceDevice.Until(() => device.ReadFile("/sys/class/gpio/gpio48/value").Trim() == "1", "buzzer on", device);

        device.Press("down", () => device.Screen().Contains("\nSELECTED=3\n"), "LED line");
        device.Press("ok", () => device.Screen().Contains("\nLED_ENABLE=1\n"), "LED test");
        ServiceDevice.Until(() => device.ReadFile("/sys/class/gpio/gpio50/value").Trim() == "1", "LED on", device);

        // leaving ends both tests
        device.Press("cancel", () => device.Screen().StartsWith("view=Settings\nSELECTED=1\n"), "service menu");
        // Unlike Until, the two equality checks below do not retry. The sleep gives the device
        // time to switch both outputs off first.
        Thread.Sleep(2500);
        Assert.Equal("0", device.ReadFile("/sys/class/gpio/gpio48/value").Trim());
        Assert.Equal("0", device.ReadFile("/sys/class/gpio/gpio50/value").Trim());
    }

    [DeviceFact]
    public void WifiMenuSwitchesTheAccessPointAndBluetoothAndPlaysOnTheSpeaker()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        // The speaker state is written before the view opens, so the view and the aplay command
        // both find this MAC.
        device.ConnectSpeaker("00:11:22:33:44:55");
        device.OpenSettingsEntry(2);
        device.WaitFor("UI view SettingWifiMask  SELECTED=0  WIFI_ENABLED=1");
        device.Press("up", () => device.Screen().Contains("\nSELECTED=2\n"), "speaker line");   // up wraps to the speaker
        // Success is seen in the shim log, which records the aplay command with the paired MAC in
        // its device string.
        device.Press("ok", () => device.Shims().Contains("aplay -D bluealsa:DEV=00:11:22:33:44:55,PROFILE=a2dp /opt/Checkbox20/audio/Alarm-Trupp-1-Alarm.wav"),
            "speaker test");

        device.Press("up", () => device.Screen().Contains("\nSELECTED=1\n"), "Bluetooth line");
        device.Press("ok", () => device.Screen().Contains("\nBL_ENABLED=0\n"), "Bluetooth off");
        Assert.Contains("<Value>0</Value>", Parameter("EnableBluetooth"));

        device.Press("up", () => device.Screen().Contains("\nSELECTED=0\n"), "Wi-Fi line");
        // The busy flag is searched for in the device output rather than the screen file, so a
        // short busy state is still seen.
        device.Press("ok", () => device.Output.Contains("WIFI_BUSY=1"), "Wi-Fi switching");
        device.WaitFor("UI view SettingWifiMask  SELECTED=0  WIFI_ENABLED=0");
        Assert.Contains("systemctl stop hostapd", device.Shims());
        Assert.Equal("inactive", device.ReadFile("/run/device-sandbox/state/svc.hostapd").Trim());
        // Until is needed because the parameter is stored later. While the file is being
        // rewritten, Parameter returns "" and the check simply repeats.
        ServiceDevice.Until(() => Parameter("EnableWifi").Contains("<Value>0</Value>"), "Wi-Fi off stored", device);
    }

    [DeviceFact]
    public void RegionSetsCountryAndTimeZoneThroughTheDaemon()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(3);
        device.WaitFor("UI view SettingLanguageMask  VIEW=NoLangPack  SEL=0");
        device.Keys("down", "down", "ok");   // from the stored Europe to South America
        device.WaitFor("UI view SettingLanguageMask  VIEW=NoLangPack  SEL=1  CONTS_IDX=3  COUNTRIES=[{NAME=Argentina,},{NAME=Brazil,},{NAME=Chile,},{NAME=Colombia,},]  COUNTRIES_IDX=0");
        device.Keys("up");   // wraps to the last country, whose capital preselects the zone
        device.WaitFor("UI view SettingLanguageMask  VIEW=NoLangPack  SEL=1  CONTS_IDX=3  COUNTRIES=[{NAME=Argentina,},{NAME=Brazil,},{NAME=Chile,},{NAME=Colombia,},]  COUNTRIES_IDX=3");
        // The two confirmations end on the service menu at entry 3, the region entry.
        device.Keys("ok", "ok");
        device.WaitFor("UI view Settings  SELECTED=3");

        // The country file is read on the host side of userData. The hostapd configuration and the
        // time zone are read inside the device's root.
        Assert.Contains("<CountryCode>CO</CountryCode>", File.ReadAllText(Path.Combine(userData, "rtdata", "country.info")));
        Assert.Contains("country_code=CO", device.ReadFile("/etc/hostapd.conf"));
        Assert.Equal("America/Bogota", device.ReadFile("/run/device-sandbox/state/timezone").Trim());
    }

    [DeviceFact]
    public void LanguagePackFromAUsbStickIsInstalledThenOkReboots()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(3);
        device.WaitFor("UI view SettingLanguageMask  VIEW=NoLangPack");

        // The pack is a password-protected zip built in memory. It holds lng.info with the
        // language names in order and one folder per language.
        var pack = new MemoryStream();
        using (var zip = new ZipFile())
        {
            zip.Password = "<LANGUAGE_PACK_ZIP_PASSWORD>";   // the password as the daemon's code holds it
            zip.AddEntry("lng.info", "English|Italiano");
            zip.AddEntry("Italiano/lang.id", "it");
            zip.AddEntry("Italiano/audio/Transponder-auflegen.wav", "RIFF");
            zip.Save(pack);
        }
        device.PlugStick(("lang.lng", pack.ToArray()));

        // The names come in lng.info order, so the single down below selects Italiano.
        device.WaitFor("UI view SettingLanguageMask  VIEW=SelectLang  SEL=0  LANGNAMES_IDX=0  LANGNAMES=[{NAME=English,},{NAME=Italiano,},]");
        device.Keys("down", "ok");
        device.WaitFor("UI view NotificationForm: Info FwReboot [Ok]");
        // The Italiano folder's files now sit under /opt/Checkbox20.
        Assert.Equal("it", device.ReadFile("/opt/Checkbox20/lang.id"));
        Assert.Equal("RIFF", device.ReadFile("/opt/Checkbox20/audio/Transponder-auflegen.wav"));
        device.Keys("ok");
        // 190 is the same exit code as the reboot line of the shutdown menu.
        Assert.Equal(190, device.WaitForExit());
    }

    [DeviceFact]
    public void TransponderTestShowsTheTagOnTheReader()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(4);
        device.WaitFor("UI view SettingTransponderMask  SERIAL=  UID=  NAME=");
        // The place line puts a tag on the reader, and the transponder key then reads it.
        device.Keys("place name=MAX serial=12345678 uid=04A1B2C3 expire=31.12.2027", "transponder");
        device.WaitFor("UI view SettingTransponderMask  SERIAL=12345678  UID=04A1B2C3  NAME=MAX  EXPIRY=31.12.2027  KEY_ID=4");
        device.Keys("up");   // the view names the key pressed
        // The up key empties the tag fields, and KEY_ID reports the new key.
        device.WaitFor("UI view SettingTransponderMask  SERIAL=  UID=  NAME=  EXPIRY=  KEY_ID=1");
    }

    [DeviceFact]
    public void FirmwareUpdateFromAUsbStickRunsRaucToTheEndThenOkReboots()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(5);
        device.WaitFor("UI view FirmwareUpdateMask  STATE=scanning");
        // The file name carries V2.1.0, the same value that the fwfound view shows as FIRMWARE.
        device.PlugStick(("Checkbox20_update_V2.1.0.rauc", Encoding.ASCII.GetBytes("bundle")));
        device.WaitFor("UI view FirmwareUpdateMask  STATE=fwfound  VERSION=V1.0.0.0  FIRMWARE=V2.1.0");
        device.Press("ok", () => device.Output.Contains("UI view FirmwareUpdateMask  STATE=updating"), "update");
        device.WaitFor("UI view NotificationForm: Info FwReboot [Ok]");
        // The stick is installed from /media/sda1.
        Assert.Contains("rauc install /media/sda1/Checkbox20_update_V2.1.0.rauc", device.Shims());
        // The reboot must reach the shim log before the exit code is read.
        device.Press("ok", () => device.Shims().Contains(" reboot"), "reboot");
        Assert.Equal(190, device.WaitForExit());
    }

    [DeviceFact]
    public void FirmwareUpdateErrorReturnsToScanningAndTheHeaderFollowsTheBatteryAgain()
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(5);
        device.PlugStick(("Checkbox20_update_V2.1.0.rauc", Encoding.ASCII.GetBytes("bundle")));
        device.WaitFor("UI view FirmwareUpdateMask  STATE=fwfound  VERSION=V1.0.0.0  FIRMWARE=V2.1.0");
        // The removal runs through Sh because /media/sda1 exists only in the device's mount
        // namespace.
        device.Sh("rm /media/sda1/Checkbox20_update_V2.1.0.rauc");   // the bundle is gone when the update starts
        device.Press("ok", () => device.Output.Contains("Error: Firmwarefile not found"), "update");
        // After the error, two cancels bring the device back to Idle.
        device.Keys("cancel", "cancel");
        device.WaitFor("UI view Idle");
        BackgroundTests.Battery(device, 1350);   // 3.40 V
        // This shows that the status header follows the battery again after the failed update. The
        // wait allows 20 s.
        device.WaitFor("UI status SignalsStatus  BATT_LEVEL=40", 20_000);
    }

    [DeviceFact]
    public void FirmwareUpdateStaysClosedWhileTheLockBitIsSet()
    {
        // The parameter file is written before BootToIdle, which only adds location.set, so the
        // app starts with this lock value.
        Directory.CreateDirectory(Path.Combine(userData, "rtdata"));
        File.WriteAllText(Path.Combine(userData, "rtdata", "parameter"),
            "<CbParameters><LOCK_CHECKBOX><Value>8</Value><ParId>88</ParId></LOCK_CHECKBOX></CbParameters>");
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(5);
        device.Keys("down");   // the entry stays closed, the menu moves on
        device.WaitFor("UI view Settings  SELECTED=6  FW_LOCK=1");
        // The whole output is checked, so the firmware-update view never opened at any point.
        Assert.DoesNotContain("FirmwareUpdateMask", device.Output);
    }

    [DeviceTheory]
    [InlineData(0, 191)]   // shut down
    [InlineData(1, 190)]   // reboot
    public void ShutdownMenuPowersOffOrReboots(int line, int exitCode)
    {
        using var device = ServiceDevice.BootToIdle(userData);
        device.OpenSettingsEntry(6);
        device.WaitFor("UI view ShutDownMask  SELECTED=0");
        // The number of downs from SELECTED=0 chooses the line: none for shut down, one for
        // reboot.
        for (int i = 0; i < line; i++)
        {
            device.Keys("down");
        }
        device.Keys("ok");
        Assert.Equal(exitCode, device.WaitForExit());
    }
}
