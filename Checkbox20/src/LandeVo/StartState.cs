using System;

using CbRemote;

using Checkbox20_CommonTypes;

using Checkbox20_ProtocolDatabase;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     the starting state of the statemachine
    ///     this state is the first called state after the statemachine was constructed
    ///     and loaded from the xml-definition-file (checked). there are a few hardcoded states,
    ///     but most of them are linked the xml-file
    /// 
    ///     this state properly needs some nav commands to check if the eula was accepted by the user or
    ///     the location was set by the user.
    /// </summary>
    internal class StartState : State
    {
        /// <inheritdoc />
        protected override string Entry()
        {
            // If the newest protocol started in the future, the device clock has gone backwards,
            // and new timestamps would sort before existing ones.
            CbDbOperation worstCaseOperation = CbProtocolDatabase.Instance.GetLastOperation();

            if ( worstCaseOperation != null && worstCaseOperation.StartTimeStamp > DateTimeOffset.Now  )
            {
                CbLogger.Warning(typeof(StartState), $"Realtime invalid: {DateTimeOffset.Now} (last protocol start time: {worstCaseOperation.StartTimeStamp})");
                return "NotifyInvalidTime";
            }

            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            // A running operation skips location and licence prompts and returns directly to it,
            // keeping the power mode active.
            if (OperationContext.Instance.IsOperationActive)
            {
                CbSystem.GetInstance(SystemStatus.Operational).PowerManagement.ChangeStandbyMode(StandbyMode.ActiveOperation);
                return "OperationActive";
            }

            // The location must be chosen before the licence prompt is shown.
            if ( !LocationManager.Instance.IsLocationSet() )
            {
                return ViewState.SelectLocationRequested.ToString();
            }
            return ViewState.ShowEulaRequested.ToString();
        }
    }
}
