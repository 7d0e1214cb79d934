using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State in main state machine to handle completed operation state
    /// </summary>
    internal class OperationCompletedState : State
    {
        #region Methods
        #endregion
    }
}
