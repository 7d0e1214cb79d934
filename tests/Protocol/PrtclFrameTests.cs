using System.Text;
using Syvetra.Communication.Protocol;

namespace Tests.Protocol;

public class PrtclFrameTests
{
    [Fact]
    public void FrameCarriesRequestCodePayloadAndChecksum()
    {
        var sent = new PrtclFrame(0x1A, "KEY=1,");

        Assert.Equal("\u00021A;KEY=1,;", Encoding.ASCII.GetString(sent.FrameBytes, 0, 11));
        Assert.Equal(0x03, sent.FrameBytes[^1]);

        var received = new PrtclFrame();
        foreach (var b in sent.FrameBytes)
        {
            received.AddByte(b);
        }
        Assert.True(received.IsChecksumValid);
        Assert.Equal(0x1A, received.RequestCode);
        Assert.Equal("KEY=1,", received.PayLoad);
    }

    [Fact]
    public void CorruptedFrameFailsChecksumAndEmptyPayloadIsNull()
    {
        var bytes = new PrtclFrame(0x05, "A=1,").FrameBytes;
        bytes[5] = (byte)'B';

        Assert.False(new PrtclFrame(bytes).IsChecksumValid);
        Assert.Null(new PrtclFrame(0x05).PayLoad);
        Assert.True(new PrtclFrame(new PrtclFrame(0x05).FrameBytes).IsChecksumValid);
    }
}
