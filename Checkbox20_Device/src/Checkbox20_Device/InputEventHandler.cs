/*
 * Runs one background reader thread per device name; the singleton's constructor starts them on
 * first use of Instance. InputChanged is raised on those reader threads, and events that arrive
 * while no handler is attached are dropped. Each open stream is registered in openStreams, which
 * Stop shares with the readers, so Stop can dispose it; isRunning then ends each loop and silences
 * the error logging.
 */
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

/// <summary>
/// Reads the Linux input devices of the board (gpio-keys, gpio-power-ins) and raises InputChanged
/// for each event that is not a sync marker. A device is found by its name under
/// /sys/class/input/eventN/device/name and read from /dev/input/eventN; until it exists (gpio_keys
/// is loaded late) and after it closes, the reader looks again every second.
/// </summary>
internal class InputEventHandler
{
    private const string SysInputPath = "/sys/class/input";
    private const string DevInputPath = "/dev/input";
    private const int RetryInterval = 1000;
    private const int EventTypeSync = 0;
    private static readonly string[] SourceNames = { "gpio-keys", "gpio-power-ins" };

    private static InputEventHandler _instance;
    public static InputEventHandler Instance => _instance ??= new InputEventHandler();

    public event EventHandler<InputEventArgs> InputChanged;

    private volatile bool isRunning = true;
    private readonly List<FileStream> openStreams = new();

    private InputEventHandler()
    {
        foreach (var source in SourceNames)
        {
            // The event name starts as null and is looked up inside the loop, so a device that
            // appears later is still found.
            new Thread(ReadThreadMethod) { Name = $"InputEvent-{source}", IsBackground = true }
                .Start(new InputEventThreadArgs(source, null));
        }
    }

    public void Stop()
    {
        isRunning = false;
        // The lock is needed because reader threads add and remove streams concurrently with this
        // loop.
        lock (openStreams)
        {
            foreach (var stream in openStreams)
            {
                stream.Dispose();
            }
            openStreams.Clear();
        }
    }

    /// <summary>
    /// The eventN name of the input device called source, or null.
    /// </summary>
    private static string FindEventHandlerName(string source)
    {
        if (!Directory.Exists(SysInputPath))
        {
            return null;
        }
        foreach (var dir in Directory.GetDirectories(SysInputPath, "event*"))
        {
            var nameFile = Path.Combine(dir, "device", "name");
            if (File.Exists(nameFile) && File.ReadAllText(nameFile).Trim() == source)
            {
                // This returns only the directory name, for example "event2", which is then
                // combined with /dev/input.
                return Path.GetFileName(dir);
            }
        }
        return null;
    }

    private void ReadThreadMethod(object threadArgs)
    {
        var source = ((InputEventThreadArgs)threadArgs).Source;
        // struct input_event: struct timeval (two longs), u16 type, u16 code, s32 value
        int timeSize = 2 * IntPtr.Size;
        // On a 64-bit process timeSize is 16, so each record is 24 bytes: type at offset 16, code
        // at 18 and value at 20. On 32-bit it is 8, so each record is 16 bytes.
        var buffer = new byte[timeSize + 8];

        while (isRunning)
        {
            try
            {
                var args = new InputEventThreadArgs(source, FindEventHandlerName(source));
                if (args.EventHandlerName == null)
                {
                    Thread.Sleep(RetryInterval);
                    continue;
                }

                CbLogger.Info(typeof(InputEventHandler), $"Reading {args.Source} from {args.EventHandlerName}");
                using var stream = new FileStream(Path.Combine(DevInputPath, args.EventHandlerName), FileMode.Open, FileAccess.Read);
                lock (openStreams)
                {
                    openStreams.Add(stream);
                }
                try
                {
                    // With throwOnEndOfStream false, a short read returns fewer bytes and ends
                    // this loop. The partial record is discarded and the device is searched for
                    // again.
                    while (isRunning && stream.ReadAtLeast(buffer, buffer.Length, false) == buffer.Length)
                    {
                        int type = BitConverter.ToUInt16(buffer, timeSize);
                        if (type == EventTypeSync)
                        {
                            continue;
                        }
                        // Only the seconds field of timeval is read, and it is narrowed to int.
                        int timeStamp = (int)(IntPtr.Size == 8 ? BitConverter.ToInt64(buffer, 0) : BitConverter.ToInt32(buffer, 0));
                        int code = BitConverter.ToUInt16(buffer, timeSize + 2);
                        int value = BitConverter.ToInt32(buffer, timeSize + 4);
                        // If a handler throws here, the read loop ends and the stream is closed.
                        // The device is then reopened after the retry interval.
                        InputChanged?.Invoke(this, new InputEventArgs(args.Source, timeStamp, type, code, value));
                    }
                }
                finally
                {
                    lock (openStreams)
                    {
                        openStreams.Remove(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                // After Stop, a failing read on a disposed stream is expected and is not logged.
                if (isRunning)
                {
                    CbLogger.Error(typeof(InputEventHandler), ex);
                }
            }
            // This also waits after a normal end of stream, before the device is searched for
            // again.
            Thread.Sleep(RetryInterval);
        }
    }
}
