/*
 * Lazily creates one shared system object that loads the parameters, stores the startup status in
 * CbCommon and enables Bluetooth when the EnableBluetooth parameter is 1. A nested class forwards
 * battery and standby calls to DeviceControl without keeping any state. Static properties hold
 * connection, alarm and event flags for the whole process, independent of any instance.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Checkbox20_CommonTypes;

namespace Checkbox20
{
    public class CbSystem
    {
        public class CbPowerManagement
        {
            public bool IsCharging()
            {
                return DeviceControl.IsBatteryCharging();
            }

            public bool IsBatteryWarning()
            {
                return DeviceControl.IsBatteryWarning();
            }

            public int GetChargelevel()
            {
                return DeviceControl.GetBatteryLevel();
            }

            public void ChangeStandbyMode(StandbyMode standbyMode)
            {
                DeviceControl.ChangeStandbyMode(standbyMode);
            }

            public void UpdateStandbyTimer()
            {
                DeviceControl.RefreshStandbyTimer();
            }
        }

        private static CbSystem _instance = null;

        private CbParameters _parameters;

        private CbPowerManagement _powerManagement { get; set; }

        public CbPowerManagement PowerManagement
        {
            get { return _powerManagement; }
        }

        /// <summary>
        /// Only the first call's status reaches the constructor; later calls return the stored
        /// instance and ignore the argument.
        /// </summary>
        public static CbSystem GetInstance(SystemStatus status = default)
        {
            if (_instance == null)
            {
                _instance = new CbSystem(status);
            }
            return _instance;
        }

        public static Version GetCheckboxVersion()
        {
            // GetEntryAssembly reports the version of the executable that started the process, not
            // necessarily this assembly.
            return Assembly.GetEntryAssembly().GetName().Version;
        }

        /// <summary>
        /// The constructor is public, so creating an object directly bypasses GetInstance and makes
        /// another instance.
        /// </summary>
        public CbSystem(SystemStatus status)
        {
            if (_parameters is null)
            {
                _parameters = CbParameters.GetInstance();
            }

            // CbCommon.Status is static, so the status from the most recently constructed instance
            // replaces any earlier one.
            CbCommon.Status = status;

            if (_powerManagement == null)
            {
                _powerManagement = new CbPowerManagement();
            }

            // Bluetooth is switched on only for exactly 1; any other value leaves it as it is
            // rather than disabling it.
            if (_parameters.EnableBluetooth.Value == 1)
            {
                DeviceControl.SetBluetoothCmd(CbCommon.BluetoothCmd.Enable, null);
            }
        }

        public static bool WifiConnected { get; set; } = true;
        public static bool BluetoothConnected { get; set; } = false;

        public static bool IsAlarmEnabled { get; set; } = false;
        public static bool IsAlarmAcknowledged { get; set; } = false;

        public static bool DisableEvents { get; set; } = false;
    }
}
