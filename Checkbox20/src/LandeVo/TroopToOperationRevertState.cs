using System;

using Checkbox20.Engine;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// This state is used if a safety troop changed to its operational state.
    /// The user does not want to start the operation, so this state resets the IsSafetyTroop
    /// attribute.
    /// IMPORTANT: this state is a transient state
    /// </summary>
    internal class TroopToOperationRevertState : State
    {
        /// <inheritdoc />
        protected override string Entry()
        {
            // A local, because this transient state finishes within Entry.
            Troop troop = null;

            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the troop-to-operation-state!");
            }

            // Undoes the safety flag that was set before the operator declined to start the
            // operation.
            troop.IsSafetyTroop = false;

            // Returning from Entry leaves at once, so Do never runs for this state.
            return "Completed";
        }
    }
}
