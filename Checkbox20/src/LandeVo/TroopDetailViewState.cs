/*
 * Shows a troop's member list with one selected line, moves the selection with the up and down
 * keys, and on OK hands the selected member to the member detail view. Entry must run before Do:
 * it reads the injected troop, clamps the remembered selection and starts the inactivity timer.
 * Each Do call handles one command, and the newView flag makes it send a fresh view request. If no
 * key resets the timer for FUNCTION_TIMEOUT seconds, the view is canceled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// executes the ShowTroopDetailView menuentry
    /// </summary>
    internal class TroopDetailViewState : State
    {
        /// <summary>
        /// True so the first Do after entry draws the view; key handlers set it again to request a
        /// redraw.
        /// </summary>
        private bool newView = true;
        /// <summary>
        /// Not reset in Entry, so the selection is kept when returning from the member view.
        /// </summary>
        private int selectedLineIdx;

        private readonly Stopwatch stopwatch = new Stopwatch();
        private int maxSelectedLineIdx;
        private Troop troop;

        /// <inheritdoc />
        protected override string Entry()
        {
            // If the variable is absent, the troop from the previous entry is used.
            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the troop-detail-view!");
            }


            // The member count sets the wrap limit; with no members the limit is -1.
            maxSelectedLineIdx = troop.MemberCount - 1;
            // Clamps a stale selection, e.g. 5 with 3 members gives 2; with no members, max is -1,
            // so the result is 0.
            selectedLineIdx = Math.Max(0, Math.Min(selectedLineIdx, maxSelectedLineIdx));
            stopwatch.Restart();
            // Set again on each entry because the instance is reused after returning from the
            // member view.
            newView = true;

            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            TimeSpan currentTime = stopwatch.Elapsed;

            if ( currentTime.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                return MainCommands.Canceled.ToString();
            }

            // request the new view
            if ( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                newView = true;
            }

            if ( newView )
            {
                newView = false;

                // The request comes before the key handling, so a selection change in this call is
                // drawn on the next Do call.
                UI.Instance.SendRequest(
                    requestId: UiReq.Set_View,
                    param1: UiViewId.TroopDetail,
                    param2: selectedLineIdx,
                    param3: troop
                );
            }

            if ( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();
                selectedLineIdx--;

                if ( selectedLineIdx < 0 )
                {
                    selectedLineIdx = maxSelectedLineIdx;
                }

                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();
                selectedLineIdx++;

                // Wraps from the last line to the first, e.g. 2 with 3 members gives 0.
                if ( selectedLineIdx > maxSelectedLineIdx )
                {
                    selectedLineIdx = 0;
                }

                newView = true;
            }

            // The range check rejects OK when there are no members, since 0 then exceeds the
            // maximum of -1.
            if ( GetCommand<MainCommands>() == MainCommands.OkKeyPressed
                 && selectedLineIdx >= 0 && selectedLineIdx <= maxSelectedLineIdx )
            {
                // Assumes Member is backed by a List and that selectedLineIdx is still within the
                // member count.
                InjectVar("troopMember", ((List<TroopMember>)troop.Member)[selectedLineIdx]);
                return ViewState.MemberDetailViewRequested.ToString();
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
            // Stops the timer while another state runs; Entry restarts it.
            stopwatch.Reset();
            base.Exit();
        }
    }
}
