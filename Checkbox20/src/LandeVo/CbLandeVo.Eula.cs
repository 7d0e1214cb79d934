/*
 * Shows the licence agreement view with an idle header and waits: OK completes the state, and an
 * active remote connection leaves it with RemoteRequested instead.
 */
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    internal class EulaState: State
    {
        protected override string? Entry()
        {
            CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.EulaView );
            CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_MainStatus, CbRemote.UiMainStatus.Header_Idle );

            return base.Entry();
        }

        protected override string? Do()
        {
            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                return "Completed";
            }

            // Checked on every cycle, so a remote session takes over even without acceptance.
            if( SignalMonitor.Instance.IsRemoteConnectionActive )
            {
                return "RemoteRequested";
            }

            return base.Do();
        }
    }
}
