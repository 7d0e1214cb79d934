/*
 * Completes the adding of a troop member: a new member is created in the operation context and
 * published, together with the troop being opened, for the states that follow.
 */
using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    internal class RegisterTroopAddMemberCompletedState: State
    {
    }

    internal class RegisterTroopFinishAddMemberState: State
    {
        protected override string? Entry()
        {
            TroopMember troopMember = OperationContext.Instance.CreateNewTroopMember();

            InjectVar( "troop", OperationContext.Instance.OpeningTroop );
            InjectVar( "troopMember", troopMember );

            return "Completed";
        }
    }
}
