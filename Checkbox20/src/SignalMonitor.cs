using System;
using System.Threading;
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20 {
    internal class SignalMonitor {

        /// <summary>
        /// Polling period in milliseconds, used both after a normal cycle and after a failed one.
        /// </summary>
        const int MonitoringInterval = 5000;
        bool hasPropertyChanged;
        bool isEnabled;
        bool isPowerSupplied;
        static SignalMonitor _instance;

        public bool HasPropertyChanged {
            get {
                // Read-and-clear: the first read after IsPowerSupplied is set returns true and
                // resets the flag, so a second reader sees false until the next set.
                if(hasPropertyChanged) {
                    hasPropertyChanged = false;
                    return true;
                }
                else {
                    return false;
                }
            }
        }

        public bool IsPowerSupplied {
            get { return this.isPowerSupplied; }
            set { 
                this.isPowerSupplied = value;
                // Set on every assignment, even when the value is unchanged.
                hasPropertyChanged = true;
            }
        }

        public bool IsBatteryCharging { get; private set; }
        public bool IsBatteryWarning { get; private set; }
        public int BatteryLevel { get; private set; }
        public bool IsWifiHotSpotEnabled { get; private set; }
        public CbCommon.WifiMetric WifiMetric { get; private set; }
        public bool IsBluetoothDeviceConnected { get; private set; }
        public bool IsRemoteConnected { get; private set; }
        public bool IsRemoteTerminated { get; set; }
        /// <summary>
        /// A connection counts as active only until IsRemoteTerminated is set; the monitor loop
        /// clears that flag once the remote side disconnects.
        /// </summary>
        public bool IsRemoteConnectionActive {
            get {
                return this.IsRemoteConnected && !this.IsRemoteTerminated;
            }
        }

        public static SignalMonitor Instance {
            get {
                // Lazy creation; since the constructor starts a thread, creating the instance also
                // begins polling.
                if(_instance == null) {
                    _instance = new SignalMonitor();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Each construction starts its own background polling thread, which does not keep the
        /// process alive on exit.
        /// </summary>
        public SignalMonitor() {
            this.isEnabled = true;
            var thread = new Thread(new ThreadStart(MonitoringThreadMethod)) {
                Name = "SignalMonitorThread",
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            thread.Start();
        }

        private void MonitoringThreadMethod() {
            while(true) {
                try {
                    // Remote status is polled even while monitoring is disabled.
                    this.IsRemoteConnected = DeviceControl.IsRemoteConnected();
                    if(!this.IsRemoteConnected) {
                        // Clearing the flag here means a later reconnect starts out active again.
                        this.IsRemoteTerminated = false;
                    }

                    if(this.isEnabled) {
                        // Reported as charging only when external power is flagged, whatever
                        // PowerManagement says.
                        IsBatteryCharging = IsPowerSupplied && CbSystem.GetInstance().PowerManagement.IsCharging();
                        IsBatteryWarning = CbSystem.GetInstance().PowerManagement.IsBatteryWarning();
                        BatteryLevel = CbSystem.GetInstance().PowerManagement.GetChargelevel();
                        // The hotspot counts as enabled only when the EnableWifi parameter equals
                        // 1.
                        IsWifiHotSpotEnabled = ((NumericPar<short>)CbParameters.GetInstance().EnableWifi).Value == 1;
                        this.WifiMetric = DeviceControl.GetWifiMetric();
                        this.IsBluetoothDeviceConnected = DeviceControl.GetConnectedBluetoothDevice() != null;
                        CbLogger.Debug(typeof(SignalMonitor), $"Monitoring: IsBatteryCharging={IsBatteryCharging}, BatteryLevel={BatteryLevel}, IsWifiHotSpotEnabled={IsWifiHotSpotEnabled}, WifiMetric={WifiMetric}, IsBluetoothDeviceConnected={IsBluetoothDeviceConnected}");
                    }
                    
                    Thread.Sleep(MonitoringInterval);
                }
                catch(Exception e) {
                    CbLogger.Error(typeof(SignalMonitor), e);
                    Thread.Sleep(MonitoringInterval);
                }
            }
        }

        public void Enable() {
            this.isEnabled = true;
        }

        public void Disable() {
            // Stops only the battery, Wi-Fi and Bluetooth updates, which keep their last values.
            this.isEnabled = false;
        }
    }
}
