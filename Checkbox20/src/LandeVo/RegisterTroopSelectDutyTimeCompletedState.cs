using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for selecting a duty time for new troops
    /// </summary>
    internal class RegisterTroopSelectDutyTimeCompletedState : State
    {
        #region Internal State Overrides

        #endregion
    }
}
