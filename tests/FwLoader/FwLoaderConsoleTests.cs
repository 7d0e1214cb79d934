namespace Tests.FwLoader;

/// <summary>
/// FwLoaderConsole as the daemon starts it: working directory with a fw_ folder, --portName of the MCU UART.
/// The simulated MCU starts with bootloader 0.1.0 and user program 0.0.18.
/// </summary>
public class FwLoaderConsoleTests
{
    [Fact]
    public void UserProgramUpdateFlashesTheHexFile()
    {
        using var run = new LoaderRun();
        run.StartMcu();
        // 769 bytes from 0x2000: the last byte sits alone at the start of a block
        var user = LoaderRun.WriteHex(Path.Combine(run.FwFolder("fw_Checkbox_x_V1.2.3"), "Transponder_user_0.0.19.hex"), 0x2000, "version=V0.0.19,", 769);

        Assert.Equal(0, run.RunLoader("--portName:" + run.Port, "--devicename:Checkbox20-00000"));
        Assert.Equal(user, run.Flash(0x2000, user.Length));
        Assert.False(File.Exists(Path.Combine(run.Dir, "state.state")));
    }

    [Fact]
    public void UserProgramWithASegmentAddressRecordIsFlashedAtSegmentTimesSixteenPlusOffset()
    {
        using var run = new LoaderRun();
        run.StartMcu();
        // segment 0x0100: base 0x1000, offsets from 0x1000
        var user = LoaderRun.WriteHex(Path.Combine(run.FwFolder("fw_Checkbox_x_V1.2.3"), "Transponder_user_0.0.19.hex"), 0x2000, "version=V0.0.19,", 100, 0x0100);

        Assert.Equal(0, run.RunLoader("--portName:" + run.Port));
        Assert.Equal(user, run.Flash(0x2000, user.Length));
    }

    [Fact]
    public void FlashDumpHexStartsWithItsUpperAddressAndEndsWithTheShortLastLine()
    {
        // 17 bytes from 0x00012000: the upper 16 bits first, then 16 bytes and 1 byte
        Assert.Equal(":020000040001F9\r\n:10200000" + new string('0', 32) + "D0\r\n:0120100000CF\r\n:00000001FF\r\n",
            Syvetra.FwComm.ConvertToIntexHexString(new string('0', 34), 0x00012000));
    }

    [Fact]
    public void BootloaderUpdateWritesBootBllAndUserProgramAgain()
    {
        using var run = new LoaderRun();
        run.StartMcu();
        string fw = run.FwFolder("fw_Checkbox_x_V1.2.4");
        var boot = LoaderRun.WriteHex(Path.Combine(fw, "Transponder_boot_0.2.0.hex"), 0x0000, "bootversion=V0.2.0,", 600);
        var bll = LoaderRun.WriteHex(Path.Combine(fw, "Transponder_bll_0.2.0.hex"), 0x8000, "bll", 300);
        // same user version as the MCU: written again only because the bootloader changed
        var user = LoaderRun.WriteHex(Path.Combine(fw, "Transponder_user_0.0.18.hex"), 0x2000, "version=V0.0.18,", 400);

        Assert.Equal(0, run.RunLoader("--portName:" + run.Port));
        Assert.Equal(boot, run.Flash(0x0000, boot.Length));
        Assert.Equal(bll, run.Flash(0x8000, bll.Length));
        Assert.Equal(user, run.Flash(0x2000, user.Length));
    }

    [Fact]
    public void MissingFolderOrPortEndsWithItsCode()
    {
        using var run = new LoaderRun();
        Assert.Equal(2, run.RunLoader("--portName:" + run.Port));
        Assert.Equal(160, run.RunLoader("--devicename:Checkbox20-00000"));
    }
}

/// <summary>A failed update keeps its state file and forces the update on the next run.</summary>
public class FwLoaderResumeTests
{
    [Fact]
    public void NakOnEveryBlockFailsThenNextRunResumesAndSucceeds()
    {
        using var run = new LoaderRun();
        run.StartMcu();
        File.WriteAllText(Path.Combine(run.McuState, "nak"), "");
        var user = LoaderRun.WriteHex(Path.Combine(run.FwFolder("fw_Checkbox_x_V1.2.3"), "Transponder_user_0.0.19.hex"), 0x2000, "version=V0.0.19,", 300);

        Assert.NotEqual(0, run.RunLoader("--portName:" + run.Port));
        string state = File.ReadAllText(Path.Combine(run.Dir, "state.state"));
        Assert.Contains("<ForceUpdate>true</ForceUpdate>", state);

        File.Delete(Path.Combine(run.McuState, "nak"));
        Assert.Equal(0, run.RunLoader("--portName:" + run.Port));
        Assert.Equal(user, run.Flash(0x2000, user.Length));
        Assert.False(File.Exists(Path.Combine(run.Dir, "state.state")));
    }
}
