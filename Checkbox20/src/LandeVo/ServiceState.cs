/*
 * Runs the settings sub state machine from a single Do call and keeps standby disabled for the
 * whole state. When the call returns, pending commands are discarded and the device reloads its
 * parameters. Do then returns "RemoteRequested" if a remote connection is active, otherwise
 * "Completed".
 */
using Checkbox20.CbFunctions;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State in main state machine to handle main settings
    /// </summary>
    internal class ServiceState : State
    {
        /// <summary>
        /// Replaced by a fresh instance on every Do; the initial instance is only used until then.
        /// </summary>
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
            // A null start state is passed here, while SetLocationState starts at LanguageInit.
            SubStateMachine.RunStateMachine(CbParameters.GetInstance(), null);
            // Commands queued while the settings ran are dropped so they do not act on the next
            // state.
            EmptyCommandsQueue();
            DeviceControl.ForceReloadingParameter();

            if (SignalMonitor.Instance.IsRemoteConnectionActive)
            {
                return "RemoteRequested";
            }

            return "Completed";
        }

        protected override void Exit()
        {
            CbSystem.GetInstance(SystemStatus.Standby).PowerManagement.ChangeStandbyMode(StandbyMode.Active);
            base.Exit();
        }


        #endregion
    }
}
