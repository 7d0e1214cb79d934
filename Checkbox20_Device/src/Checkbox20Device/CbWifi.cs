using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Checkbox20_CommonTypes;
using Tmds.DBus;
using wpa_supplicant1.DBus;

using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20Device;

/// <summary>
/// Wi-Fi network as the scan list shows it.
/// </summary>
internal class CbWifiNetwork
{
    /// <summary>
    /// Signal and IsConnected are settable because GetNetworkList merges every access point of one
    /// SSID into a single entry.
    /// </summary>
    public CbWifiNetwork(string ssid, int signal, bool isConnected, bool isKnown)
    {
        Ssid = ssid;
        Signal = signal;
        IsConnected = isConnected;
        IsKnown = isKnown;
    }

    public string Ssid { get; }

    /// <summary>
    /// Signal of the strongest access point with this SSID in dBm.
    /// </summary>
    public int Signal { get; set; }

    public bool IsConnected { get; set; }

    public bool IsKnown { get; }
}

/// <summary>
/// Wi-Fi client: drives wpa_supplicant through its D-Bus API (fi.w1.wpa_supplicant1 on the system
/// bus). wpa_supplicant runs with D-Bus control only, so the interface is added here whenever it is
/// missing (after a start or a restart of wpa_supplicant by CbHostApdManager).
/// </summary>
internal class CbWifi
{
    /// <summary>
    /// This is the well-known D-Bus name and root object of wpa_supplicant on the system bus.
    /// </summary>
    private const string WpaServiceName = "fi.w1.wpa_supplicant1";
    private const string WpaObjectPath = "/fi/w1/wpa_supplicant1";
    private const string WifiInterfaceName = "wlan0";
    private const string WpaConfigFilename = "/etc/wpa_supplicant.conf";

    /// <summary>
    /// Milliseconds. Connect polls the state every 200 ms within this window, so that is about 50
    /// reads.
    /// </summary>
    private const int ConnectTimeout = 10_000;
    /// <summary>
    /// With 1 s between tries, this gives up after the fifth failure, about 4 s after the first.
    /// </summary>
    private const int InterfaceRetryCount = 5;

    #region Singleton

    private static CbWifi _instance;

    public static CbWifi GetInstance()
    {
        if (_instance == null)
        {
            _instance = new CbWifi();
        }

        return _instance;
    }

    #endregion Singleton

    private bool _isEnabled = false;

    /// <summary>
    /// Every access builds a new proxy, so a restarted wpa_supplicant is reached without keeping
    /// stale state.
    /// </summary>
    private static IWpaSupplicant1 WpaSupplicant => Connection.System.CreateProxy<IWpaSupplicant1>(WpaServiceName, WpaObjectPath);

    private static IInterface GetInterface()
    {
        ObjectPath path;
        try
        {
            // A DBusException here means wlan0 is not registered. It is then added with the config
            // file so the saved networks load. Any caller therefore also re-adds an interface that
            // is missing.
            path = WpaSupplicant.GetInterfaceAsync(WifiInterfaceName).GetAwaiter().GetResult();
        }
        catch (DBusException)
        {
            path = WpaSupplicant.CreateInterfaceAsync(new Dictionary<string, object>
                {
                    { "Ifname", WifiInterfaceName },
                    { "ConfigFile", WpaConfigFilename }
                }).GetAwaiter().GetResult();
        }

        return Connection.System.CreateProxy<IInterface>(WpaServiceName, path);
    }

    /// <summary>
    /// Waits for wpa_supplicant (it may just be restarting) and returns its Wi-Fi interface.
    /// </summary>
    private static IInterface WaitForInterface()
    {
        // The filter lets the fifth DBusException propagate. Any other exception propagates on the
        // first try.
        for (int i = 1; ; i++)
        {
            try
            {
                return GetInterface();
            }
            catch (DBusException) when (i < InterfaceRetryCount)
            {
                Thread.Sleep(1000);
            }
        }
    }

