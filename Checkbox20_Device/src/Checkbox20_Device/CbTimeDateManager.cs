/*
 * Manages the device clock through timedatectl and parses its text output on every call. Init
 * rewrites the zone list in /tmp/timezones, reapplies the zone saved in tz.info (or the default
 * when that file is absent), then enables NTP. SetTimezone is the only writer of tz.info, and it
 * writes only when the reported zone differs. GetTimezonesStrings reads the list that Init
 * produced, so Init has to run first.
 */
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

static class CbTimeDateManager
{
    private const string TimezonesTempFilename = "/tmp/timezones";
    private const string TimezoneInfoFile = "/mnt/userdata/rtdata/tz.info";
    private const string DefaultTimezoneStr = "Europe/Vienna";

    private static bool IsNtpEnabled()
    {
        // NTP counts as enabled when a timedatectl line mentions "NTP service" with the value
        // "active" ("inactive" does not count).
        var lines = CbCommon.Bash("timedatectl", true).Split(Environment.NewLine);
        foreach (var line in lines)
        {
            if (line.Contains("NTP service") && line.Contains(": active"))
            {
                return true; 
            }
        }

        return false;
    }

    private static string GetCurrentSetTimezoneString()
    {
        // Only the first output line of timedatectl show --value is returned, and IsTimezoneSet
        // and GetCurrentTimezoneId treat it as the zone id. The other lines are dropped.
        var lines = CbCommon.Bash("timedatectl show --value", true).Split(Environment.NewLine);
        if (lines is { Length: > 0 })
        {
            return lines[0];
        }
        
        return string.Empty;
    }

    private static bool IsTimezoneSet(string timezoneStr)
    {
        // This is a substring match, not equality: with a current zone of Etc/UTC, a request for
        // UTC counts as already set and nothing is changed.
        return GetCurrentSetTimezoneString().Contains(timezoneStr);
    }

    private static void EnableNtp()
    {
        if (!IsNtpEnabled())
        {
            CbCommon.Bash("timedatectl set-ntp true", true);
            CbLogger.Info(typeof(CbTimeDateManager), "ntp enabled");
        }
    }

    private static bool IsNtpAvailable()
    {
        CbLogger.Debug(typeof(CbTimeDateManager), "IsNtpAvailable...");
        if (!IsNtpEnabled())
        {
            return false;
        }
		
        string ntpServerIp = null;
        var lines = CbCommon.Bash("timedatectl show-timesync", true).Split(Environment.NewLine);
        foreach (var line in lines)
        {
            // When several lines mention ServerAddress, the last one wins, and the address is the
            // text after the first '='.
            if (line.Contains("ServerAddress"))
            {
                ntpServerIp = line.Split('=')[1];
                CbLogger.Debug(typeof(CbTimeDateManager), $"Found NTP-Server: {ntpServerIp}");
            }
        }

        if (!string.IsNullOrEmpty(ntpServerIp))
        {
            try
            {
                CbLogger.Debug(typeof(CbTimeDateManager), "Perform ping...");
                var ping = new Ping();
                // A single ping with a 1000 ms timeout decides availability, and only
                // PingException is caught here.
                if (ping.Send(ntpServerIp, 1000).Status == IPStatus.Success)
                {
                    CbLogger.Debug(typeof(CbTimeDateManager), "... ping successful");
                    return true;
                }

                CbLogger.Debug(typeof(CbTimeDateManager), "... ping not successful");
            }
            catch (PingException ex)
            {
                CbLogger.Debug(typeof(CbTimeDateManager), $"Ping exception occurred: {ex}");
            }
        }
        
        CbLogger.Debug(typeof(CbTimeDateManager), "NTP is not available!");
        return false;
    }

    private static void RestoreFromHwClock()
    {
        CbCommon.Bash("hwclock -su", true);
    }

    public static bool IsTimezoneConfigured()
    {
        return File.Exists(TimezoneInfoFile);
    }

    public static string[] GetTimezonesStrings()
    {
        return File.ReadAllLines(TimezonesTempFilename);
    }

    public static string GetCurrentTimezoneId()
    {
        return GetCurrentSetTimezoneString();
    }

    public static void SetTimezone(string timezoneStr)
    {
        // The name is concatenated into a shell command, so only letters, digits, _, +, - and /
        // pass, and at least one character is required. Null becomes empty and fails.
        // America/New_York passes, while a value with a space or a semicolon is logged and
        // ignored.
        if (!Regex.IsMatch(timezoneStr ?? string.Empty, @"^[A-Za-z0-9_+\-/]+$"))
        {
            CbLogger.Info(typeof(CbTimeDateManager), "invalid time zone " + timezoneStr);
            return;
        }

        if (!IsTimezoneSet(timezoneStr))
        {
            CbCommon.Bash("timedatectl set-timezone " + timezoneStr, true);
            File.WriteAllText(TimezoneInfoFile, timezoneStr);
            CbLogger.Info(typeof(CbTimeDateManager), "set time zone to " + timezoneStr);
        }
    }

    public static void Init()
    {
	    // The list is appended with >>, so a file left over from an earlier run must be removed
	    // first or every zone would appear twice.
	    if (File.Exists(TimezonesTempFilename))
        {
            File.Delete(TimezonesTempFilename);
        }
        CbCommon.Bash("timedatectl list-timezones >> /tmp/timezones", true);
        
        if (File.Exists(TimezoneInfoFile))
        {
            var timezoneStr = File.ReadAllText(TimezoneInfoFile);
            // An existing but empty tz.info leaves the system zone untouched instead of falling
            // back to the default.
            if (!string.IsNullOrEmpty(timezoneStr))
            {
                SetTimezone(timezoneStr);
            }
        }
        else
        {
            SetTimezone(DefaultTimezoneStr);
        }

        EnableNtp();
    }
}
