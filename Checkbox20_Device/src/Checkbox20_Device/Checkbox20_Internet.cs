/*
 * Defines a debouncing forwarder for matching event output, plus three immutable holders:
 * input-event fields, the source and handler name for an input-reading thread, and an interrupt's
 * number and name. Only the subscriber keeps state, a stopwatch that times the gap between posts.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Checkbox20_Device;

internal class UdevSubscriber
{
    private readonly Action<string>? udevCallback;
    private int debouncingTime = 0;
    private readonly Stopwatch debouncingStopWatch = new Stopwatch();
    public string MatchingOutput { get; private set; }
    public UdevSubscriber(string matchingOutput, Action<string> udevCallback, int debouncingTime)
    {
        this.MatchingOutput = matchingOutput;
        this.udevCallback = udevCallback;
        this.debouncingTime = debouncingTime;
        // Because timing starts at construction, a post that arrives within debouncingTime ms of
        // creation is dropped.
        debouncingStopWatch.Start();
    }

    public void PostMatchingOutput(string output)
    {
        // The gap since the previous post must be strictly more than debouncingTime whole
        // milliseconds; with a window of 0, a second post in the same millisecond is dropped.
        if ((debouncingStopWatch != null) && (debouncingStopWatch.ElapsedMilliseconds > debouncingTime))
        {
            udevCallback?.Invoke(output);
        }
        // The stopwatch restarts after dropped posts too, so posts arriving 50 ms apart under a
        // 200 ms window are all dropped until a longer gap occurs.
        debouncingStopWatch.Restart();
    }
}
internal class InputEventArgs : EventArgs
{
    public string Source { get; private set; }
    public int TimeStamp { get; private set; }
    public int Type { get; private set; }
    public int Code { get; private set; }
    public int Value { get; private set; }

    public InputEventArgs(string source, int timeStamp, int type, int code, int value)
    {
        this.Source = source;
        this.TimeStamp = timeStamp;
        this.Type = type;
        this.Code = code;
        this.Value = value;
    }
}
internal class InputEventThreadArgs
{
    public string Source { get; private set; }
    public string EventHandlerName { get; private set; }

    public InputEventThreadArgs(string source, string eventHandlerName)
    {
        this.Source = source;
        this.EventHandlerName = eventHandlerName;
    }
}
internal class InterruptInfo
{
    public int Irq { get; private set; }
    public string Name { get; private set; }
    public InterruptInfo(int irq, string name)
    {
        this.Irq = irq;
        this.Name = name;
    }
}
