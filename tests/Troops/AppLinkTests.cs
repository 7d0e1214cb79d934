using System.Diagnostics;
using Checkbox20;
using Checkbox20.LandeVo;
using Checkbox20_CommonTypes;
using NetMQ;
using NetMQ.Sockets;
using Syvetra.Communication.Protocol;

namespace Tests.Troops;

/// <summary>
/// What every troop job rests on: the app's requests to the daemon and its key commands.
/// </summary>
public class AppLinkTests
{
    [Fact]
    public void DaemonRequest_AfterARejectedReply_TheRetryIsAccepted()
    {
        using var daemon = new ResponseSocket();
        int port = daemon.BindRandomPort("tcp://127.0.0.1");
        var answer = new Thread(() =>
        {
            daemon.ReceiveFrameBytes();
            byte[] bad = new PrtclFrame(6, "serial=1,").FrameBytes;
            // Flipping one bit near the end makes the first reply fail the communicator's check,
            // so it sends the request again.
            bad[^3] ^= 1;
            daemon.SendFrame(bad);
            daemon.ReceiveFrameBytes();
            daemon.SendFrame(new PrtclFrame(6, "serial=2,").FrameBytes);
        });
        answer.Start();

        // Transfer must return the answer to the retry, within 2000 ms in all.
        PrtclFrame reply = new Communicator($"tcp://127.0.0.1:{port}").Transfer(new PrtclFrame(6), 2000);

        Assert.Equal("serial=2,", reply.PayLoad);
        answer.Join();
    }

    [Fact]
    public void WaitForCommand_EndsAfterItsTimeout_WhileOtherKeysArrive()
    {
        // More pool threads are allowed at once, so a slow start-up of pool threads doesn't add to
        // the measured time.
        ThreadPool.SetMinThreads(64, 64);
        var interpreter = new KeyInputInterpreter();
        var stopwatch = Stopwatch.StartNew();
        var keys = new Thread(() =>
        {
            // Key releases that aren't OK keep arriving every 200 ms for 4 s, well past the 1 s
            // wait. The wait must therefore end by its timeout.
            while (stopwatch.ElapsedMilliseconds < 4000)
            {
                interpreter.ProvideKeyInfo(new KeyboardEventArgs { Key = CbCommon.GpioList.KEY_UP, Status = CbCommon.KeyStatus.Released });
                Thread.Sleep(200);
            }
        });
        keys.Start();

        Assert.False(interpreter.WaitForCommand(MainCommands.OkKeyPressed, 1000));
        // This allows 100 ms early and 1.5 s late against the 1000 ms timeout.
        Assert.InRange(stopwatch.ElapsedMilliseconds, 900, 2500);
        keys.Join();
    }
}
