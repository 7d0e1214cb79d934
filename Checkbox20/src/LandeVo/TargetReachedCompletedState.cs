using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     the exit point for completing the TargetReached
    /// </summary>
    internal class TargetReachedCompletedState : State
    {
    }
}
