/*
 * Shows the idle screen, disables standby while the state is active and switches standby to idle
 * mode on exit. The transponder key asks for troop registration, OK asks for service mode, and an
 * active remote connection hands over to remote. Every three seconds the view and header are sent
 * again.
 */
using System.Diagnostics;

using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    internal class IdleState: State
    {
        private readonly Stopwatch stopwatch = new();
        /// <summary>
        /// Milliseconds between the periodic resends of the idle view.
        /// </summary>
        private const int RefreshTime = 3000;

        protected override string? Entry()
        {
            CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.Idle );
            CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_MainStatus, CbRemote.UiMainStatus.Header_Idle );

            CbSystem.GetInstance( SystemStatus.Operation ).PowerManagement.ChangeStandbyMode( StandbyMode.Disable );

            stopwatch.Restart();

            return base.Entry();
        }

        protected override string? Do()
        {
            if( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return "RegisterTroopRequested";
            }

            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                return "ServiceModeRequested";
            }

            if( SignalMonitor.Instance.IsRemoteConnectionActive )
            {
                return "RemoteRequested";
            }

            // Restarting before the resend measures the next interval from this point; for
            // example, a cycle at 3010 ms resends, and the next resend follows after another 3000
            // ms.
            if( stopwatch.ElapsedMilliseconds > RefreshTime )
            {
                stopwatch.Restart();
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.Idle );
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_MainStatus, CbRemote.UiMainStatus.Header_Idle );
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.Idle );
            }

            return base.Do();
        }

        protected override void Exit()
        {
            CbSystem.GetInstance( SystemStatus.Operation ).PowerManagement.ChangeStandbyMode( StandbyMode.Idle );

            base.Exit();
        }
    }
}
