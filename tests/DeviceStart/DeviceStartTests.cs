using Microsoft.Data.Sqlite;
using Tests.Device;
using Tests.FwLoader;

namespace Tests.DeviceStart;

/// <summary>
/// The boot jobs of the device as a user starts it: daemon, UI stand-in and app in the device sandbox, keys in, screens out.
/// Each run is a sandbox of its own, started from inside the test run's sandbox (needs root).
/// </summary>
public class DeviceStartTests : IDisposable
{
    /// <summary>
    /// Each test gets its own empty userdata directory, which Dispose deletes.
    /// </summary>
    readonly string userData = Directory.CreateTempSubdirectory("userdata").FullName;

    public void Dispose() => Directory.Delete(userData, true);

    void SetLocation()
    {
        Directory.CreateDirectory(Path.Combine(userData, "rtdata"));
        // An existing location.set marks the location as chosen, so the app skips the location
        // questions and goes to the EULA.
        File.WriteAllText(Path.Combine(userData, "rtdata", "location.set"), "");
    }

    SqliteConnection OpenDatabase()
    {
        var connection = new SqliteConnection($"Data Source={Path.Combine(userData, "db", "protocol.db")}");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
    /// </summary>
    static long Count(SqliteConnection connection, string sql) => (long)new SqliteCommand(sql, connection).ExecuteScalar();

    [DeviceFact]
    public void FirstStartCreatesTheDatabaseAsksForTheLocationThenShowsTheEulaUntilOkThenIdle()
    {
        using (var device = new DeviceRun(userData))
        {
            device.WaitFor("UI view SettingLanguageMask");
            device.Keys("ok", "ok");         // continent and country as preselected: Europe, Austria
            device.Keys("down", "ok");       // the time zone after the current one (Europe/Vienna)
            device.WaitFor("UI view Settings");
            // The chosen zone must reach both the sandbox's timezone state and tz.info.
            string zone = File.ReadAllText(device.Root + "/run/device-sandbox/state/timezone").Trim();
            Assert.NotEqual("Europe/Vienna", zone);
            Assert.Equal(zone, File.ReadAllText(Path.Combine(userData, "rtdata", "tz.info")));
            device.Keys("cancel");           // leaves the settings menu
            device.WaitFor("UI view EulaView");
            device.Keys("ok");
            device.WaitFor("UI view Idle");
        }

        Assert.True(File.Exists(Path.Combine(userData, "rtdata", "location.set")));
        Assert.Contains("<CountryCode>AT</CountryCode>", File.ReadAllText(Path.Combine(userData, "rtdata", "country.info")));
        using var db = OpenDatabase();
        Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM Operations"));
        // A new database comes with three UIX_Attributes_ indexes and six attribute definitions.
        Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'UIX_Attributes_%'"));
        Assert.Equal(6, Count(db, "SELECT COUNT(*) FROM AttributeDefs"));
    }

    [DeviceFact]
    public void LaterStartGoesStraightToTheEula()
    {
        SetLocation();
        using var device = new DeviceRun(userData);
        device.WaitFor("UI view EulaView");
        Assert.DoesNotContain("UI view SettingLanguageMask", device.Output);
    }

    [DeviceFact]
    public void ActiveOperationIsRecoveredAfterARestart()
    {
        SetLocation();
        using (var device = new DeviceRun(userData))
        {
            device.WaitFor("UI view EulaView");
            device.Keys("ok");
            device.WaitFor("UI view Idle");
            device.Keys("place", "transponder");
            device.WaitFor("UI view DutyTimeSelect");
            device.Keys("ok");
            device.WaitFor("UI view AirCylinderSelect");
            device.Keys("ok");
            device.WaitFor("UI view TroopMemberList");
            device.Keys("place 2", "transponder");   // the second member's tag
            // This waits until the team list shows MEIER, with the first entry selected.
            device.WaitFor("UI view TroopMemberList  SELECTED=0  TEAM=[{FNAME=MEIER");
            device.Keys("down", "down", "ok");   // the first troop starts as safety troop
            device.WaitFor("UI view TroopTable");
        }

        // The second run on the same userdata is the restart. It must reopen the troop table
        // without asking for the EULA.
        using (var device = new DeviceRun(userData))
        {
            string table = device.WaitFor("UI view TroopTable");
            Assert.Contains("TEAM=[{NAME=1,", table);
            Assert.Contains("STATE=4,", table);     // Standby, as registered
            Assert.Contains("MCOUNT=2,", table);
            Assert.DoesNotContain("UI view EulaView", device.Output);
        }
    }

    [DeviceFact]
    public void ClockThatWentBackShowsItsNoticeThenTheEula()
    {
        // This first run only creates the database, and the device is stopped once the location
        // mask appears.
        using (var device = new DeviceRun(userData))
        {
            device.WaitFor("UI view SettingLanguageMask");
        }
        SetLocation();
        using (var db = OpenDatabase())
        {
            var insert = new SqliteCommand("INSERT INTO Operations (IsActive, OperationNumber, UniqueOperationId, FirmwareVersion, StartTimeStamp, EndTimeStamp) " +
                                           "VALUES ('0', 1, @id, '1.0.0.0', @start, @end)", db);
            insert.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
            // The stored operation starts a day in the future, so the device clock appears to have
            // gone back.
            insert.Parameters.AddWithValue("@start", DateTimeOffset.Now.AddDays(1).ToString("O"));
            insert.Parameters.AddWithValue("@end", DateTimeOffset.Now.AddDays(1).AddHours(1).ToString("O"));
            insert.ExecuteNonQuery();
        }

        using (var device = new DeviceRun(userData))
        {
            device.WaitFor("UI view NotificationForm: Warning InvalidTimeDetected [Ok]");
            device.Keys("ok");
            device.WaitFor("UI view EulaView");
        }
    }

    [DeviceFact]
    public void FatalErrorShowsTheErrorScreenAndOkReboots()
    {
        SetLocation();
        File.WriteAllText(Path.Combine(userData, "rtdata", "country.info"), "not a country");   // the stored country is unreadable

        using var device = new DeviceRun(userData);
        Assert.Contains("TEXT=", device.WaitFor("UI view ErrorMask"));
        device.Keys("ok");
        Assert.Equal(190, device.WaitForExit());
    }

    [DeviceFact]
    public void BootFlashesTheTransponderFirmwareOfAFwFolderAndDeletesTheFolder()
    {
        string rootfs = Directory.CreateTempSubdirectory("rootfs").FullName;
        try
        {
            string folder = Path.Combine(rootfs, "opt", "Checkbox20", "fw_Checkbox_x_V0.0.19");
            Directory.CreateDirectory(folder);
            // The boot looks for the version string in the written hex file.
            LoaderRun.WriteHex(Path.Combine(folder, "Transponder_user_0.0.19.hex"), 0x2000, "version=V0.0.19,", 300);

            using var device = new DeviceRun(userData, rootfs);
            device.WaitFor("UI view TransponderUpdate");
            device.WaitFor("UI view SettingLanguageMask");   // the app starts after the update
            // After flashing, the firmware folder is gone from the device root.
            Assert.False(Directory.Exists(device.Root + "/opt/Checkbox20/fw_Checkbox_x_V0.0.19"));
            string flash = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(device.Root + "/run/device-sandbox/mcu/flash.bin"));
            Assert.Contains("version=V0.0.19,", flash);
        }
        finally
        {
            // The temporary rootfs is removed even when the test fails.
            Directory.Delete(rootfs, true);
        }
    }
}
