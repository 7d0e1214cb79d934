using System.Diagnostics;

namespace Tests.DeviceStart;

/// <summary>
/// The device as a user starts it (stubs/device/start.sh) in a sandbox of its own with a private loopback: keys go in
/// through the keypad stand-in on its stdin, screens come out as the UI stand-in's "UI ..." lines on its stdout.
/// /mnt/userdata is the host directory userData, kept across runs as the device keeps it across reboots.
/// </summary>
sealed class DeviceRun : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new();
    int next;

    public DeviceRun(string userData, string rootfs = null, string args = "nosleep")
    {
        var psi = new ProcessStartInfo("unshare")
        {
            WorkingDirectory = RepoRoot(),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[] { "--net", "bash", "-c", "ip link set lo up && exec bash stubs/device/sandbox.sh stubs/device/start.sh " + args })
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment["DEVICE_USERDATA"] = userData;
        psi.Environment.Remove("PYTHONUNBUFFERED");   // the stand-ins print whole lines; unbuffered, their lines interleave
        if (rootfs != null)
        {
            psi.Environment["DEVICE_ROOTFS"] = rootfs;
        }
        process = Process.Start(psi);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>The keypad stand-in's input, for commands written as they are (Keys adds a pause after each).</summary>
    public StreamWriter Keypad => process.StandardInput;

    /// <summary>The device's own file system, as its processes see it.</summary>
    public string Root => $"/proc/{process.Id}/root";

    internal static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Checkbox.slnx"))) d = d.Parent;
        return d.FullName;
    }

    /// <summary>The next output line after the last one waited for that starts with text.</summary>
    public string WaitFor(string text, int timeoutMs = 90_000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            lock (lines)
            {
                for (; next < lines.Count; next++)
                {
                    if (lines[next].StartsWith(text))
                    {
                        return lines[next++];
                    }
                }
            }
            Thread.Sleep(50);
        }
        Assert.Fail($"no '{text}' within {timeoutMs} ms; output:\n{Output}");
        return null;
    }

    public string Output
    {
        get { lock (lines) { return string.Join("\n", lines); } }
    }

    /// <summary>Keypad commands (stubs/device/keypad), one a line.</summary>
    public void Keys(params string[] commands)
    {
        foreach (var c in commands)
        {
            process.StandardInput.WriteLine(c);
            process.StandardInput.WriteLine("sleep 1");
        }
        process.StandardInput.Flush();
    }

    /// <summary>Waits for the end of the run (a reboot ends it with 190) and returns its exit code.</summary>
    public int WaitForExit(int timeoutMs = 60_000)
    {
        Assert.True(process.WaitForExit(timeoutMs), $"the device run did not end; output:\n{Output}");
        return process.ExitCode;
    }

    /// <summary>Power off: the keypad's input ends, and with it the run.</summary>
    public void Dispose()
    {
        try
        {
            process.StandardInput.Close();
        }
        catch (IOException)
        {
        }
        if (!process.WaitForExit(20_000))
        {
            process.Kill(true);
            process.WaitForExit();
        }
        process.Dispose();
    }
}
