/*
 * Controls the hostapd access point through shell commands and by editing /etc/hostapd.conf in
 * place. Start, Init, ChangePassword and SetCountry each find the current ssid, wpa_passphrase or
 * country_code line and replace it only if it differs, then write and sync the file. All of them
 * except Start then call Restart to apply the change. Restart and Start stop wpa_supplicant and
 * hostapd, start hostapd, poll hostapd_cli status for about three seconds, and then start
 * wpa_supplicant again.
 */
using System.Diagnostics;
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

/// <summary>
/// HOSTAPD manager
/// </summary>
internal static class CbHostApdManager
{
    private const string HostApConfigFilename = "/etc/hostapd.conf";

    /// <summary>
    /// Milliseconds the start-up poll waits for hostapd to report ENABLED.
    /// </summary>
    private const int EnableTimeout = 3000;

    /// <summary>
    /// Check if HOSTAPD is enabled
    /// </summary>
    /// <returns>true, if enabled; false, if disabled</returns>
    private static bool IsHostApdEnabled()
    {
        var result = CbCommon.Bash("hostapd_cli status");

        if (String.IsNullOrEmpty(result) || result.Contains("state") == false)
        {
            return false;
        }

        // Cuts the output at the first state= so only that field and what follows is tested;
        // output without "state" counts as disabled.
        result = result.Substring(result.IndexOf("state="));

        return result.Contains("state=ENABLED");
    }

