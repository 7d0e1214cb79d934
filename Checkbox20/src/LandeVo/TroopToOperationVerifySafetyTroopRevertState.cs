using System;

using Checkbox20.Engine;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// This state checks if a safetytroop was set an should be tuned to "operation mode"
    /// then a revert function might be started automatically. This is defined in the parameters
    /// IMPORTANT: this state is a transient state
    /// </summary>
    internal class TroopToOperationVerifySafetyTroopRevertState : State
    {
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
                throw new ArgumentNullException("troop was not injected for the troop-to-operation-state!");
            }

            // The revert prompt appears only for safety troops and only when it is enabled by
            // parameter; otherwise the operation starts directly.
            if ( troop.Type == Checkbox20.Engine.TroopType.SafetyTroop &&
                  CbParameters.GetInstance().STRUPP_REVERT_ENABLE.Value == 1 )
            {
                return "NotifySafetyRevert";
            }

            return "StartOperation";
        }
    }
}
