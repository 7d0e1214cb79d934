/*
 * Drives a running operation. Entry disables remote access and starts a threading Timer that
 * injects Refresh every 1000 ms, aligned to whole seconds. On each Refresh, Do calls Operate with
 * the current time rounded to the nearest second, logs a battery warning for every troop once per
 * entry, and maps the inner end states. Exit re-enables remote access, blinks the green LED and
 * disposes the timer.
 */
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;
using System;
using System.Threading;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State in main state machine to handle main operation and transponder scanning
    /// </summary>
    internal class RunState : State
    {
        #region Methods

        private const int OperateTimeInterval = 1000; // Operation cycle time: 1000 msec.
        /// <summary>
        /// 10,000,000 ticks of 100 ns make one second.
        /// </summary>
        private const int SecondTicks = 10000000;
        /// <summary>
        /// Created on each Entry and also used as the lock object in TimerProc.
        /// </summary>
        private Timer timer;
        private bool isBatteryWarningAlreadyLogged;

        /// <summary>
        /// timer based statemachine caller
        /// </summary>
        private void TimerProc(Object state)
        {
            // The lock stops overlapping callbacks from injecting at the same time. The catch logs
            // an exception instead of letting it escape the timer callback.
            lock (timer)
            {
                try
                {
                    InjectCommand(MainCommands.Refresh);
                }
                catch (Exception e)
                {
                    CbLogger.Error(GetType(), e);
                }
            }
        }

        protected override string Entry()
        {
            DeviceControl.DisableRemote();
            // Example: at .300 s past the second, the first tick comes after 700 ms and the next
            // ones every 1000 ms, all close to whole seconds.
            var firstStartInterval = OperateTimeInterval - DateTimeOffset.Now.Millisecond;
            timer = new Timer(TimerProc, null, firstStartInterval, OperateTimeInterval);
            isBatteryWarningAlreadyLogged = false;

            return base.Entry();
        }

        protected override string Do()
        {
            if (GetCommand<MainCommands>() == MainCommands.Refresh)
            {
                // Round the operation time to the nearest whole second.
                // Das Ts Intervall ist sekundengenau auf voller Sekunde
                var currentDateTimeOffset = DateTimeOffset.Now;
                // Adding half a second plus one tick and then truncating rounds to the nearest
                // second. Example: 12.6 s becomes 13 s and 12.3 s becomes 12 s.
                currentDateTimeOffset = new DateTimeOffset((currentDateTimeOffset.Ticks + 5000000L + 1) / SecondTicks * SecondTicks,
                                                           currentDateTimeOffset.Offset);

                OperationContext.Instance.Operate(currentDateTimeOffset);

                // The flag is reset on each Entry, so the warning is logged once per run.
                if (SignalMonitor.Instance.IsBatteryWarning && !isBatteryWarningAlreadyLogged)
                {
                    isBatteryWarningAlreadyLogged = true;
                    foreach (var troop in OperationContext.Instance.Troops)
                    {
                        troop.LogBatteryWarning();
                    }
                }
            }

            if (CurrentInnerState.Name == "OperationCompleted")
            {
                return "Completed";
            }
            else if (CurrentInnerState.Name == "OperationCanceled")
            {
                return "Canceled";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            DeviceControl.EnableRemote();
            DeviceControl.BlinkGreenLed(200, 2);
            timer.Dispose();
            base.Exit();
        }

        #endregion
    }
}
