/*
 * Sends device signal status to the UI header. Entry starts a stopwatch, and each Do call sends
 * the battery, Wi-Fi, Bluetooth, remote, power and battery-warning values when the interval has
 * passed or the signal monitor flags a change.
 */
using System.Diagnostics;

using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// Pushes battery, Wi-Fi, Bluetooth, remote and power status to the header every 5 seconds, or
    /// sooner when the signal monitor reports a change.
    /// </summary>
    internal class MainState: State
    {
        /// <summary>
        /// Milliseconds. The check is strict, so a timed send needs more than 5000 ms elapsed.
        /// </summary>
        private const int SignalStatusUpdateInterval = 5000;

        private readonly Stopwatch stopwatch = new();

        protected override string? Entry()
        {
            // Start resumes from any time already elapsed rather than from zero.
            stopwatch.Start();
            
            return base.Entry();
        }

        protected override string? Do()
        {
            if( stopwatch.ElapsedMilliseconds > SignalStatusUpdateInterval || SignalMonitor.Instance.HasPropertyChanged )
            {
                // Restarting on either trigger means a change-driven send also pushes the next
                // timed send a full interval away.
                stopwatch.Restart(); // Restart stopwatch

                CbRemote.UI.Instance.SendRequest( 
                        CbRemote.UiReq.Set_MainStatus,
                        CbRemote.UiMainStatus.SignalsStatus, 
                        SignalMonitor.Instance.BatteryLevel, 
                        SignalMonitor.Instance.IsBatteryCharging, 
                        SignalMonitor.Instance.IsWifiHotSpotEnabled, 
                        SignalMonitor.Instance.WifiMetric, 
                        SignalMonitor.Instance.IsBluetoothDeviceConnected,
                        SignalMonitor.Instance.IsRemoteConnectionActive,
                        SignalMonitor.Instance.IsPowerSupplied,
                        SignalMonitor.Instance.IsBatteryWarning
                    );
            }

            return base.Do();
        }
    }
}