    /// <summary>
    /// wait for hostapd start
    /// </summary>
    /// <param name="timeout">start-timeout</param>
    /// <returns>true, if started in time; otherwise false</returns>
    private static bool WaitForEnabledState(int timeout)
    {
        var stopWatch = new Stopwatch();
        stopWatch.Restart();

        // Checks immediately, then once per second, and returns false after the first sleep that
        // pushes the elapsed time past the timeout.
        while (IsHostApdEnabled() == false)
        {
            Thread.Sleep(1000);

            if (stopWatch.ElapsedMilliseconds > timeout)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Queried live from hostapd_cli on each read; nothing is cached.
    /// </summary>
    public static bool IsStarted => IsHostApdEnabled();

    /// <summary>
    /// read connection info for barrel to build hotspot WiFi-stick
    /// </summary>
    /// <returns>info text</returns>
    public static string GetConnectionInfo()
    {
        // The hotspot name is the current hostname; the IP address is a fixed string.
        return $"hotspot={CbHostNameManager.GetName()}\n" +
               $"ip_address=192.168.122.1\n";
    }

    /// <summary>
    /// Restart HOSTAPD (mainly used to fix wifi issues!)
    /// </summary>
    public static void Restart()
    {
        CbCommon.Bash("systemctl stop wpa_supplicant");
        CbCommon.Bash("systemctl stop hostapd");
        CbLogger.Info(typeof(CbHostApdManager), $"hostapd stopped");

        CbCommon.Bash("systemctl start hostapd");

        // The result isn't checked, so wpa_supplicant is started again even if hostapd didn't
        // reach ENABLED in time.
        WaitForEnabledState(EnableTimeout);

        CbCommon.Bash("systemctl start wpa_supplicant");

        CbLogger.Info(typeof(CbHostApdManager), $"hostapd started");
    }

    /// <summary>
    /// Start HOSTAPD
    /// </summary>
    public static void Start()
    {
        CbCommon.Bash("systemctl stop wpa_supplicant");
        CbCommon.Bash("systemctl stop hostapd");
        CbLogger.Info(typeof(CbHostApdManager), $"hostapd stopped");

        // Unlike Init, Start always restarts the services, and first rewrites the ssid line when
        // it doesn't match the hostname.
        var hotspotName = $"ssid={CbHostNameManager.GetName()}";
        var confContent = File.ReadAllText(HostApConfigFilename);
        if (confContent.Contains(hotspotName) == false)
        {
            // Takes the text from the first ssid= up to the next newline as the old line. If the
            // file has no ssid= line, or that line has no trailing newline, an IndexOf result of
            // -1 makes Substring throw.
            var oldHotspotName = confContent.Substring(confContent.IndexOf("ssid="));
            oldHotspotName = oldHotspotName.Substring(0, oldHotspotName.IndexOf('\n')).Trim();

            confContent = confContent.Replace(oldHotspotName, hotspotName);
            File.WriteAllText(HostApConfigFilename, confContent);

            // Flushes the edited file to storage before hostapd is started again.
            CbCommon.Bash("sync");

            CbLogger.Info(typeof(CbHostApdManager), $"ssid changed to {hotspotName}");
        }

        CbCommon.Bash("systemctl start hostapd");

        WaitForEnabledState(EnableTimeout);

        CbCommon.Bash("systemctl start wpa_supplicant");

        CbLogger.Info(typeof(CbHostApdManager), $"hostapd started");
    }


    /// <summary>
    /// Stop HOSTAPD
    /// </summary>
    public static void Stop()
    {
        // Only hostapd is stopped; wpa_supplicant is left running as it was.
        CbCommon.Bash("systemctl stop hostapd");
        CbLogger.Info(typeof(CbHostApdManager), $"hostapd stopped");
    }

    /// <summary>
    /// change wifi-password
    /// </summary>
    /// <param name="password">new password</param>
    public static void ChangePassword(string password)
    {
        var passwordLine = $"wpa_passphrase={password}";
        var confContent = File.ReadAllText(HostApConfigFilename);
        // If the line already matches, nothing is written and no restart happens, so setting the
        // same password again has no effect.
        if (confContent.Contains(passwordLine) == false)
        {
            var oldPasswordLine = confContent.Substring(confContent.IndexOf("wpa_passphrase="));
            oldPasswordLine = oldPasswordLine.Substring(0, oldPasswordLine.IndexOf('\n')).Trim();

            confContent = confContent.Replace(oldPasswordLine, passwordLine);
            File.WriteAllText(HostApConfigFilename, confContent);

            CbCommon.Bash("sync");

            CbLogger.Info(typeof(CbHostApdManager), $"hotspot-password has been changed");

            // Restarts hostapd so the new passphrase takes effect.
            Restart();
        }
    }

    /// <summary>
    /// change wifi-country-code
    /// </summary>
    /// <param name="countryCode">new country-code</param>
    public static void SetCountry(string countryCode)
    {
        var countryLine = $"country_code={countryCode}";
        var confContent = File.ReadAllText(HostApConfigFilename);
        // Same read, replace, sync and restart sequence as the password change, applied to the
        // country_code line.
        if (confContent.Contains(countryLine) == false)
        {
            var oldCountryLine = confContent.Substring(confContent.IndexOf("country_code="));
            oldCountryLine = oldCountryLine.Substring(0, oldCountryLine.IndexOf('\n')).Trim();

            confContent = confContent.Replace(oldCountryLine, countryLine);
            File.WriteAllText(HostApConfigFilename, confContent);

            CbCommon.Bash("sync");

            CbLogger.Info(typeof(CbHostApdManager), $"countrycode has been changed");

            Restart();
        }
    }

    /// <summary>
    /// Perform hostapd configuration on startup
    /// </summary>
    public static void Init()
    {
        // Called at boot when WiFi is enabled; hostapd is restarted only when the ssid had to be
        // changed to match the hostname.
        var hotspotName = $"ssid={CbHostNameManager.GetName()}";
        var confContent = File.ReadAllText(HostApConfigFilename);
        if (confContent.Contains(hotspotName) == false)
        {
            var oldHotspotName = confContent.Substring(confContent.IndexOf("ssid="));
            oldHotspotName = oldHotspotName.Substring(0, oldHotspotName.IndexOf('\n')).Trim();

            confContent = confContent.Replace(oldHotspotName, hotspotName);

            File.WriteAllText(HostApConfigFilename, confContent);

            CbCommon.Bash("sync");

            CbLogger.Info(typeof(CbHostApdManager), $"ssid changed to {hotspotName}");

            Restart();
        }
    }
}
