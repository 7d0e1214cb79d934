/*
 * Shows the Wi-Fi networks and Bluetooth devices that the connected device reports, and lets the
 * user act on them; it also forwards hotspot password and email address changes. There is one
 * background thread for each radio. Each thread wakes once a second and, while enabled and while
 * the link is up, runs a small state machine. In Scanning it polls the device list every few ticks
 * and merges the reply into an observable collection on the UI thread. When an entry carries a
 * pending ConnectionState, the thread switches to the matching state, sends one request, hands the
 * reply to that entry, and returns to Scanning. The Loaded handler and the tab focus handlers
 * start each thread at most once and flip the enabled flags, so only the visible tab's thread does
 * work. These flags and the state fields are shared between the UI thread and the worker threads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using log4net;
using Syvetra.Tools;
using CheckBox5_1_Workbench.Comm;
using System.Windows.Threading;
using System.Threading;
using System.Timers;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbCheckbox20.xaml
    /// </summary>
    public partial class CbCheckbox20 : System.Windows.Controls.UserControl, IDataUpdatedReceiver, IAsyncInitializer, IInitializer
    {
        /// <summary>
        /// A single logger shared by all instances. Exceptions caught on both worker threads are
        /// written here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(CheckboxComm));

        /// <summary>
        /// This counts Scanning ticks, not seconds. The countdown in WifiThread reads the list on
        /// the first Scanning tick and then on every sixth one (five skipped ticks, then a read).
        /// For Bluetooth, the value 2 gives a read on every third tick. A tick is about one second
        /// plus the time the request takes.
        /// </summary>
        private const int WifiScanIntervalCount = 5;
        private const int BluetoothScanIntervalCount = 2;

        private System.Timers.Timer _getDeviceTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// Index of the entry that was last given Focus, so that it can be given UnFocus when the
        /// selection moves. A value of -1 means nothing has been selected yet.
        /// </summary>
        private int oldSelectedWlanIndex = -1;
        private int oldSelectedBluetoothIndex = -1;

        /// <summary>
        /// Active is the loop condition of the thread and means it has been started. The shown code
        /// only ever sets it to true, so a started thread keeps looping until the process ends; it
        /// is a background thread, so it does not keep the process alive. Enabled only controls
        /// whether a tick does any work.
        /// </summary>
        private bool isWifiThreadActive = false;
        private bool isWifiThreadEnabled = true;

        private bool isBluetoothThreadActive = false;
        private bool isBluetoothThreadEnabled = true;

        /// <summary>
        /// Current step of the Wi-Fi state machine. It starts at Scanning, so the first enabled and
        /// connected tick reads the device list straight away.
        /// </summary>
        private WifiState wifiState = WifiState.Scanning;
        private BluetoothState bluetoothState = BluetoothState.Scanning;

        /// <summary>
        /// Bound by the XAML once Loaded sets DataContext to this control. The worker threads read
        /// these collections with Any and FirstOrDefault, but every add and remove is made inside
        /// Dispatcher.Invoke. A WPF collection view bound to an ObservableCollection needs its
        /// changes to arrive on the dispatcher thread.
        /// </summary>
        public ObservableCollection<CbCheckbox20WlanEntry> WLanEntries { get; set; } = new ObservableCollection<CbCheckbox20WlanEntry>();
        public ObservableCollection<CbCheckbox20BluetoothEntry> BluetoothEntries { get; set; } = new ObservableCollection<CbCheckbox20BluetoothEntry>();
        /// <summary>
        /// Only builds the XAML tree. No thread is started until Loaded runs or a tab gets focus.
        /// </summary>
        public CbCheckbox20()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Worker loop for the Wi-Fi tab. Each pass sleeps for one second and then does at most one
        /// thing: change state, run one refresh, or send one connect, disconnect or forget request.
        /// Every action state goes back to Scanning in a finally block, so a failed request cannot
        /// leave the machine stuck in that state.
        /// </summary>
        private void WifiThread()
        {
            // Local countdown that is kept between loop passes. It starts at 0, so the first
            // Scanning tick with nothing pending reads the list at once.
            int refreshAfter = 0;

            while (isWifiThreadActive)
            {
                // The sleep comes before the checks. Clearing the enabled flag therefore takes
                // effect within about one second, and a thread started by a tab handler first
                // polls one second later.
                System.Threading.Thread.Sleep(1000);
                if (isWifiThreadEnabled)
                {
                    if (CommInterface.IsConnected)
                    {
                        try
                        {
                            // Invoke is synchronous. The worker waits until the UI thread has
                            // turned on the spinner, and then sends its request.
                            Dispatcher.Invoke(() =>
                            {
                                wifiScanProgressbar.IsIndeterminate = true;
                            });

                            switch (wifiState)
                            {
                                // No scanning happens while any entry is PrepareForConnecting.
                                // Once no entry is in that state, the next tick goes back to
                                // Scanning.
                                case WifiState.Idle:
                                    if (WLanEntries.Any(e => e.ConnectionState == WifiConnectionState.PrepareForConnecting) == false)
                                    {
                                        //Scan wifi               
                                        wifiState = WifiState.Scanning;
                                    }
                                    break;
                                case WifiState.Scanning:
                                    {
                                        TTKeyValueStr keyValueStr = null;
                                        // The order of these checks sets the priority:
                                        // PrepareForConnecting, then Connecting, Disconnecting,
                                        // Forgetting, and last the refresh. Because the refresh is
                                        // the last else-if, the countdown only moves on ticks
                                        // where nothing is pending. An action therefore delays the
                                        // next list read instead of using it up.
                                        if (WLanEntries.Any(e => e.ConnectionState == WifiConnectionState.PrepareForConnecting))
                                        {
                                            wifiState = WifiState.Idle;
                                        }

                                        //Changed on active change. Let control run for some time.
                                        else if (WLanEntries.Any(e => e.ConnectionState == WifiConnectionState.Connecting))
                                        {
                                            wifiState = WifiState.Connecting;
                                        }

                                        else if (WLanEntries.Any(e => e.ConnectionState == WifiConnectionState.Disconnecting))
                                        {
                                            wifiState = WifiState.Disconnecting;
                                        }

                                        else if (WLanEntries.Any(e => e.ConnectionState == WifiConnectionState.Forgetting))
                                        {
                                            wifiState = WifiState.Forgetting;
                                        }

                                        else if (refreshAfter-- == 0)
                                        {
                                            refreshAfter = WifiScanIntervalCount;
                                            // A blocking request made on this worker thread. A
                                            // null reply, or a reply without a Result, skips the
                                            // merge, and the current list stays as it is.
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.READ_WIFI_DEVICES);
                                            if (eAr != null && eAr.Result != null)
                                            {
                                                keyValueStr = (TTKeyValueStr)eAr.Result;
                                                if (keyValueStr.ContainsKey("DEVICES"))
                                                {
                                                    Dispatcher.Invoke(() =>
                                                    {
                                                        try
                                                        {
                                                            // Mark and sweep. Every entry is marked stale first,
                                                            // and the loop after the merge removes the entries
                                                            // that are still stale. An entry survives only if
                                                            // the merge below sets IsUpToDate back to true.
                                                            foreach (CbCheckbox20WlanEntry e in WLanEntries)
                                                            {
                                                                e.IsUpToDate = false;
                                                            }

                                                            foreach (TTKeyValueStr device in keyValueStr["DEVICES"].ToKeyValueStrArray())
                                                            {
                                                                // The C# literal "\\x00" is the four characters
                                                                // backslash, x, 0, 0, not a NUL character. An SSID
                                                                // whose text contains that sequence is neither added
                                                                // nor updated, so an existing entry with that SSID
                                                                // is swept away.
                                                                if (!((string)device["SSID"]).Contains("\\x00"))
                                                                {
                                                                    // The SSID is the key. If one reply lists the same
                                                                    // SSID twice, the first occurrence creates the entry
                                                                    // and the second one updates it. This check also
                                                                    // keeps the collection free of duplicates, so the
                                                                    // SingleOrDefault below finds at most one match.
                                                                    if (WLanEntries.Any(e => e.SSIDName == (string)device["SSID"]) == false)
                                                                    {
                                                                        // SIGNAL arrives as a string and is parsed, while
                                                                        // CONNECTED and KNOWN are cast from int. A parse or
                                                                        // cast exception jumps to the catch below. That
                                                                        // skips the remaining devices and also the sweep, so
                                                                        // the entries marked stale stay in the list until
                                                                        // the next read.
                                                                        CbCheckbox20WlanEntry entry = new CbCheckbox20WlanEntry((string)device["SSID"],
                                                                                                                    int.Parse((string)device["SIGNAL"]),
                                                                                                                    (int)device["CONNECTED"] == 1,
                                                                                                                    (int)device["KNOWN"] == 1);

                                                                        WLanEntries.Add(entry);
                                                                    }
                                                                    else
                                                                    {
                                                                        CbCheckbox20WlanEntry entry = WLanEntries.SingleOrDefault(e => e.SSIDName == (string)device["SSID"]);
                                                                        if (entry != null)
                                                                        {
                                                                            entry.Update(int.Parse((string)device["SIGNAL"]), (int)device["CONNECTED"] == 1, (int)device["KNOWN"] == 1);
                                                                        }

                                                                    }
                                                                }
                                                            }

                                                            // The index only advances when nothing is removed,
                                                            // because RemoveAt shifts the later items down.
                                                            // Example with A stale, B stale and C current: at
                                                            // i=0, A is removed and the list is B, C. At i=0
                                                            // again, B is removed and the list is C. At i=0, C
                                                            // is kept and i becomes 1, and the loop ends.
                                                            for (int i = 0; i < WLanEntries.Count;)
                                                            {
                                                                if (!WLanEntries[i].IsUpToDate)
                                                                {
                                                                    WLanEntries.RemoveAt(i);
                                                                }
                                                                else
                                                                {
                                                                    i++;
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // This catch runs on the UI thread inside the
                                                            // delegate, so a malformed reply is logged here and
                                                            // the Invoke call returns normally to the worker.
                                                            log.Error(ex);
                                                        }
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    break;
                                // Sends the SSID and passphrase of the first Connecting entry. The
                                // entry gets the device's RESULT string, or "Error" when the reply
                                // has no Result or no RESULT key. When no reply object comes back
                                // at all, the entry is not confirmed and stays Connecting. The
                                // next Scanning tick then sees it again and sends the request once
                                // more.
                                case WifiState.Connecting:
                                    try
                                    {
                                        // FirstOrDefault handles only one entry per pass. Any
                                        // other Connecting entries are picked up on later ticks
                                        // through Scanning.
                                        CbCheckbox20WlanEntry entry = WLanEntries.FirstOrDefault(e => e.ConnectionState == WifiConnectionState.Connecting);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.CONNECT_WIFI, new object[] { entry.SSIDName, entry.Passphrase });
                                            if (eAr != null)
                                            {
                                                Dispatcher.Invoke(() =>
                                                {
                                                    if (eAr.Result == null)
                                                    {
                                                        entry.ConfirmConnect("Error");
                                                    }
                                                    else
                                                    {

                                                        TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                        if (keyValueStr.ContainsKey("RESULT"))
                                                        {
                                                            entry.ConfirmConnect((string)keyValueStr["RESULT"]);
                                                        }
                                                        else
                                                        {
                                                            entry.ConfirmConnect("Error");
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // This runs even when the request or the cast throws. The
                                        // exception then reaches the outer catch and is logged,
                                        // and the next tick starts again in Scanning.
                                        wifiState = WifiState.Scanning;
                                    }
                                    break;
                                // Same cycle as Connecting, but only the SSID is sent, and the
                                // outcome goes to ConfirmDisconnect.
                                case WifiState.Disconnecting:
                                    try
                                    {
                                        CbCheckbox20WlanEntry entry = WLanEntries.FirstOrDefault(e => e.ConnectionState == WifiConnectionState.Disconnecting);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.DISCONNECT_WIFI, new object[] { entry.SSIDName });
                                            if (eAr != null)
                                            {
                                                Dispatcher.Invoke(() =>
                                                {
                                                    if (eAr.Result == null)
                                                    {
                                                        entry.ConfirmDisconnect("Error");
                                                    }
                                                    else
                                                    {

                                                        TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                        if (keyValueStr.ContainsKey("RESULT"))
                                                        {
                                                            entry.ConfirmDisconnect((string)keyValueStr["RESULT"]);
                                                        }
                                                        else
                                                        {
                                                            entry.ConfirmDisconnect("Error");
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        wifiState = WifiState.Scanning;
                                    }
                                    break;
                                // Same cycle again for forgetting a network; the outcome goes to
                                // ConfirmForget. The link-down branch below does not close
                                // Forgetting entries, so they wait until the link is back.
                                case WifiState.Forgetting:
                                    try
                                    {
                                        CbCheckbox20WlanEntry entry = WLanEntries.FirstOrDefault(e => e.ConnectionState == WifiConnectionState.Forgetting);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.FORGET_WIFI, new object[] { entry.SSIDName });
                                            if (eAr != null)
                                            {
                                                Dispatcher.Invoke(() =>
                                                {
                                                    if (eAr.Result == null)
                                                    {
                                                        entry.ConfirmForget("Error");
                                                    }
                                                    else
                                                    {

                                                        TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                        if (keyValueStr.ContainsKey("RESULT"))
                                                        {
                                                            entry.ConfirmForget((string)keyValueStr["RESULT"]);
                                                        }
                                                        else
                                                        {
                                                            entry.ConfirmForget("Error");
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        wifiState = WifiState.Scanning;
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logs and keeps looping. The finally blocks have already reset the
                            // state, and the spinner stays on until the link drops or the tab
                            // changes.
                            log.Error(ex);
                        }
                    }
                    else
                    {
                        // The device link is down. The spinner stops, and any pending connect or
                        // disconnect is closed with "Error" so the entry does not wait for a reply
                        // that will not come. Every entry in either of those states is closed.
                        Dispatcher.Invoke(() =>
                        {
                            wifiScanProgressbar.IsIndeterminate = false;

                            // ToList takes a snapshot, so the loop does not depend on whether
                            // ConfirmConnect changes the entry's state or the collection while the
                            // filter is being enumerated.
                            foreach (CbCheckbox20WlanEntry entry in WLanEntries.Where(e => e.ConnectionState == WifiConnectionState.Connecting).ToList())
                            {
                                entry.ConfirmConnect("Error");
                            }

                            foreach (CbCheckbox20WlanEntry entry in WLanEntries.Where(e => e.ConnectionState == WifiConnectionState.Disconnecting).ToList())
                            {
                                entry.ConfirmDisconnect("Error");
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop for the Bluetooth tab, with the same tick, gating and finally-reset pattern
        /// as WifiThread. Scanning here does not sweep stale entries: a device missing from a reply
        /// is left in the list. A list refresh can run in the same tick that picks a pending
        /// action.
        /// </summary>
        private void BluetoothThread()
        {
            // Same countdown as in WifiThread, here with an interval of 2. The refresh check below
            // is not part of the else chain, so the counter moves on every Scanning tick.
            int refreshAfter = 0;

            while (isBluetoothThreadActive)
            {
                System.Threading.Thread.Sleep(1000);
                if (isBluetoothThreadEnabled)
                {
                    if (CommInterface.IsConnected)
                    {
                        try
                        {
                            Dispatcher.Invoke(() =>
                            {
                                btScanProgressbar.IsIndeterminate = true;
                            });

                            switch (bluetoothState)
                            {
                                case BluetoothState.Idle:
                                    // Unlike Wi-Fi, Idle has no condition: it always moves to
                                    // Scanning on the next tick.
                                    bluetoothState = BluetoothState.Scanning;
                                    break;
                                case BluetoothState.Scanning:

                                    //Changed on active change. Let control run for some time.
                                    if (BluetoothEntries.Any(e => e.ConnectionState == BluetoothConnectionState.Pairing))
                                    {
                                        bluetoothState = BluetoothState.Pairing;
                                    }

                                    if (BluetoothEntries.Any(e => e.ConnectionState == BluetoothConnectionState.Connecting))
                                    {
                                        bluetoothState = BluetoothState.Connecting;
                                    }

                                    else if (BluetoothEntries.Any(e => e.ConnectionState == BluetoothConnectionState.Disconnecting))
                                    {
                                        bluetoothState = BluetoothState.Disconnecting;
                                    }

                                    else if (BluetoothEntries.Any(e => e.ConnectionState == BluetoothConnectionState.Removing))
                                    {
                                        bluetoothState = BluetoothState.Removing;
                                    }

                                    //Scanning - Update too
                                    if (refreshAfter-- == 0)
                                    {
                                        refreshAfter = BluetoothScanIntervalCount;

                                        ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.READ_BT_DEVICES);
                                        if (eAr != null && eAr.Result != null)
                                        {
                                            TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                            if (keyValueStr.ContainsKey("DEVICES"))
                                            {
                                                // There is no try inside this delegate.
                                                // Dispatcher.Invoke rethrows an exception from the
                                                // delegate on this worker thread, where the outer
                                                // catch logs it. A bad field stops the merge at that
                                                // device.
                                                Dispatcher.Invoke(() =>
                                                {
                                                    foreach (TTKeyValueStr device in keyValueStr["DEVICES"].ToKeyValueStrArray())
                                                    {
                                                        // The MAC is the key. A new MAC creates an entry
                                                        // from NAME, PAIRED and CONNECTED, while a known MAC
                                                        // only updates the paired and connected flags; the
                                                        // name is not updated.
                                                        if (BluetoothEntries.Any(e => e.Mac == (string)device["MAC"]) == false)
                                                        {
                                                            CbCheckbox20BluetoothEntry entry = new CbCheckbox20BluetoothEntry((string)device["MAC"],
                                                                                                                                (string)device["NAME"],
                                                                                                                                (int)device["PAIRED"] == 1,
                                                                                                                                (int)device["CONNECTED"] == 1);
                                                            BluetoothEntries.Add(entry);
                                                        }
                                                        else
                                                        {
                                                            CbCheckbox20BluetoothEntry entry = BluetoothEntries.SingleOrDefault(e => e.Mac == (string)device["MAC"]);
                                                            if (entry != null)
                                                            {
                                                                entry.Update((int)device["PAIRED"] == 1, (int)device["CONNECTED"] == 1);
                                                            }
                                                        }
                                                    }
                                                });

                                            }
                                        }
                                    }
                                    break;
                                // Sends PAIR_BT with the MAC of the first Pairing entry and
                                // reports the outcome through ConfirmConnect, the same method the
                                // Connecting case uses. A missing reply object leaves the entry
                                // Pairing, to be retried on a later tick.
                                case BluetoothState.Pairing:
                                    {
                                        try
                                        {
                                            CbCheckbox20BluetoothEntry entry = BluetoothEntries.FirstOrDefault(e => e.ConnectionState == BluetoothConnectionState.Pairing);
                                            if (entry != null)
                                            {
                                                ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.PAIR_BT, new object[] { entry.Mac });
                                                if (eAr != null)
                                                {
                                                    Dispatcher.Invoke(() =>
                                                    {
                                                        if (eAr.Result == null)
                                                        {
                                                            entry.ConfirmConnect("Error");
                                                        }
                                                        else
                                                        {

                                                            TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                            if (keyValueStr.ContainsKey("RESULT"))
                                                            {
                                                                entry.ConfirmConnect((string)keyValueStr["RESULT"]);
                                                            }
                                                            else
                                                            {
                                                                entry.ConfirmConnect("Error");
                                                            }
                                                        }
                                                    });
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            bluetoothState = BluetoothState.Scanning;
                                        }
                                    }
                                    break;
                                // Sends CONNECT_BT with the entry's MAC. The Invoke is not guarded
                                // by a null check on the reply object. If its Result is null or
                                // has no RESULT key, the entry is confirmed with "Error".
                                case BluetoothState.Connecting:
                                    try
                                    {
                                        CbCheckbox20BluetoothEntry entry = BluetoothEntries.FirstOrDefault(e => e.ConnectionState == BluetoothConnectionState.Connecting);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.CONNECT_BT, new object[] { entry.Mac });
                                            Dispatcher.Invoke(() =>
                                            {
                                                if (eAr.Result == null)
                                                {
                                                    entry.ConfirmConnect("Error");
                                                }
                                                else
                                                {

                                                    TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                    if (keyValueStr.ContainsKey("RESULT"))
                                                    {
                                                        entry.ConfirmConnect((string)keyValueStr["RESULT"]);
                                                    }
                                                    else
                                                    {
                                                        entry.ConfirmConnect("Error");
                                                    }
                                                }
                                            });
                                        }
                                    }
                                    finally
                                    {
                                        bluetoothState = BluetoothState.Scanning;
                                    }
                                    break;
                                // DISCONNECT_BT is sent with no argument array, unlike the other
                                // Bluetooth requests, which pass the MAC. The outcome still goes
                                // to the first Disconnecting entry.
                                case BluetoothState.Disconnecting:
                                    try
                                    {
                                        CbCheckbox20BluetoothEntry entry = BluetoothEntries.FirstOrDefault(e => e.ConnectionState == BluetoothConnectionState.Disconnecting);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.DISCONNECT_BT);
                                            Dispatcher.Invoke(() =>
                                            {
                                                if (eAr.Result == null)
                                                {
                                                    entry.ConfirmDisconnect("Error");
                                                }
                                                else
                                                {

                                                    TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                    if (keyValueStr.ContainsKey("RESULT"))
                                                    {
                                                        entry.ConfirmDisconnect((string)keyValueStr["RESULT"]);
                                                    }
                                                    else
                                                    {
                                                        entry.ConfirmDisconnect("Error");
                                                    }
                                                }
                                            });
                                        }
                                    }
                                    finally
                                    {
                                        bluetoothState = BluetoothState.Scanning;
                                    }
                                    break;
                                // Sends REMOVE_BT with the MAC and reports the outcome through
                                // ConfirmRemoved. This file does not remove the entry from
                                // BluetoothEntries.
                                case BluetoothState.Removing:
                                    try
                                    {
                                        CbCheckbox20BluetoothEntry entry = BluetoothEntries.FirstOrDefault(e => e.ConnectionState == BluetoothConnectionState.Removing);
                                        if (entry != null)
                                        {
                                            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.REMOVE_BT, new object[] { entry.Mac });
                                            Dispatcher.Invoke(() =>
                                            {
                                                if (eAr.Result == null)
                                                {
                                                    entry.ConfirmRemoved("Error");
                                                }
                                                else
                                                {

                                                    TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                                                    if (keyValueStr.ContainsKey("RESULT"))
                                                    {
                                                        entry.ConfirmRemoved((string)keyValueStr["RESULT"]);
                                                    }
                                                    else
                                                    {
                                                        entry.ConfirmRemoved("Error");
                                                    }
                                                }
                                            });
                                        }
                                    }
                                    finally
                                    {
                                        bluetoothState = BluetoothState.Scanning;
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                        }
                    }
                    else
                    {
                        // Link-down handling, as on the Wi-Fi side. Only Connecting and
                        // Disconnecting entries are closed with "Error"; Pairing and Removing
                        // entries keep their state.
                        Dispatcher.Invoke(() =>
                        {
                            btScanProgressbar.IsIndeterminate = false;

                            foreach (CbCheckbox20BluetoothEntry entry in BluetoothEntries.Where(e => e.ConnectionState == BluetoothConnectionState.Connecting).ToList())
                            {
                                entry.ConfirmConnect("Error");
                            }

                            foreach (CbCheckbox20BluetoothEntry entry in BluetoothEntries.Where(e => e.ConnectionState == BluetoothConnectionState.Disconnecting).ToList())
                            {
                                entry.ConfirmDisconnect("Error");
                            }
                        });
                    }
                }
            }
        }

        #region IDataUpdatedReceiver Members

        /// <summary>
        /// Does nothing. Notifications from the IDataUpdatedReceiver interface are accepted and
        /// ignored, and both threads poll on their own schedule instead.
        /// </summary>
        public void Update(System.Type[] updatedData, object args)
        {
        }

        #endregion IDataUpdatedReceiver Members

        /// <summary>
        /// Runs each time the control enters the visual tree. It sets DataContext to this control
        /// so that the XAML bindings find the two collections, and it starts or enables only the
        /// thread of the tab that is selected. It then reads the device's email address with a
        /// blocking call on the UI thread, whichever tab is shown. Wi-Fi selection also sends
        /// ENABLE_WIFI asynchronously, without waiting for the reply.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;

            if (tabControl.SelectedItem == WifiTab)
            {
                // This guard matters when the control is unloaded and loaded again. The first
                // thread is still looping, so it is simply re-enabled, and no second thread is
                // started to scan in parallel.
                if (isWifiThreadActive == false)
                {
                    isWifiThreadActive = true;
                    System.Threading.Thread thread = new System.Threading.Thread(WifiThread) { Name = "WifiScanThread", IsBackground = true };
                    thread.Start();
                }

                isWifiThreadEnabled = true;
                CommInterface.ProcessDataCommAsync(DC_REQ.ENABLE_WIFI);
            }

            else if (tabControl.SelectedItem == BluetoothTab)
            {
                if (isBluetoothThreadActive == false)
                {
                    isBluetoothThreadActive = true;
                    System.Threading.Thread thread = new System.Threading.Thread(BluetoothThread) { Name = "BluetoothScanThread", IsBackground = true };
                    thread.Start();
                }

                isBluetoothThreadEnabled = true;
            }

            // A blocking call on the UI thread. The address is only applied when a reply with an
            // ADDR key arrives and the email control's DataContext is a
            // CbCheckbox20SetEmailViewModel; otherwise nothing changes.
            ProcessDataComm_EventArgs eAr = (ProcessDataComm_EventArgs)CommInterface.ProcessDataComm(DC_REQ.GET_EMAIL_ADDRESS);
            if (eAr != null && eAr.Result != null)
            {
                TTKeyValueStr keyValueStr = (TTKeyValueStr)eAr.Result;
                if (keyValueStr.ContainsKey("ADDR"))
                {
                    CbCheckbox20SetEmailViewModel vm = EmailAddressControl.DataContext as CbCheckbox20SetEmailViewModel;
                    if (vm != null)
                    {
                        vm.DeviceEmailAddresses = (string)keyValueStr["ADDR"];
                    }
                }
            }
        }

        /// <summary>
        /// Only pauses the threads. They keep sleeping and looping and resume when Loaded or a tab
        /// handler sets the flags again. The spinners are not reset here.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            isWifiThreadEnabled = false;
            isBluetoothThreadEnabled = false;
        }

        /// <summary>
        /// GotFocus is a bubbling routed event, so this handler runs again whenever any element
        /// inside the tab takes focus. The Active guard prevents extra threads, but ENABLE_WIFI is
        /// sent on every call. The order pauses Bluetooth first and then enables Wi-Fi, so only one
        /// radio thread does work at a time.
        /// </summary>
        private void WifiTab_GotFocus(object sender, RoutedEventArgs e)
        {
            if (isBluetoothThreadEnabled == true)
            {
                isBluetoothThreadEnabled = false;
                // The handler already runs on the UI thread, so Invoke executes the delegate at
                // once. The spinner is cleared because the paused thread no longer touches it.
                Dispatcher.Invoke(() =>
                {
                    btScanProgressbar.IsIndeterminate = false;
                });
            }

            if (isWifiThreadActive == false)
            {
                isWifiThreadActive = true;
                System.Threading.Thread thread = new System.Threading.Thread(WifiThread) { Name = "WifiScanThread", IsBackground = true };
                thread.Start();
            }

            isWifiThreadEnabled = true;
            CommInterface.ProcessDataCommAsync(DC_REQ.ENABLE_WIFI);
        }

        /// <summary>
        /// Mirror of WifiTab_GotFocus. It pauses Wi-Fi, then starts the Bluetooth thread if needed
        /// and enables it. No enable request is sent to the device for Bluetooth.
        /// </summary>
        private void BluetoothTab_GotFocus(object sender, RoutedEventArgs e)
        {
            if (isWifiThreadEnabled == true)
            {
                isWifiThreadEnabled = false;
                Dispatcher.Invoke(() =>
                {
                    wifiScanProgressbar.IsIndeterminate = false;
                });
            }

            if (isBluetoothThreadActive == false)
            {
                isBluetoothThreadActive = true;
                System.Threading.Thread thread = new System.Threading.Thread(BluetoothThread) { Name = "BluetoothScanThread", IsBackground = true };
                thread.Start();
            }

            isBluetoothThreadEnabled = true;
        }

        /// <summary>
        /// The configuration tab needs no scanning, so both threads are paused and their spinners
        /// stopped. The threads keep running idle until another tab re-enables one of them.
        /// </summary>
        private void ConfigTab_GotFocus(object sender, RoutedEventArgs e)
        {
            if (isWifiThreadEnabled == true)
            {
                isWifiThreadEnabled = false;
                Dispatcher.Invoke(() =>
                {
                    wifiScanProgressbar.IsIndeterminate = false;
                });
            }

            if (isBluetoothThreadEnabled == true)
            {
                isBluetoothThreadEnabled = false;
                Dispatcher.Invoke(() =>
                {
                    btScanProgressbar.IsIndeterminate = false;
                });
            }
        }

        /// <summary>
        /// Moves the Focus marker from the previously selected entry to the new one. The old index
        /// is checked against Count because the Wi-Fi sweep can shrink the list. The index is
        /// remembered, not the entry, so after removals it refers to whichever entry now sits at
        /// that position. A selection of -1 (cleared) leaves the remembered index as it is.
        /// </summary>
        private void wifiListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (wifiListView.SelectedIndex != -1)
            {
                if (oldSelectedWlanIndex != -1 && oldSelectedWlanIndex < WLanEntries.Count)
                {
                    WLanEntries[oldSelectedWlanIndex].UnFocus();
                }
                WLanEntries[wifiListView.SelectedIndex].Focus();
                oldSelectedWlanIndex = wifiListView.SelectedIndex;
            }
        }

        /// <summary>
        /// Same pattern for Bluetooth entries. The stored index is used without a range check
        /// against the current count.
        /// </summary>
        private void btListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (btListView.SelectedIndex != -1)
            {
                if (oldSelectedBluetoothIndex != -1)
                {
                    BluetoothEntries[oldSelectedBluetoothIndex].UnFocus();
                }
                BluetoothEntries[btListView.SelectedIndex].Focus();
                oldSelectedBluetoothIndex = btListView.SelectedIndex;
            }
        }

        /// <summary>
        /// Passes wheel scrolling from a ListView to the ScrollViewer that is its direct parent, so
        /// the outer page scrolls instead of the list swallowing the wheel. A positive Delta means
        /// the wheel moved up, so it is subtracted: a Delta of 120 moves the offset 120 units
        /// toward the top. Setting Handled stops the ListView from also scrolling. If the parent is
        /// not a ScrollViewer, the event is left alone.
        /// </summary>
        private void listView_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ListView listView = sender as ListView;
            if (listView != null)
            {
                ScrollViewer scrollViewer = listView.Parent as ScrollViewer;
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The routed args are cast to the hotspot control's PasswordChangedEventArgs; args of any
        /// other type are ignored. The new password is sent to the device without waiting for a
        /// reply.
        /// </summary>
        private void CbCheckbox20HotSpotPasswordControl_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordChangedEventArgs pwAr = e as PasswordChangedEventArgs;
            if (pwAr != null)
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.SET_HOTSPOT_PW, new object[] { pwAr.Password });
            }


        }

        /// <summary>
        /// Same pattern for the email address. The local variable is named pwAr, but it holds
        /// EmailAddressChangedEventArgs.
        /// </summary>
        private void CbCheckbox20SetEmailControl_EmailAddressChanged(object sender, RoutedEventArgs e)
        {
            EmailAddressChangedEventArgs pwAr = e as EmailAddressChangedEventArgs;
            if (pwAr != null)
            {
                CommInterface.ProcessDataCommAsync(DC_REQ.SET_EMAIL_ADDRESS, new object[] { pwAr.EmailAddress });
            }
        }

        /// <summary>
        /// Empty IAsyncInitializer member. Nothing is prepared here; setup happens in the Loaded
        /// handler.
        /// </summary>
        public void BeginInitialize()
        {
        }

        /// <summary>
        /// Empty counterpart of BeginInitialize; there is no setup work to finish.
        /// </summary>
        public void EndInitialize()
        {
        }

        /// <summary>
        /// Empty IInitializer member, so a caller that initializes through that interface triggers
        /// nothing here.
        /// </summary>
        public void Initialize()
        {

        }
    }
}
