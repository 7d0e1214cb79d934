/*
 * Checks one transponder and, if it passes, records it as the last read transponder and shows it
 * in the header before the inner add-member states run. The checks run in this order: no
 * transponder, already in a registered troop, already in the opening troop (which removes that
 * member), troop full, expired. Do turns the inner states' end states into "Completed" or
 * "Canceled". On cancel it destroys any member the inner states injected as "troopMember".
 */
using Checkbox20.Engine;
using CbRemote;
using System;
using System.Linq;
using EM.LandeVo;
using Syvetra.Tools;
using Checkbox20_CommonTypes;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for for adding troop members to troops
    /// </summary>
    internal class RegisterTroopAddMemberState : State
    {
        #region Internal State Overrides

        protected override string Entry()
        {
            // The injected transponder is consumed at once, so the next entry reads a fresh one
            // from the device unless another is injected.
            Transponder tansponderToAdd = GetVar<Transponder>("transponder");
            DestroyVar("transponder");

            if (tansponderToAdd == null)
            {
                tansponderToAdd = DeviceControl.GetTransponder();
            }
            if (tansponderToAdd == null)
            {
                return "NotifyInvalidTransponder";
            }

            // SingleOrDefault throws if more than one registered troop holds a member with this
            // transponder.
            var troop = OperationContext.Instance.Troops.SingleOrDefault(t => t.ContainsMemberOfTransponder(tansponderToAdd));
            if (troop != null)
            {
                return "NotifyDuplicateTroopMember";
            }

            // Presenting a transponder that is already in the opening troop toggles it out instead
            // of rejecting it.
            if (OperationContext.Instance.OpeningTroop != null && OperationContext.Instance.OpeningTroop.ContainsMemberOfTransponder(tansponderToAdd))
            {
                //member already exists, consider this local transponder as match. 
                //Remove this member and abort adding state
                OperationContext.Instance.DestroyTroopMember(OperationContext.Instance.OpeningTroop.GetMemberOfTransponder(tansponderToAdd));
                return "MemberRemoved";
            }

            // Example: with MAX_ANZ_TRP_MEMBER 4 and 4 members, the fifth transponder is refused.
            // When there is no opening troop, the lifted comparison is false and the check is
            // skipped.
            if (OperationContext.Instance.OpeningTroop?.MemberCount >= ((NumericPar<short>)CbParameters.GetInstance().MAX_ANZ_TRP_MEMBER).Value)
            {
                return "NotificationMaxTroopMember";
            }

            // A negative span means the expiry lies before now.
            if (tansponderToAdd.ExpiryDate.Subtract(DateTimeOffset.Now).TotalSeconds < 0)
            {
                // Expiry dates in year 1900 or earlier are not treated as expired and the
                // transponder is accepted.
                if (tansponderToAdd.ExpiryDate.Year > 1900)
                {
                    DeviceControl.EnableWarnPiepsSignal();
                    return "NotifyExpiredTransponder";
                }
            }

            OperationContext.Instance.LastReadTransponder = tansponderToAdd;

            UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Register_Troop, OperationContext.Instance.OpeningTroop.Number, OperationContext.Instance.LastReadTransponder.Name);

            return base.Entry();
        }

        protected override string Do()
        {
            if (CurrentInnerState.Name == "AddMemberCompleted")
            {
                return "Completed";
            }
            else if (CurrentInnerState.Name == "AddMemberCanceled")
            {
                // The member only exists as a variable if the inner states already created it, so
                // a cancel before that point has nothing to destroy.
                if (ExistsVar("troopMember"))
                {
                    var troopMember = (TroopMember)GetVar<TroopMember>("troopMember");
                    OperationContext.Instance.DestroyTroopMember(troopMember);
                }

                return "Canceled";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            // Runs on every exit. After a completed add the member stays in the troop and only the
            // variable is cleared.
            DestroyVar("troopMember");
            base.Exit();
        }

        #endregion
    }
}
