using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

/// <summary>
/// Sends the battery e-mails to the address the Workbench sets on the device. Each message is
/// written to the mail directory and handed to the device's mail transfer command (sendmail -t
/// takes the recipients from the message). Without an address no mail is sent.
/// </summary>
internal class EmailSender
{
    private static readonly string AddressFilename = Path.Combine(CbCommon.RuntimeDirectory, "email");

    private static EmailSender _instance;
    public static EmailSender Instance => _instance ??= new EmailSender();

    private readonly object syncRoot = new();

    /// <summary>
    /// The recipients as the Workbench set them, joined with "::" (empty when none is set).
    /// </summary>
    public string EmailAddress
    {
        get
        {
            return File.Exists(AddressFilename) ? File.ReadAllText(AddressFilename).Trim() : string.Empty;
        }
        set
        {
            File.WriteAllText(AddressFilename, value ?? string.Empty);
        }
    }

    public Task<bool> SendBatteryEmptyEmailAsync()
    {
        return SendEmailAsync("battery empty",
            $"The battery of {GetDeviceName()} is almost empty ({CbBattery.GetInstance().GetBatteryLevel()} %). Please connect the power supply.");
    }

    public Task<bool> SendBatteryWarningEmailAsync()
    {
        return SendEmailAsync("battery warning",
            $"{GetDeviceName()} has been running on battery for more than 24 hours ({CbBattery.GetInstance().GetBatteryLevel()} %). Please connect the power supply.");
    }

    private static string GetDeviceName()
    {
        return CbHostNameManager.GetName().Trim();
    }

    private Task<bool> SendEmailAsync(string subject, string text)
    {
        return Task.Run(() =>
        {
            try
            {
                string address = EmailAddress;
                if (string.IsNullOrEmpty(address))
                {
                    CbLogger.Info(typeof(EmailSender), $"No e-mail address set, '{subject}' not sent");
                    return false;
                }

                lock (syncRoot)
                {
                    Directory.CreateDirectory(CbCommon.MailDirectory);
                    string filename = Path.Combine(CbCommon.MailDirectory, "message.eml");
                    File.WriteAllText(filename,
                        $"To: {string.Join(", ", address.Split("::", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))}\nSubject: {GetDeviceName()}: {subject}\nContent-Type: text/plain; charset=UTF-8\n\n{text}\n");
                    CbCommon.Bash($"sendmail -t < {filename}", true, 30000);
                }
                CbLogger.Info(typeof(EmailSender), $"'{subject}' sent to {address}");
                return true;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(EmailSender), ex);
                return false;
            }
        });
    }
}
