/*
 * Runs the troop unregistration step as a state. On entry it finds the troop from an injected
 * transponder, stops early if that troop is already finished or aborted, and opens a protocol
 * database transaction. Each Do pass ends that transaction when the inner state reaches completion
 * or cancellation, passing false on completion and true on cancel. Otherwise it raises an
 * inactivity alarm after 300 idle seconds and clears it on a key press. Exit clears any active
 * alarm and destroys the injected variables.
 */
using System.Diagnostics;
using Syvetra.Tools;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;

namespace Checkbox20.LandeVo
{
    internal class UnregisterTroopState : EM.LandeVo.State
    {
        private Troop troop;
        private readonly Stopwatch inactivityWarnStopWatch = new();
        private bool isInactivityAlarmActive;

        /// <summary>
        /// Needs troop to be set, either here from the transponder or by an earlier entry, because
        /// Status is read without a null check.
        /// </summary>
        protected override string Entry()
        {
            Transponder transponder = GetVar<Transponder>("transponder");
            if (transponder != null)
            {
                troop = OperationContext.Instance.GetTroopContainingTransponder(transponder);
                InjectVar("troop", troop);
                InjectVar("troopMember", troop.GetMemberOfTransponder(transponder));
            }

            // This return happens before the transaction opens and before the stopwatch restarts.
            if (troop.Status is TroopStatus.Finished or TroopStatus.Aborted)
            {
                return "TroopAlreadyFinished";
            }

            // start transaction
            CbProtocolDatabase.Instance.StartTransaction();

            // The fields outlive one entry, so the alarm flag and timer are reset here for each
            // run.
            isInactivityAlarmActive = false;
            inactivityWarnStopWatch.Restart();

            return base.Entry();
        }

        protected override string Do()
        {
            // exiting the sm?
            if (CurrentInnerState.Name == "UnregisterTroopCompleted")
            {
                // Completion is checked before the inactivity logic, so an active alarm stays on
                // until Exit clears it.
                troop.FinishOperation();
                CbProtocolDatabase.Instance.EndTransaction(false);
                // Blinking happens only when the SuccessBlinkEnable parameter equals exactly 1.
                if (((NumericPar<short>)CbParameters.GetInstance().SuccessBlinkEnable).Value == 1)
                {
                    DeviceControl.BlinkGreenLed(200, 2);
                }
                return "Completed";
            }
            else if (CurrentInnerState.Name == "UnregisterTroopCanceled")
            {
                // On cancel, marks set during this step are undone before the transaction ends
                // with true.
                troop.UnmarkAllMembers();
                CbProtocolDatabase.Instance.EndTransaction(true);
                return "Canceled";
            }

            // check for inactivity warning
            if (!isInactivityAlarmActive)
            {
                // The flag raises the alarm once per idle period. For example, at 301 seconds
                // without a key press the alarm fires, and later passes skip this check.
                if(inactivityWarnStopWatch.Elapsed.TotalSeconds > 300)
                {
                    isInactivityAlarmActive = true;
                    DeviceControl.EnableInactivityAlarm();

                    CbSystem.GetInstance().PowerManagement.UpdateStandbyTimer();// otherwise the device immediately goes into standby
                    CbSystem.GetInstance().PowerManagement.ChangeStandbyMode(StandbyMode.InactivityAlert);
                }
            }

            // check certain commands
            if(GetCommand<MainCommands>() == MainCommands.OkKeyPressed ||
                GetCommand<MainCommands>() == MainCommands.UpKeyPressed ||
                GetCommand<MainCommands>() == MainCommands.DownKeyPressed  ||
                GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed ||
                GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                // Any of the five commands counts as activity. It restarts the timer and, if the
                // alarm is up, turns it off and sets standby mode back to Active.
                inactivityWarnStopWatch.Restart();
                if (isInactivityAlarmActive)
                {
                    isInactivityAlarmActive = false;
                    DeviceControl.DisableInactivityAlarm();
                    CbSystem.GetInstance().PowerManagement.ChangeStandbyMode(StandbyMode.Active);
                }
            }

            return base.Do();
        }

        /// <summary>
        /// Clears the alarm so it does not outlive the state, then removes the variables Entry
        /// injected.
        /// </summary>
        protected override void Exit()
        {
            // end inactivity warning
            if(isInactivityAlarmActive)
            {
                isInactivityAlarmActive = false;
                DeviceControl.DisableInactivityAlarm(); 
                CbSystem.GetInstance().PowerManagement.ChangeStandbyMode(StandbyMode.Active);
            }
            inactivityWarnStopWatch.Stop();

            DestroyVar("troop");
            DestroyVar("troopMember");
            base.Exit();
        }
    }
}
