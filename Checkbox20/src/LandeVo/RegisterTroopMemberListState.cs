/*
 * Shows the opening troop's member list with a three-line menu cursor and turns key commands into
 * transitions: add a member, cancel, or finish with the selected menu entry. The cursor is loaded
 * from OperationContext on entry and written back on exit, so it survives re-entry after a member
 * is added. A troop-entry stopwatch can fire an automatic OK once the troop is full and the entry
 * time has passed. Before finishing, the state checks the minimum member count and the number of
 * Quick troops needed as safety troops.
 */
using Checkbox20.Engine;
using CbRemote;
using System;
using System.Diagnostics;
using System.Linq;
using EM.LandeVo;
using Syvetra.Tools;
using Checkbox20_CommonTypes;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for checking and registering troop
    /// </summary>
    internal class RegisterTroopMemberListState : State
    {
        #region Internal State Overrides

        /// <summary>
        /// Cursor range is 0 to 2. It is cast to TroopRegisterMenuEntries when finishing, and index
        /// 2 is exempt from the safety-troop check.
        /// </summary>
        private int menuSelectedLineIdx;
        /// <summary>
        /// Set whenever the view must be redrawn. Do sends the view once and then clears the flag.
        /// </summary>
        private bool newView = true;
        /// <summary>
        /// Reset on any cursor move, which stops it at zero, so moving the cursor stops the
        /// automatic OK until the next entry.
        /// </summary>
        private readonly Stopwatch troopEntryStopwatch = new Stopwatch();
        private readonly Stopwatch functionTmoStopwatch = new Stopwatch();

        protected override string Entry()
        {
            // With no troop or no members there is nothing to list, so the state cancels before
            // drawing anything.
            if (OperationContext.Instance.OpeningTroop == null || OperationContext.Instance.OpeningTroop.MemberCount == 0)
            {
                return "Canceled";
            }
            newView = true;
            UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Register);

            menuSelectedLineIdx = OperationContext.Instance.RegisterTroopMemberListMenuIndex;

            // Without Quick troops the stopwatch stays stopped at zero after the last Exit reset,
            // so the automatic OK can never fire.
            if (OperationContext.Instance.Troops.Any(t => t.Type == TroopType.Quick))
            {
                //restart timer only if there are quick troops
                troopEntryStopwatch.Restart();
            }

            functionTmoStopwatch.Restart();

            return base.Entry();
        }

        protected override string Do()
        {
            var nextTriggered = false;

            // The opening troop is not in Troops yet: with MAX_TRP_COUNT troops registered it would
            // exceed the limit.
            if (OperationContext.Instance.Troops.Count >= ((NumericPar<short>)CbParameters.GetInstance().MAX_TRP_COUNT).Value)
            {
                return "NotifyMaxTroopReached";
            }
            else if (((NumericPar<short>)CbParameters.GetInstance().TRP_ENTRY_TIME).Value > 0)
            {
                var troopEntryElapsed = troopEntryStopwatch.Elapsed;
                // Example: TRP_ENTRY_TIME 30, 31 s elapsed and 4 members with MAX_ANZ_TRP_MEMBER 4
                // sets nextTriggered. The OK branch below then handles it in the same Do call.
                if (troopEntryElapsed.TotalSeconds > ((NumericPar<short>)CbParameters.GetInstance().TRP_ENTRY_TIME).Value && OperationContext.Instance.OpeningTroop != null && OperationContext.Instance.OpeningTroop.MemberCount >= ((NumericPar<short>)CbParameters.GetInstance().MAX_ANZ_TRP_MEMBER).Value)
                {
                    nextTriggered = true;
                }
            }

            if (newView)
            {
                newView = false;
                UI.Instance.SendRequest(UiReq.Set_View, UiViewId.TroopMemberList, menuSelectedLineIdx, OperationContext.Instance.OpeningTroop == null ? Array.Empty<string>() : OperationContext.Instance.OpeningTroop.MemberNames);
            }

            if (GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
            {
                // Moving up from the first line wraps to the last line, 2.
                if (--menuSelectedLineIdx < 0)
                {
                    menuSelectedLineIdx = 2;
                }

                troopEntryStopwatch.Reset();
                functionTmoStopwatch.Restart();
                newView = true;
            }
            else if (GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
            {
                if (++menuSelectedLineIdx > 2)
                {
                    // Wraps to the integer value of TroopRegisterMenuEntries.Operation rather than
                    // to a literal index.
                    menuSelectedLineIdx = (int)TroopRegisterMenuEntries.Operation;
                }

                troopEntryStopwatch.Reset();
                functionTmoStopwatch.Restart();
                newView = true;
            }

            if (GetCommand<MainCommands>() == MainCommands.OkKeyPressed || nextTriggered)
            {
                nextTriggered = false;

                // Applies to the automatic OK as well, so a troop below MIN_ANZ_TRP_MEMBER is
                // never finished.
                if (OperationContext.Instance.OpeningTroop == null || OperationContext.Instance.OpeningTroop.MemberCount < ((NumericPar<short>)CbParameters.GetInstance().MIN_ANZ_TRP_MEMBER).Value)
                {
                    return "NotifyNotEnoughTroopMember";
                }

                // Injected before the safety check, so the choice stays set even when
                // NotifySafetyTroopRequired is returned.
                InjectVar("SelectedOperation", (TroopRegisterMenuEntries)menuSelectedLineIdx);

                var requiredSafetyTroopCount = 0;
                if (((NumericPar<short>)CbParameters.GetInstance().SafetySquadRequired).Value == 1)
                {
                    requiredSafetyTroopCount++;
                }

                if (CbParameters.GetInstance().IsAdditionalSafetySquadRequired((int)OperationContext.Instance.LastSelectedDutyTimeId))
                {
                    requiredSafetyTroopCount++;
                }

                if (menuSelectedLineIdx != 2 && OperationContext.Instance.Troops.Count(t => t.Type == TroopType.Quick) < requiredSafetyTroopCount)
                {
                    return "NotifySafetyTroopRequired";
                }

                return "FinishingTroopRequired";
            }
            else if (GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                return "Canceled";
            }
            else if (GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed)
            {
                return "MemberAddingRequired";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            troopEntryStopwatch.Reset();
            functionTmoStopwatch.Reset();

            // Saving the cursor lets the next entry, for example after adding a member, reopen on
            // the same line.
            OperationContext.Instance.RegisterTroopMemberListMenuIndex = menuSelectedLineIdx;

            base.Exit();
        }

        #endregion
    }
}
