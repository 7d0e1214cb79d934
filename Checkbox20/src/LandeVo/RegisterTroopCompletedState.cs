using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for checking and registering troop
    /// </summary>
    internal class RegisterTroopCompletedState : State
    {
        #region Internal State Overrides

        #endregion
    }
}
