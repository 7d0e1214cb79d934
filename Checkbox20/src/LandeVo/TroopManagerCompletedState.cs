using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// the exit point for completing the RegisterToop-menuentry
    /// </summary>
    internal class TroopManagerCompletedState : State
    {
    }
}
