using System.Diagnostics;
using System.Text;

namespace Tests.FwLoader;

/// <summary>
/// One working directory for FwLoaderConsole, as the daemon runs it (cwd with fw_* folders), with the simulated MCU
/// (stubs/device/mcu.py) on a private pseudo-terminal; the console runs as its own process.
/// </summary>
sealed class LoaderRun : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("fwloader").FullName;
    public string Port => Path.Combine(Dir, "ttymxc1");
    public string McuState => Path.Combine(Dir, "mcu");
    Process mcu;

    public void StartMcu()
    {
        mcu = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(Tests.DeviceStart.DeviceRun.RepoRoot(), "stubs/device/mcu.py"), "--link", Port, "--state", McuState },
        });
        for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
        Assert.True(File.Exists(Port), "simulated MCU did not start");
    }

    public int RunLoader(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(typeof(FwLoaderConsole.FwItem).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(180_000)) { p.Kill(true); Assert.Fail("FwLoaderConsole did not end"); }
        return p.ExitCode;
    }

    public string FwFolder(string name)
    {
        string path = Path.Combine(Dir, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes an Intel HEX file of data at start and returns the data; with a segment, the
    /// addresses are offsets from it, after its extended segment address record.</summary>
    public static byte[] WriteHex(string path, int start, string marker, int length, int segment = 0)
    {
        var data = new byte[length];
        Encoding.ASCII.GetBytes(marker).CopyTo(data, 0);
        for (int i = marker.Length; i < length; i++) data[i] = (byte)(i * 7 + start);
        var sb = new StringBuilder();
        void Record(List<byte> rec)
        {
            rec.Add((byte)-rec.Sum(b => b));
            sb.Append(':').Append(Convert.ToHexString(rec.ToArray())).Append("\r\n");
        }
        if (segment != 0) Record(new List<byte> { 2, 0, 0, 2, (byte)(segment >> 8), (byte)segment });
        for (int i = 0; i < length; i += 16)
        {
            int n = Math.Min(16, length - i), addr = start - segment * 16 + i;
            var rec = new List<byte> { (byte)n, (byte)(addr >> 8), (byte)addr, 0 };
            rec.AddRange(data.Skip(i).Take(n));
            Record(rec);
        }
        File.WriteAllText(path, sb.Append(":00000001FF\r\n").ToString());
        return data;
    }

    public byte[] Flash(int start, int length) => File.ReadAllBytes(Path.Combine(McuState, "flash.bin")).Skip(start).Take(length).ToArray();

    public void Dispose()
    {
        if (mcu != null) { mcu.Kill(); mcu.WaitForExit(); mcu.Dispose(); }
        Directory.Delete(Dir, true);
    }
}
