/*
 * Reads the transponder now presented at the device. If no troop contains it, the state routes to
 * registration; if one does, it routes to unregistering. Before routing, the transponder is
 * injected as a variable for the following state.
 */
using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// handles the RegisterToop-menuentry
    /// </summary>
    internal class TroopManagerStartState : State
    {
        /// <inheritdoc />
        protected override string Do()
        {
            Transponder t = DeviceControl.GetTransponder(); 

            if(t is null)
            {
                return "NotifyInvalidTransponder";
            }

            InjectVar("transponder", t);
            if ( OperationContext.Instance.GetTroopContainingTransponder(t) == null )
            {
                return "RegisterNewTroop";
            }
            return "UnregisterTroop";
        }
    }
}
