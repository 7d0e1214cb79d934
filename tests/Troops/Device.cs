using System.Diagnostics;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Microsoft.Data.Sqlite;
using Syvetra.Tools;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;

namespace Tests.Troops;

/// <summary>
/// A test on the started device; it runs only inside stubs/device/sandbox.sh.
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

/// <summary>
/// One device at a time, after the other tests (they share the device's files).
/// </summary>
[CollectionDefinition("TroopDevice", DisableParallelization = true)]
public class TroopDeviceCollection
{
}

/// <summary>
/// The device started as it boots, inside the sandbox: the daemon (004) in a network namespace of
/// its own (its loopback ports are the device's), which starts the UI stand-in and the app (002).
/// Keys and tags go in through the keypad stand-in, screens come out of the UI stand-in's
/// $DEVICE_SANDBOX/ui files, the protocol is read as the Workbench reads it. Each device starts with
/// an empty protocol database and the default parameters, changed by <c>settings</c>, with its
/// location set, and stands at Idle once the EULA is confirmed.
/// </summary>
internal sealed class Device : IDisposable
{
    private static readonly string Sandbox = Environment.GetEnvironmentVariable("DEVICE_SANDBOX");
    private readonly Process daemon;
    private readonly Process keypad;

    public Device(Action<CbParameters> settings = null)
    {
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles("/mnt/userdata/db"))
        {
            File.Delete(file);
        }
        File.Delete(Path.Combine(Sandbox, "mcu", "tag"));
        if (Directory.Exists(Path.Combine(Sandbox, "ui")))
        {
            Directory.Delete(Path.Combine(Sandbox, "ui"), true);
        }
        File.WriteAllText(CbCommon.LocationSetFile, "");
        CbParameters parameters = CbParameters.GetInstance();
        parameters.SetToDefault();
        settings?.Invoke(parameters);
        parameters.UpdateParameters();

        // the programs the image ships (when the sandbox has not linked them)
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Checkbox.slnx")))
        {
            repo = Path.GetDirectoryName(repo);
        }
        string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        Link($"{repo}/004_Checkbox20Device/bin/{config}/net10.0/Checkbox20_Device", "/usr/bin/Checkbox20_Device");
        Link($"{repo}/002_Checkbox20/bin/{config}/net10.0/Checkbox20", "/usr/bin/Checkbox20");
        Link($"{repo}/stubs/device/checkbox-ui", "/opt/Checkbox20/checkbox-ui");
        if (!File.Exists("/opt/Checkbox20/Country-Info.xml"))
        {
            File.Copy($"{repo}/002_Checkbox20/bin/{config}/net10.0/Country-Info.xml", "/opt/Checkbox20/Country-Info.xml");
        }

        keypad = Process.Start(new ProcessStartInfo("python3", $"{repo}/stubs/device/keypad") { RedirectStandardInput = true, RedirectStandardOutput = true });
        daemon = Process.Start(new ProcessStartInfo("unshare", "-n sh -c \"ip link set lo up && exec Checkbox20_Device\"") { RedirectStandardOutput = true, RedirectStandardError = true });
        daemon.OutputDataReceived += (_, _) => { };
        daemon.ErrorDataReceived += (_, _) => { };
        daemon.BeginOutputReadLine();
        daemon.BeginErrorReadLine();
        keypad.OutputDataReceived += (_, _) => { };
        keypad.BeginOutputReadLine();

        WaitView(View.EulaView, seconds: 60);
        Key("ok");
        WaitView(View.Idle);
    }

    private static void Link(string target, string link)
    {
        if (!File.Exists(link))
        {
            File.CreateSymbolicLink(link, target);
        }
    }

    /// <summary>
    /// Keys: up, down, ok, cancel, transponder; "hold a+b seconds"; "place serial=.. name=.."; "lift".
    /// </summary>
    public void Key(params string[] commands)
    {
        foreach (var command in commands)
        {
            keypad.StandardInput.WriteLine(command);
            keypad.StandardInput.Flush();
            Thread.Sleep(400);
        }
    }

    /// <summary>
    /// A tag on the reader (MCU stand-in) and the transponder key.
    /// </summary>
    public void Tag(string serial, string expire = "31.12.2099")
    {
        Key($"place serial={serial} name=M{serial} uid=U{serial} expire={expire}", "transponder");
    }

    /// <summary>
    /// The view on the screen and its fields.
    /// </summary>
    public Dictionary<string, string> Screen()
    {
        var fields = new Dictionary<string, string>();
        string path = Path.Combine(Sandbox, "ui", "screen");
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

    public string[] Telegrams()
    {
        string path = Path.Combine(Sandbox, "ui", "telegrams.log");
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
        daemon.Kill(true);
        daemon.WaitForExit();
        keypad.Kill(true);
        keypad.WaitForExit();
        SqliteConnection.ClearAllPools();
    }
}
