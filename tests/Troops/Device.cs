using System.Diagnostics;
using System.Text.RegularExpressions;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Microsoft.Data.Sqlite;
using Syvetra.Tools;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;
using Menu = Checkbox20.CbRemote.UiMenuEntries;

namespace Tests.Troops;

/// <summary>
/// One device at a time, after the other tests (they share the device's files).
/// </summary>
[CollectionDefinition("TroopDevice", DisableParallelization = true)]
public class TroopDeviceCollection
{
}

/// <summary>
/// The device as a user starts it (stubs/device/start.sh) in a sandbox of its own with a private
/// loopback, its /mnt/userdata this sandbox's: keys and tags go in through the keypad stand-in,
/// screens come out of the UI stand-in's ui/screen file, the protocol is read as the Workbench reads
/// it. Each device starts with an empty protocol database and the default parameters, changed by
/// <c>settings</c>, with its location set, and stands at Idle once the EULA is confirmed.
/// </summary>
internal sealed class Device : IDisposable
{
    private readonly Tests.DeviceStart.DeviceRun device;

    public Device(Action<CbParameters> settings = null)
    {
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles("/mnt/userdata/db"))
        {
            File.Delete(file);
        }
        File.WriteAllText(CbCommon.LocationSetFile, "");
        CbParameters parameters = CbParameters.GetInstance();
        parameters.SetToDefault();
        settings?.Invoke(parameters);
        parameters.UpdateParameters();

        device = new Tests.DeviceStart.DeviceRun("/mnt/userdata", args: "");

        try
        {
            WaitView(View.EulaView, seconds: 60);
            Key("ok");
            WaitView(View.Idle);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Keys: up, down, ok, cancel, transponder; "hold a+b seconds"; "place serial=.. name=.."; "lift".
    /// </summary>
    public void Key(params string[] commands)
    {
        foreach (var command in commands)
        {
            device.Keypad.WriteLine(command);
            device.Keypad.Flush();
            Thread.Sleep(400);
        }
    }

    /// <summary>
    /// A tag on the reader (MCU stand-in) and the transponder key.
    /// </summary>
    public void Tag(string serial, string expire = "31.12.2099", string name = null)
    {
        Key($"place serial={serial} name={name ?? "M" + serial} uid=U{serial} expire={expire}", "transponder");
    }

    /// <summary>
    /// The view on the screen and its fields.
    /// </summary>
    public Dictionary<string, string> Screen()
    {
        var fields = new Dictionary<string, string>();
        string path = $"{Root}/run/device-sandbox/ui/screen";
        if (File.Exists(path))
        {
            foreach (var line in File.ReadAllLines(path).TakeWhile(l => !l.StartsWith("status=")))
            {
                int i = line.IndexOf('=');
                fields[line[..Math.Max(i, 0)]] = line[(i + 1)..];
            }
        }
        return fields;
    }

    public Dictionary<string, string> WaitView(View view, Func<Dictionary<string, string>, bool> condition = null, int seconds = 10)
    {
        var stopwatch = Stopwatch.StartNew();
        Dictionary<string, string> screen;
        while (!((screen = Screen()).GetValueOrDefault("view") == view.ToString() && (condition?.Invoke(screen) ?? true)))
        {
            if (stopwatch.Elapsed.TotalSeconds > seconds)
            {
                Assert.Fail($"no {view} view within {seconds} s; the screen:\n{string.Join("\n", Telegrams().TakeLast(8))}");
            }
            Thread.Sleep(100);
        }
        return screen;
    }

    public void WaitNotice(Notice notice) => WaitView(View.NotificationForm, s => s.GetValueOrDefault("MSG_ID") == ((int)notice).ToString());

    /// <summary>
    /// The overview with the given troop states (engine TroopStatus numbers, in troop order).
    /// </summary>
    public Dictionary<string, string> WaitTroops(params Checkbox20.Engine.TroopStatus[] states) =>
        WaitView(View.TroopTable, s => string.Join(",", new TTKeyValueStr($"TEAM={s["TEAM"]},")["TEAM"].Array.Select(t => (string)t["STATE"])) ==
                                        string.Join(",", states.Select(t => ((int)t).ToString())));

    /// <summary>
    /// The FNAME or NAME fields of a list field (TEAM=[{..},..]).
    /// </summary>
    public static string[] Names(string list, string key = "FNAME") => new TTKeyValueStr($"L={list},")["L"].Array.Select(m => (string)m[key]).ToArray();

    /// <summary>
    /// The member list of the troop being registered.
    /// </summary>
    public void WaitMembers(params string[] serials) =>
        WaitView(View.TroopMemberList, s => string.Join(",", Names(s["TEAM"]).Reverse()) == string.Join(",", serials.Select(n => "M" + n)));

    /// <summary>
    /// Picks an entry of the troop's action menu (the list it was last sent with) and confirms it.
    /// </summary>
    public void Choose(Menu entry)
    {
        var screen = WaitView(View.EditOperation);
        string line = Telegrams().Last(t => t.StartsWith("UI view EditOperation") && t.Contains("MENU="));
        var menu = Names(Regex.Match(line, @"MENU=(\[\S*\])").Groups[1].Value, "MENU_ID").Select(int.Parse).ToList();
        int index = menu.IndexOf((int)entry);
        Assert.True(index >= 0, $"no {entry} in the menu {line}");
        for (int i = int.Parse(screen["SELECTED"]); i != index; i = (i + 1) % menu.Count)
        {
            Key("down");
        }
        WaitView(View.EditOperation, s => s["SELECTED"] == index.ToString());
        Key("ok");
    }

    /// <summary>
    /// The device's own file system, as its processes see it.
    /// </summary>
    public string Root => device.Root;

    /// <summary>
    /// The lines the device's shims logged (aplay, reboot, ...).
    /// </summary>
    public string[] Shims()
    {
        string path = $"{Root}/run/device-sandbox/shims.log";
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public string[] Telegrams()
    {
        string path = $"{Root}/run/device-sandbox/ui/telegrams.log";
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    /// <summary>
    /// The protocol of the device's only operation as the Workbench reads it (GetProtocol).
    /// </summary>
    public TTKeyValueStr Protocol()
    {
        var id = (string)Assert.Single(CbProtocolDatabase.Instance.GetAllUniqeOperationIdsFrom(DateTime.MinValue))["ID"];
        return new TTKeyValueStr(CbProtocolDatabase.Instance.GetOperationsKeyValueStringOfId(id).ToString());
    }

    /// <summary>
    /// The event types of one troop of the protocol (Workbench numbers).
    /// </summary>
    public static string[] Events(TTKeyValueStr troop) => troop["EVENTS"].Array.Select(e => (string)e["TYPE"]).ToArray();

    public void Dispose()
    {
        device.Dispose();
        SqliteConnection.ClearAllPools();
    }
}
