/*
 * Holds the injected troop while a nested flow runs. Once the inner machine reaches its Completed
 * state, it starts the operation and reports Completed.
 */
using System;

using Checkbox20.Engine;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     executes the ChangeToOperation menuentry
    /// </summary>
    internal class TroopToOperationState : State
    {
        // vars sent by the UI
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

            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            // inner-state selected
            if ( CurrentInnerState.Name == "Completed" )
            {
                // The operation is started only from Standby. For any other status the state still
                // completes but leaves the troop as it is, so a second start is not triggered.
                if ( troop.Status == TroopStatus.Standby )
                {
                    troop.StartOperation();
                }

                return MainCommands.Completed.ToString();
            }

            return base.Do();
        }
    }
}
