/*
 * While a remote connection is up, shows the remote view with the idle header and disables the
 * signal monitor. Do returns "Completed" when the connection drops, or when the user cancels, in
 * which case it sets IsRemoteTerminated. Exit re-enables the monitor and reloads parameters.
 */
using CbRemote;
using EM.LandeVo;
using Checkbox20_CommonTypes;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State in main state machine to handle remote request
    /// </summary>
    internal class RemoteState : State
    {
        #region Methods

        protected override string Entry()
        {
            UI.Instance.SendRequest(UiReq.Set_View, UiViewId.RemoteView);
            UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Idle);
            SignalMonitor.Instance.Disable();
            return base.Entry();
        }

        protected override string Do()
        {
            // A dropped connection is checked before the cancel key, so it ends the state without
            // marking the session terminated.
            if (!SignalMonitor.Instance.IsRemoteConnected)
            {
                return "Completed";
            }
            else if (GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                SignalMonitor.Instance.IsRemoteTerminated = true;
                return "Completed";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            SignalMonitor.Instance.Enable();
            // Parameters are re-read when the remote session ends, before the next state uses
            // them.
            CbParameters.GetInstance().ReloadParameter();
            base.Exit();
        }

        #endregion
    }
}
