using System.Reflection;
using Checkbox20_CommonTypes;
using Checkbox20_Device;

namespace Tests.Device;

/// <summary>
/// The battery e-mails, handed to sendmail (the sandbox keeps each message): once per dip of the
/// battery level to the warning level without power supply, and after a day without power.
/// </summary>
[Collection("Device")]
public class BatteryEmailTests(DaemonRun run)
{
    const string Adc = "/sys/bus/iio/devices/iio:device0/in_voltage{0}_raw";
    static readonly string MailDir = Path.Combine(Environment.GetEnvironmentVariable("DEVICE_SANDBOX") ?? "", "mail");

    // named by the time sent (stubs/device/shim.sh), so in name order the newest come last
    static string[] Mails() => Directory.Exists(MailDir) ? Directory.GetFiles(MailDir).Order().ToArray() : [];

    static void SetBatteryAdc(int raw)
    {
        File.WriteAllText(string.Format(Adc, 0), raw.ToString());
        File.WriteAllText(string.Format(Adc, 1), raw.ToString());
    }

    static void MeasureUntil(int level)
    {
        CbBattery.GetInstance().TriggerMonitoring();
        Assert.True(DaemonRun.WaitFor(() => CbBattery.GetInstance().GetBatteryLevel() == level, 5000), $"battery level not {level}");
        Thread.Sleep(300);
    }

    [DeviceFact]
    public void WarningLevelWithoutPowerSendsTheMailOnceToEachStoredAddress()
    {
        var battery = CbBattery.GetInstance();
        battery.PowerSupplyState = new PowerSupplyState(false, false, false, false);
        // as the Workbench's e-mail screen sends them: one address a line, joined with "::"
        EmailSender.Instance.EmailAddress = "service@example.org::chief@example.org";
        int before = Mails().Length;
        try
        {
            MeasureUntil(70);
            SetBatteryAdc(1250); // 3.15 V: 15 %
            MeasureUntil(15);
            MeasureUntil(15);
            Assert.True(DaemonRun.WaitFor(() => Mails().Length > before, 5000), "no mail");
            Thread.Sleep(500);
            var mails = Mails().Skip(before).ToArray();
            Assert.Single(mails);
            Assert.Contains("To: service@example.org, chief@example.org\n", File.ReadAllText(mails[0]));
        }
        finally
        {
            SetBatteryAdc(1470);
            MeasureUntil(70);
        }
    }

    [DeviceFact]
    public void DayWithoutPowerSendsTheWarningMail()
    {
        var battery = CbBattery.GetInstance();
        battery.PowerSupplyState = new PowerSupplyState(false, false, false, false);
        EmailSender.Instance.EmailAddress = "service@example.org";
        MeasureUntil(70);
        int before = Mails().Length;
        // Power lost 25 hours ago.
        typeof(CbBattery).GetField("powerSupplyLostStartTimestamp", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(battery, DateTimeOffset.Now.AddHours(-25));
        MeasureUntil(70);
        Assert.True(DaemonRun.WaitFor(() => Mails().Length > before, 5000), "no mail");
        Assert.Contains("battery warning", File.ReadAllText(Mails().Skip(before).Single()));
    }

    [DeviceFact]
    public void WithoutAddressNoMailIsSent()
    {
        EmailSender.Instance.EmailAddress = "";
        int before = Mails().Length;
        Assert.False(EmailSender.Instance.SendBatteryEmptyEmailAsync().Result);
        Assert.Equal(before, Mails().Length);
    }
}
