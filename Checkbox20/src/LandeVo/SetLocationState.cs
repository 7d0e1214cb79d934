/*
 * Runs the settings sub state machine from its LanguageInit state in a single Do call, with
 * standby disabled on entry. When the run returns, pending commands are discarded and the state
 * completes.
 */
using Checkbox20.CbFunctions;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State in main state machine to handle main settings
    /// </summary>
    internal class SetLocationState : State
    {
        public SettingsSM SubStateMachine { get; private set; } = new SettingsSM();

        #region Methods

        protected override string Entry()
        {
            CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.ChangeStandbyMode(StandbyMode.Disabled);
            return base.Entry();
        }

        protected override string Do()
        {
            SubStateMachine = new SettingsSM();
            // Starts at LanguageInit, unlike ServiceState, which passes null.
            SubStateMachine.RunStateMachine(CbParameters.GetInstance(), SettingsSM.State.LanguageInit);
            // Commands queued during the settings run are dropped before the state completes.
            EmptyCommandsQueue();
            return "Completed";
        }

        #endregion
    }
}
