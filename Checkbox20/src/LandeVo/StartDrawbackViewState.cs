/*
 * Shows the drawback form for an injected troop and lets the user pick one of four drawback
 * reasons with the Up and Down keys. Entry takes the troop from the state machine variables and
 * starts the inactivity timer. Do is polled, and on each call it checks the timeout first, then
 * redraws if flagged, then handles the current command. OK starts the drawback on the troop and
 * leaves either to tuning or to completion, depending on a parameter. Cancel or the timeout leave
 * with Canceled.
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
    /// executes the ChangeToDrawback menuentry
    /// </summary>
    internal class StartDrawbackViewState : State
    {
        private bool newView = true;
        private const int MenuEntriesCount = 4;
        /// <summary>
        /// Zero-based selected line in 0..MenuEntriesCount-1. It is not reset in Entry or Exit, so
        /// the same instance reopens on the last chosen line.
        /// </summary>
        private int menuSelectedLineIdx;

        private readonly Stopwatch stopwatch = new Stopwatch();
        private Troop troop;

        /// <inheritdoc />
        protected override string Entry()
        {
            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the startdrawback-view!");
            }

            stopwatch.Restart();
            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            TimeSpan currentTime = stopwatch.Elapsed;

            // Every key press below restarts the stopwatch, so the timeout counts seconds of
            // inactivity, not time since entry.
            if ( currentTime.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                return MainCommands.Canceled.ToString();
            }

            // request the new view
            if ( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                newView = true;
            }

            // The redraw happens before the key handling, so a selection changed by Up or Down in
            // this call is only sent on the next call.
            if ( newView )
            {
                newView = false;

                UI.Instance.SendRequest(
                    requestId: UiReq.Set_View,
                    param1: UiViewId.DrawbackForm,
                    param2: menuSelectedLineIdx,
                    troop
                );
            }

            if ( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();
                menuSelectedLineIdx--;

                if ( menuSelectedLineIdx < 0 )
                {
                    menuSelectedLineIdx = MenuEntriesCount - 1;
                }

                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();
                menuSelectedLineIdx++;

                if ( menuSelectedLineIdx >= MenuEntriesCount )
                {
                    menuSelectedLineIdx = 0;
                }

                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                troop.StartDrawback((DrawbackReason) ( menuSelectedLineIdx + 1 ));

                if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                {
                    DeviceControl.BlinkGreenLed(200, 2);
                }

                if ( CbParameters.GetInstance().TuneOnDrawback.Value == 1 )
                {
                    return ViewState.TuningRequested.ToString();
                }

                return MainCommands.Completed.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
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
            base.Exit();
        }
    }
}
