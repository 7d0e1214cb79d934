/*
 * Marks troop members for unregistering, one per presented transponder. If Entry finds a
 * transponder variable, it marks that member at once and leaves. Otherwise it shows the unregister
 * view for the troop, and Do waits for further transponders until all members are marked. The
 * timeout and Cancel unmark all members before leaving.
 */
using System.Diagnostics;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    internal class UnregisterTroopMemberListState : State
    {
        private bool newView = true;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private Troop troop;

        /// <inheritdoc />
        protected override string Entry()
        {
            newView = true;

            // stop displaying the current transponder in the station (which initially started the state)
            Transponder transponder = GetVar<Transponder>("transponder");
            // The variable is destroyed right after reading, so re-entering this state without a
            // new injection takes the interactive path.
            DestroyVar("transponder");

            // the state was started by manually sending a command (not by the user)
            if (transponder is not null)
            {
                troop = OperationContext.Instance.GetTroopContainingTransponder(transponder);

                if ( troop is null )
                {
                    return "NotifyTroopMemberNotExisting";
                }

                // Marks the member and leaves with MemberMarked without starting the stopwatch or
                // drawing the view.
                troop.MarkMember(transponder);
                return "MemberMarked";
            }

            stopwatch.Restart();
            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            if ( stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                // Marks set so far are cleared, so a timed-out unregister leaves the troop's
                // members unmarked.
                troop.UnmarkAllMembers();
                return ViewState.Canceled.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                newView = true;
            }

            if ( newView )
            {
                newView = false;
                UI.Instance.SendRequest(
                    requestId: UiReq.Set_View,
                    param1: UiViewId.UnregisterToop,
                    param2: troop);
            }

            // Checked on every call before any key is handled, so once the last member is marked
            // the state leaves with AllMembersMarked.
            if ( troop.AreAllMemberMarked )
            {
                return ViewState.AllMembersMarked.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                troop.UnmarkAllMembers();
                return MainCommands.Canceled.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                // Restarted for every transponder press, even one that is then rejected as invalid
                // or unknown.
                stopwatch.Restart();

                Transponder t = DeviceControl.GetTransponder();
                if ( t is null )
                {
                    return "NotifyInvalidTransponder";
                }

                if(!troop.ContainsMemberOfTransponder(t)) // noch nicht eingemeldet
                {
                    return "NotifyTroopMemberNotExisting";
                }

                // The member is injected for the following state before it is marked.
                InjectVar(
                    key: "troopMember",
                    value: troop.GetMemberOfTransponder(t));

                troop.MarkMember(t);
                return ViewState.MemberMarked.ToString();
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