    private static WpaState GetState(IInterface wpaInterface)
    {
        // Any state string not listed maps to Unknown, which callers treat like "not connected".
        return wpaInterface.GetStateAsync().GetAwaiter().GetResult() switch
        {
            "disconnected" => WpaState.Disconnected,
            "interface_disabled" => WpaState.InterfaceDisabled,
            "inactive" => WpaState.Inactive,
            "scanning" => WpaState.Scanning,
            "authenticating" => WpaState.Authenticating,
            "associating" => WpaState.Associating,
            "associated" => WpaState.Associated,
            "4way_handshake" => WpaState.FourWayHandshake,
            "group_handshake" => WpaState.GroupHandshake,
            "completed" => WpaState.Completed,
            _ => WpaState.Unknown
        };
    }

    private static void StartScan(IInterface wpaInterface)
    {
        // Not awaited: the results arrive as BSS objects, a scan already running is not an error.
        _ = wpaInterface.ScanAsync(new Dictionary<string, object> { { "Type", "active" } })
            .ContinueWith(t => CbLogger.Debug(typeof(CbWifi), $"scan not started: {t.Exception?.InnerException?.Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    private static void SaveConfig(IInterface wpaInterface)
    {
        try
        {
            // A failed save is only logged. The change stays in wpa_supplicant's memory but not in
            // the config file.
            wpaInterface.SaveConfigAsync().GetAwaiter().GetResult();
        }
        catch (DBusException e)
        {
            CbLogger.Warning(typeof(CbWifi), $"wpa_supplicant config not saved: {e.Message}");
        }
    }

    /// <summary>
    /// SSID of a configured network; wpa_supplicant returns it in quotes.
    /// </summary>
    private static string GetNetworkSsid(ObjectPath networkPath)
    {
        var network = Connection.System.CreateProxy<INetwork>(WpaServiceName, networkPath);
        var properties = network.GetPropertiesAsync().GetAwaiter().GetResult();
        // A network without an "ssid" property yields an empty string. Trim removes every leading
        // and trailing quote, e.g. "\"Home\"" gives "Home".
        return properties.TryGetValue("ssid", out object ssid) ? ssid.ToString().Trim('"') : string.Empty;
    }

    private static List<ObjectPath> GetNetworksOf(IInterface wpaInterface, string ssid)
    {
        // This makes one D-Bus property read per configured network. It returns every network with
        // this SSID, so duplicates are all found.
        return wpaInterface.GetNetworksAsync().GetAwaiter().GetResult().Where(n => GetNetworkSsid(n) == ssid).ToList();
    }

    private static string GetCurrentSsid(IInterface wpaInterface)
    {
        var networkPath = wpaInterface.GetCurrentNetworkAsync().GetAwaiter().GetResult();
        // "/" is the object path wpa_supplicant reports when no network is current.
        return networkPath.ToString() == "/" ? string.Empty : GetNetworkSsid(networkPath);
    }

    private static string GetIpAddress()
    {
        var wifiInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == WifiInterfaceName);
        // Only the first IPv4 address is used. The result is empty when wlan0 does not exist or
        // has no IPv4 address yet.
        var address = wifiInterface?.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        return address?.Address.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Thresholds are in dBm and each is inclusive: -50 gives Best, -65 gives Ok, -80 gives Bad,
    /// -81 gives VeryBad.
    /// </summary>
    private static WifiMetric ToWifiMetric(int signal)
    {
        if (signal >= -50) return WifiMetric.Best;
        if (signal >= -60) return WifiMetric.Super;
        if (signal >= -70) return WifiMetric.Ok;
        if (signal >= -80) return WifiMetric.Bad;
        return WifiMetric.VeryBad;
    }

    /// <summary>
    /// Startup with Wi-Fi enabled: takes the interface into wpa_supplicant and scans.
    /// </summary>
    public void Init()
    {
        Enable();
    }

    public bool Enable()
    {
        // The flag is set before the attempt, so it stays true even when Enable returns false.
        _isEnabled = true;
        try
        {
            // WaitForInterface is used here instead of GetInterface because wpa_supplicant may
            // still be starting.
            StartScan(WaitForInterface());
            CbLogger.Info(typeof(CbWifi), "wifi enabled");
            return true;
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
            return false;
        }
    }

    /// <summary>
    /// Disconnects and takes the interface out of wpa_supplicant; the saved networks stay in its
    /// config file.
    /// </summary>
    public bool Disable()
    {
        // The flag is cleared first, so status queries report Disabled even if the calls below
        // fail. Disable always returns true.
        _isEnabled = false;
        try
        {
            var path = WpaSupplicant.GetInterfaceAsync(WifiInterfaceName).GetAwaiter().GetResult();
            // Disconnect before removing the interface, so the link is dropped even though the
            // interface is taken out.
            Connection.System.CreateProxy<IInterface>(WpaServiceName, path).DisconnectAsync().GetAwaiter().GetResult();
            WpaSupplicant.RemoveInterfaceAsync(path).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // No wpa_supplicant or no interface: Wi-Fi is down already.
            CbLogger.Debug(typeof(CbWifi), $"wifi disable: {e.Message}");
        }

        CbLogger.Info(typeof(CbWifi), "wifi disabled");
        return true;
    }

    public void StopWpaSupplicant()
    {
        Bash("systemctl stop wpa_supplicant");
        CbLogger.Info(typeof(CbWifi), "wpa_supplicant stopped");
    }

    /// <summary>
    /// Removes all saved networks (factory reset).
    /// </summary>
    public void ForgetAll()
    {
        try
        {
            var wpaInterface = GetInterface();
            // The networks are removed in memory first. SaveConfig then writes the emptied list to
            // the file.
            wpaInterface.RemoveAllNetworksAsync().GetAwaiter().GetResult();
            SaveConfig(wpaInterface);
            CbLogger.Info(typeof(CbWifi), "all wifi networks removed");
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
        }
    }

    /// <summary>
    /// Connection info text (as CbHostApdManager's): empty while not connected.
    /// </summary>
    public string GetConnectionInfo()
    {
        try
        {
            if (_isEnabled)
            {
                var wpaInterface = GetInterface();
                if (GetState(wpaInterface) == WpaState.Completed)
                {
                    // The IP address may be empty right after association, before an address is
                    // assigned.
                    return $"ssid={GetCurrentSsid(wpaInterface)}\n" +
                           $"ip_address={GetIpAddress()}\n";
                }
            }
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
        }

        return string.Empty;
    }

    public WifiMetric GetActualWifiSignalMetric()
    {
        if (!_isEnabled)
        {
            return WifiMetric.Disabled;
        }

        try
        {
            var wpaInterface = GetInterface();
            if (GetState(wpaInterface) != WpaState.Completed)
            {
                return WifiMetric.Unknown;
            }

            // The current BSS is read only in the Completed state, where it points at the
            // associated access point.
            var bss = Connection.System.CreateProxy<IBSS>(WpaServiceName, wpaInterface.GetCurrentBSSAsync().GetAwaiter().GetResult());
            return ToWifiMetric(bss.GetSignalAsync().GetAwaiter().GetResult());
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
            return WifiMetric.Unknown;
        }
    }

    /// <summary>
    /// Networks of the last scan, one entry per SSID, and starts the next scan. Hidden networks
    /// (SSID empty or all zero bytes) are left out.
    /// </summary>
    public List<CbWifiNetwork> GetNetworkList()
    {
        // Disabled Wi-Fi yields an empty list, so Connect also fails while disabled.
        List<CbWifiNetwork> res = [];

        if (!_isEnabled)
        {
            return res;
        }

        var wpaInterface = GetInterface();
        var isCompleted = GetState(wpaInterface) == WpaState.Completed;
        // This is read in every state but only used when isCompleted is true.
        var currentBss = wpaInterface.GetCurrentBSSAsync().GetAwaiter().GetResult();
        // Known means an exact string match with the unquoted SSID of a configured network.
        var knownSsids = wpaInterface.GetNetworksAsync().GetAwaiter().GetResult().Select(GetNetworkSsid).ToList();

        foreach (var bssPath in wpaInterface.GetBSSsAsync().GetAwaiter().GetResult())
        {
            var bss = Connection.System.CreateProxy<IBSS>(WpaServiceName, bssPath);
            // The raw SSID bytes are decoded as UTF-8. Ssid later compares this decoded text.
            var ssid = Encoding.UTF8.GetString(bss.GetSSIDAsync().GetAwaiter().GetResult());
            int signal = bss.GetSignalAsync().GetAwaiter().GetResult();
            var isConnected = isCompleted && bssPath.Equals(currentBss);

            // Hidden networks report an empty SSID or one made only of NUL bytes. For example,
            // four zero bytes trim to length 0.
            if (ssid.Trim('\0').Length == 0)
            {
                continue;
            }

            // One entry per SSID keeps the strongest signal and counts as connected if any of its
            // BSSs is. For example, -72 and -58 give -58. IsKnown comes from the first BSS, which
            // is the same for every BSS of that SSID.
            var entry = res.FirstOrDefault(n => n.Ssid == ssid);
            if (entry == null)
            {
                res.Add(new CbWifiNetwork(ssid, signal, isConnected, knownSsids.Contains(ssid)));
            }
            else
            {
                entry.Signal = Math.Max(entry.Signal, signal);
                entry.IsConnected |= isConnected;
            }
        }

        // The next scan starts after the results are read, so each call returns what the previous
        // scan found.
        StartScan(wpaInterface);

        return res;
    }

    /// <summary>
    /// Connects to a network of the scan list; a network saved before under this SSID is replaced.
    /// A network that does not connect within the timeout is not kept.
    /// </summary>
    /// <returns>"Success" or "Error"</returns>
    public string Connect(string ssid, string password)
    {
        try
        {
            // The SSID must appear in the current scan results. This call also starts a new scan.
            if (!GetNetworkList().Any(n => n.Ssid == ssid))
            {
                CbLogger.Warning(typeof(CbWifi), $"wifi {ssid} not found");
                return "Error";
            }

            var wpaInterface = GetInterface();
            // Older entries for this SSID are removed so that only the new credentials remain
            // configured.
            foreach (var networkPath in GetNetworksOf(wpaInterface, ssid))
            {
                wpaInterface.RemoveNetworkAsync(networkPath).GetAwaiter().GetResult();
            }

            var args = new Dictionary<string, object> { { "ssid", ssid } };
            if (string.IsNullOrEmpty(password))
            {
                // A null or empty password means an open network with no key management.
                args.Add("key_mgmt", "NONE");
            }
            else
            {
                args.Add("psk", password);
            }

            var path = wpaInterface.AddNetworkAsync(args).GetAwaiter().GetResult();
            wpaInterface.SelectNetworkAsync(path).GetAwaiter().GetResult();

            // The deadline uses wall-clock time: 10 s after the network is selected.
            var timeout = DateTime.Now.AddMilliseconds(ConnectTimeout);
            while (GetState(wpaInterface) != WpaState.Completed)
            {
                if (DateTime.Now > timeout)
                {
                    // Networks removed above for this SSID are not restored. The config file keeps
                    // them until the next save.
                    wpaInterface.RemoveNetworkAsync(path).GetAwaiter().GetResult();
                    CbLogger.Warning(typeof(CbWifi), $"wifi {ssid} not connected");
                    return "Error";
                }

                Thread.Sleep(200);
            }

            // The config is saved only after a successful connection.
            SaveConfig(wpaInterface);
            CbLogger.Info(typeof(CbWifi), $"wifi {ssid} connected");
            return "Success";
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
            return "Error";
        }
    }

    /// <returns>"Success", or "Error" if not connected to this SSID</returns>
    public string Disconnect(string ssid)
    {
        try
        {
            var wpaInterface = GetInterface();
            // Only the SSID that is connected right now can be disconnected.
            if (GetState(wpaInterface) != WpaState.Completed || GetCurrentSsid(wpaInterface) != ssid)
            {
                return "Error";
            }

            wpaInterface.DisconnectAsync().GetAwaiter().GetResult();
            CbLogger.Info(typeof(CbWifi), $"wifi {ssid} disconnected");
            return "Success";
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
            return "Error";
        }
    }

    /// <returns>"Success", or "Error" if no network is saved under this SSID</returns>
    public string Forget(string ssid)
    {
        try
        {
            var wpaInterface = GetInterface();
            var networks = GetNetworksOf(wpaInterface, ssid);
            // Error when nothing is configured under this SSID, including when the SSID is
            // unknown.
            if (networks.Count == 0)
            {
                return "Error";
            }

            foreach (var networkPath in networks)
            {
                wpaInterface.RemoveNetworkAsync(networkPath).GetAwaiter().GetResult();
            }

            SaveConfig(wpaInterface);
            CbLogger.Info(typeof(CbWifi), $"wifi {ssid} forgotten");
            return "Success";
        }
        catch (Exception e)
        {
            CbLogger.Error(typeof(CbWifi), e);
            return "Error";
        }
    }
}
