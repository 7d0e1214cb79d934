using System.Diagnostics;
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

/// <summary>
/// Watches the kernel's device events (udevadm monitor --kernel) and hands each event line that
/// contains a subscriber's devpath to that subscriber, which debounces it. The monitor is started
/// again when it ends.
/// </summary>
internal class UdevMonitor
{
    private const int RestartInterval = 5000;

    private static UdevMonitor _instance;
    public static UdevMonitor Instance => _instance ??= new UdevMonitor();

    private readonly List<UdevSubscriber> subscribers = new();

    private UdevMonitor()
    {
        // Started on the first access to Instance. As a background thread it does not keep the
        // process alive.
        new Thread(MonitorThreadMethod) { Name = "UdevMonitorThread", IsBackground = true }.Start();
    }

    public void Subscribe(string matchingOutput, Action<string> udevCallback, int debouncingTime)
    {
        lock (subscribers)
        {
            subscribers.Add(new UdevSubscriber(matchingOutput, udevCallback, debouncingTime));
        }
    }

    private void MonitorThreadMethod()
    {
        while (true)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "udevadm",
                    Arguments = "monitor --kernel",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                string line;
                // ReadLine blocks until udevadm prints a line. It returns null when udevadm exits.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    UdevSubscriber[] matching;
                    lock (subscribers)
                    {
                        // A snapshot is taken under the lock, so callbacks run unlocked and
                        // Subscribe can add entries meanwhile. Matching is by substring, so one
                        // line can reach several subscribers.
                        matching = subscribers.Where(s => line.Contains(s.MatchingOutput)).ToArray();
                    }
                    foreach (var subscriber in matching)
                    {
                        subscriber.PostMatchingOutput(line);
                    }
                }
                CbLogger.Warning(typeof(UdevMonitor), "udevadm monitor has ended");
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(UdevMonitor), ex);
            }
            // The wait also follows exceptions, such as udevadm being missing, to avoid a tight
            // restart loop.
            Thread.Sleep(RestartInterval);
        }
    }
}
