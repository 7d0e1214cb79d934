/*
 * Lets the user change a troop's remaining pressure in fixed steps, within a range worked out on
 * entry. Entry loads the injected troop and, if present, a single troop member, rounds the
 * starting pressure up to the step size and sets the bounds. While Up and Down are pressed, a
 * clone of the troop is tuned and shown as a preview; only OK writes the value to the member or to
 * the troop itself. Cancel and the timeout leave without changes, and Exit drops the clone.
 */
using System;
using System.Diagnostics;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// This state tunes the ESZ pressure value, it is applied from the UI
    /// Up- and DOWN-keys results into value change, the OK-key takes the value
    /// and the C-key aborts the action.
    /// </summary>
    internal class TuneViewState : State
    {
        private bool newView;
        /// <summary>
        /// Once the user has changed the value, Refresh no longer forces a redraw; from then on,
        /// redraws come only from key presses.
        /// </summary>
        private bool isValueChanged;

        private readonly Stopwatch stopwatch = new Stopwatch();
        private Troop troop;
        /// <summary>
        /// Preview copy created on the first Up or Down; the real troop stays untouched until OK.
        /// </summary>
        private Troop clonedTroop;
        private TroopMember troopMember;

        private decimal originalPressure;

        private decimal tunedPressure;
        private decimal maxPressure;
        private decimal minPressure;

        private bool showDrawbackTime;

        /// <inheritdoc />
        protected override string Entry()
        {
            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the tune-view!");
            }

            if ( ExistsVar("troopMember") )
            {
                troopMember = GetVar<TroopMember>("troopMember");
            }
            else
            {
                troopMember = null;
            }

            showDrawbackTime = false;

            // Only the exact argument Drawback selects the TroopMemberTargetReached view below
            // instead of the PressureChange view.
            if ( !String.IsNullOrEmpty((string)Args) && (string)Args == "Drawback")
            {
                showDrawbackTime = true;
            }

            // An injected member's own pressure is used when there is one; otherwise the troop's
            // pressure is used.
            decimal currentPressure = troopMember?.RemainingPressure ?? troop.RemainingPressure;
            
            // Example: with step 10 and pressure 283, 283 % 10 is 3, so 283 / 10 = 28.3 is rounded
            // up to 29 and multiplied back to 290. A pressure of 280 would stay 280.
            if ( currentPressure % CbParameters.GetInstance().PRESS_CHANGE_STEP.Value != decimal.Zero )
            {
                currentPressure = decimal.Ceiling(currentPressure / CbParameters.GetInstance()
                    .PRESS_CHANGE_STEP.Value);

                currentPressure *= (decimal)CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;
            }

            // calculate the min and max pressure this operation can properly get outside
            // the current operation-phase
            tunedPressure = originalPressure = currentPressure;

            minPressure = troop.SelectedPressureReserve;

            // Example: start value 290, PRESS_SCALABLE 50 and SelectedPressure 300 give 290 + 50 =
            // 340, which is capped to 300. The lower bound is the troop's reserve pressure.
            maxPressure = originalPressure +
                          CbParameters.GetInstance().PRESS_SCALABLE.Value;

            if ( maxPressure > troop.SelectedPressure)
            {
                maxPressure = troop.SelectedPressure;
            }

            isValueChanged = false;
            stopwatch.Restart();
            newView = true;
            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            if ( stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                return MainCommands.Canceled.ToString();
            }

            if ( !isValueChanged && GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                newView = true;
            }

            if ( newView )
            {
                newView = false;

                // Operate is called on the clone with the current time before each preview redraw;
                // the real troop is not touched.
                if(clonedTroop != null)
                    clonedTroop.Operate(DateTimeOffset.Now);

                Troop refreshTroop = clonedTroop ?? troop;

                if ( !showDrawbackTime )
                {
                    UI.Instance.SendRequest(
                        requestId: UiReq.Set_View,
                        param1: UiViewId.PressureChange,
                        param2: refreshTroop,
                        param3: null,
                        param4: CbParameters.GetInstance().PRESSURE_UNIT.Value, // show the pressure unit from config
                        param5: PressureChangeHeaderTextType.Standard);
                }
                else
                {
                    UI.Instance.SendRequest(
                        requestId: UiReq.Set_View,
                        param1: UiViewId.TroopMemberTargetReached,
                        param2: refreshTroop);
                }
            }

            if ( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();
                tunedPressure += (decimal)CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;

                // Clamped to the bound: from 295 with step 10 and maximum 300, Up gives 305, which
                // is set to 300.
                if ( tunedPressure > maxPressure )
                {
                    tunedPressure = maxPressure;
                }

                if ( clonedTroop is null )
                {
                    clonedTroop = (Troop)troop.Clone();
                }

                // The clone receives the absolute tunedPressure each time, and the redraw on the
                // next call shows it.
                clonedTroop.Tune(tunedPressure, CbxEventType.TuneTroop);

                isValueChanged = true;
                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();
                tunedPressure -= (decimal)CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;

                if ( tunedPressure < minPressure )
                {
                    tunedPressure = minPressure;
                }

                if ( clonedTroop is null )
                {
                    clonedTroop = (Troop)troop.Clone();
                }

                clonedTroop.Tune(tunedPressure, CbxEventType.TuneTroop);

                isValueChanged = true;
                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                // OK applies tunedPressure even when no key was pressed; in that case it is the
                // rounded starting value.
                if ( troopMember != null )
                {
                    troopMember.Tune(tunedPressure, CbxEventType.TuneTroop);
                }
                else
                {
                    troop.Tune(tunedPressure, CbxEventType.TuneTroop);
                }

                // A Refresh command is injected before returning, so the next polled state sees
                // Refresh and redraws.
                InjectCommand(MainCommands.Refresh);

                if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                {
                    DeviceControl.BlinkGreenLed(200, 2);
                }

                return
                    MainCommands.Completed.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                // stay with the original value
                // and abort
                return MainCommands.Canceled.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return MainCommands.TransponderKeyPressed.ToString();
            }

            return base.Do();
        }

        /// <inheritdoc />
        protected override void Exit()
        {
            stopwatch.Reset();
            // Dropping the clone makes a later entry start its preview from a fresh copy of the
            // troop.
            clonedTroop = null;
            base.Exit();
        }
    }
}
