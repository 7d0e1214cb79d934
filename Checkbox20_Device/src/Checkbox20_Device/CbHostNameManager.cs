/*
 * Derives the device hostname from the stored serial number and writes it to /etc/hostname only
 * when it differs, restarting connman in that case. GetName reads the file back.
 */
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

/// <summary>
/// hostname manager (just update/create on demand)
/// </summary>
internal static class CbHostNameManager
{
    private const string HostNameFilename = "/etc/hostname";

    public static void Update()
    {
        string hostname;

        // 0xFFFF selects the device-tree serial, with trailing NUL characters removed. Otherwise
        // the stored serial is padded to five digits, so 42 becomes Checkbox20-00042.
        if (CbParameters.GetInstance().SerialNumber.Value == 0xFFFF)
        {
            //read serial from fuse
            hostname = "Checkbox20-" + File.ReadAllText("/proc/device-tree/serial-number").TrimEnd('\0');
        }
        else
        {
            hostname = $"Checkbox20-{CbParameters.GetInstance().SerialNumber.Value:D5}";
        }

        if (File.ReadAllText(HostNameFilename) != hostname)
        {
            File.WriteAllText(HostNameFilename, hostname);

            //re-initialize mDNS too
            CbCommon.Bash("systemctl restart connman");
        }
    }

    public static string GetName()
    {
        // Returns the raw file text, which matches what Update wrote once Update has run.
        return File.ReadAllText(HostNameFilename);
    }
}
