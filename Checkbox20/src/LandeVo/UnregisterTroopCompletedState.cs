using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     the exit point for dealing with the UnregisterTroop command
    /// </summary>
    internal class UnregisterTroopCompletedState : State
    {
       
    }
}
