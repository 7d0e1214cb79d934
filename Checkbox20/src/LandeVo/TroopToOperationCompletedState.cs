using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     the exit point for completing the ChangeToOperation
    /// </summary>
    internal class TroopToOperationCompletedState : State
    {
    }
}
