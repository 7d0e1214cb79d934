using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Checkbox20_CommonTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32.SafeHandles;
using Syvetra.Communication.Protocol;
using Syvetra.Tools;

namespace Tests.DeviceRemote;

[CollectionDefinition("RemoteDevice", DisableParallelization = true)]
public class RemoteDeviceCollection : ICollectionFixture<RemoteDevice> { }

/// <summary>
/// The device daemon's Workbench link and Wi-Fi client as the daemon starts them, inside the device
/// sandbox (stubs/device/sandbox.sh): the USB gadget tty is a pty whose other end plays the
/// Workbench, the system bus is a private dbus-daemon with the wpa_supplicant stand-in
/// (stubs/wpa_supplicant) seeing Feuerwache (-45 dBm, florian112), Geraetehaus-Gast, Nachbar-WLAN.
/// </summary>
public class RemoteDevice : IDisposable
{
    private const string BusSocket = "/tmp/wpa-stand-in/system_bus_socket";

    private readonly Process _wpaStandIn;
    private readonly FileStream _workbenchEnd;
    private readonly FileStream _gadgetEnd;
    private readonly BlockingCollection<byte> _received = new();

    public string Sandbox { get; } = Environment.GetEnvironmentVariable("DEVICE_SANDBOX");

    public RemoteDevice()
    {
        if (string.IsNullOrEmpty(Sandbox))
        {
            return; // tests skipped (DeviceFact)
        }

        var root = Tests.DeviceStart.DeviceRun.RepoRoot();

        Directory.CreateDirectory(Path.GetDirectoryName(BusSocket));
        _wpaStandIn = Process.Start(new ProcessStartInfo("sh", $"{root}/stubs/wpa_supplicant/run.sh {BusSocket}") { RedirectStandardOutput = true });
        _wpaStandIn.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", "unix:path=" + BusSocket);

        // USB host attached, gadget tty = slave end of a pty
        File.WriteAllText("/sys/class/udc/ci_hdrc.1/state", "configured\n");
        int master = posix_openpt(0x102);
        grantpt(master);
        unlockpt(master);
        string slave = Marshal.PtrToStringAnsi(ptsname(master));
        Process.Start("stty", $"-F {slave} raw -echo").WaitForExit();
        File.Delete("/dev/ttyGS0");
        File.CreateSymbolicLink("/dev/ttyGS0", slave);
        _workbenchEnd = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        // held open, so the Workbench end reads no EIO before the daemon opens the tty
        _gadgetEnd = new FileStream(slave, FileMode.Open, FileAccess.Read);
        new Thread(() =>
        {
            int b;
            while ((b = _workbenchEnd.ReadByte()) != -1)
            {
                _received.Add((byte)b);
            }
        }) { IsBackground = true }.Start();

        // as Program: DeviceControl.Init (UART, GPIO, PWM, Workbench link), Wi-Fi
        Checkbox20Device.DeviceControl.GetInstance().Init();
        Checkbox20Device.CbWifi.GetInstance().Init();
    }

    /// <summary>
    /// Protocol database as the daemon creates it.
    /// </summary>
    public static void CreateDatabase()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CbCommon.DataBaseFilename));
        Type context = Assembly.Load("Checkbox20_ProtocolDatabase").GetType("Checkbox20_ProtocolDatabase.CbDbContext", true);
        using var db = (DbContext)Activator.CreateInstance(context, CbCommon.DataBaseFilename);
        db.Database.Migrate();
    }

    /// <summary>
    /// One request as the Workbench sends it (Checkbox20Comm.SendUartRequest): frame out, bytes in up
    /// to ETX, an STX starts again; up to 10 attempts. Null when nothing valid came back.
    /// </summary>
    public TTKeyValueStr Send(byte reqId, TTKeyValueStr request = null, int readTimeout = 1000, int attempts = 10)
    {
        for (int i = 0; i < attempts; i++)
        {
            while (_received.TryTake(out _)) { }
            PrtclFrame frame = new PrtclFrame(reqId, request?.ToString() ?? string.Empty);
            _workbenchEnd.Write(frame.FrameBytes, 0, frame.FrameBytes.Length);
            _workbenchEnd.Flush();

            frame = new PrtclFrame();
            byte b;
            do
            {
                if (!_received.TryTake(out b, readTimeout))
                {
                    break;
                }

                if (b == 0x02)
                {
                    frame.DiscardFrame();
                }

                frame.AddByte(b);
            } while (b != 0x03);

            if (b == 0x03 && frame.IsChecksumValid)
            {
                return new TTKeyValueStr(frame.PayLoad);
            }
        }

        return null;
    }

    public static TTKeyValueStr Kv(params string[] pairs)
    {
        TTKeyValueStr kv = new TTKeyValueStr();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            kv.Add(pairs[i], pairs[i + 1]);
        }

        return kv;
    }

    public void Dispose()
    {
        _wpaStandIn?.Kill(true);
        _workbenchEnd?.Dispose();
        _gadgetEnd?.Dispose();
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
}
