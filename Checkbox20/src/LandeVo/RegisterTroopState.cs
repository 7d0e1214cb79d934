/*
 * Parent state for troop registration. Entry resets the operation context, reloads parameters,
 * creates a new opening troop, injects it as "troop" and sets the member-list cursor from
 * TRP_CURSOR_POS. Do maps the inner end states and runs an inactivity alarm: after 300 s without a
 * key command the alarm turns on and standby goes to sleep, and any key command restarts the timer
 * and clears the alarm. Exit clears an active alarm and cleans up the opening troop.
 */
using Checkbox20.Engine;
using CbRemote;
using EM.LandeVo;
using System.Diagnostics;
using Syvetra.Tools;
using Checkbox20_CommonTypes;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for checking and registering troop
    /// </summary>
    internal class RegisterTroopState : State
    {
        #region Internal State Overrides

        /// <summary>
        /// Measures the time since entry or since the last key command.
        /// </summary>
        private readonly Stopwatch inactivityWarnStopWatch = new();

        /// <summary>
        /// Guards the alarm so it is enabled once and disabled once per activation.
        /// </summary>
        private bool isInactivityAlarmActive;

        protected override string Entry()
        {
            // The context is reset and its parameters reloaded before the new troop is created, so
            // the troop is built on fresh state.
            OperationContext.Instance.Init();
            OperationContext.Instance.ReloadOperationParameter();
            OperationContext.Instance.CreateNewTroop();
            InjectVar("troop", OperationContext.Instance.OpeningTroop);
            isInactivityAlarmActive = false;
            inactivityWarnStopWatch.Restart();

            // The member-list state reads this value on entry, so every registration starts at the
            // configured cursor line.
            OperationContext.Instance.RegisterTroopMemberListMenuIndex = ((NumericPar<short>)CbParameters.GetInstance().TRP_CURSOR_POS).Value;

            return base.Entry();
        }

        protected override string Do()
        {
            if (CurrentInnerState.Name == "RegisterTroopCompleted")
            {
                return "Completed";
            }
            else if (CurrentInnerState.Name == "RegisterTroopCanceled")
            {
                // On cancel the troop is cleaned with true here, and Exit cleans it again with
                // false.
                OperationContext.Instance.CleanOpeningTroop(true);
                return "Canceled";
            }

            // Inactivity alarm...
            if (!isInactivityAlarmActive)
            {
                // 300 s is five minutes without a key command.
                if (inactivityWarnStopWatch.Elapsed.TotalSeconds > 300)
                {
                    isInactivityAlarmActive = true;
                    DeviceControl.EnableInactivityAlarm();
                    // The standby timer is updated before switching to sleep.
                    CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.UpdateStandbyTimer();
                    CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.ChangeStandbyMode(StandbyMode.Sleep);
                }
            }

            // Only these five key commands count as activity; Refresh and other commands do not
            // reset the timer.
            if (GetCommand<MainCommands>() == MainCommands.OkKeyPressed || GetCommand<MainCommands>() == MainCommands.UpKeyPressed || GetCommand<MainCommands>() == MainCommands.DownKeyPressed ||
                GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed || GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                inactivityWarnStopWatch.Restart();
                if(isInactivityAlarmActive)
                {
                    isInactivityAlarmActive = false;
                    DeviceControl.DisableInactivityAlarm();
                    CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.ChangeStandbyMode(StandbyMode.Active);
                }
            }

            return base.Do();
        }

        protected override void Exit()
        {
            if (isInactivityAlarmActive)
            {
                isInactivityAlarmActive = false;
                DeviceControl.DisableInactivityAlarm();
                CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.ChangeStandbyMode(StandbyMode.Active);
            }
            // Stopped rather than reset, because the next Entry restarts it anyway.
            inactivityWarnStopWatch.Stop();
            OperationContext.Instance.CleanOpeningTroop(false);
            base.Exit();
        }

        #endregion
    }
}
