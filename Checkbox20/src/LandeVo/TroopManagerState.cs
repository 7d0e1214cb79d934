/*
 * Forwards the result of its nested troop-manager machine: the TroopManagerCompleted and
 * TroopManagerCanceled inner states become Completed and Canceled, and every other case is left to
 * the base state.
 */
using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// handles the RegisterToop-menuentry
    /// </summary>
    internal class TroopManagerState : State
    {
        /// <inheritdoc />
        protected override string Do()
        {
            if ( CurrentInnerState.Name == "TroopManagerCompleted" )
            {
                return MainCommands.Completed.ToString();
            }

            if ( CurrentInnerState.Name == "TroopManagerCanceled" )
            {
                return MainCommands.Canceled.ToString();
            }

            return base.Do();
        }
    }
}
