/*
 * Shows the table of troops in the current operation and lets the user pick one with a wrapping
 * cursor. The chosen troop is handed on through the injected "troop" variable. On each refresh
 * command the state scans all troops first, so an alarm or an expired logout on any troop takes
 * priority over the table. With no troops left it leaves at once and may start the operation end
 * signal.
 */
using Checkbox20_CommonTypes;
using EM.LandeVo;

using CbRemote;

using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
    internal class OperationViewState: State
    {
        private bool newView;
        /// <summary>
        /// Kept between entries; Entry clamps it when the troop list has shrunk, for example from
        /// index 4 to 2 when only three troops remain.
        /// </summary>
        private int selectedLineIdx;
        private int maxSelectedLineIdx;

        protected override string? Entry()
        {
            if( OperationContext.Instance.Troops.Count == 0 )
            {
                if( CbParameters.GetInstance().OperationEndPiepsEnable.Value == 1 )
                {
                    DeviceControl.EnableOperationEndPiepsSignal();
                }

                return "NoTroopsAvailable";
            }

            maxSelectedLineIdx = OperationContext.Instance.Troops.Count - 1;
            if( selectedLineIdx > maxSelectedLineIdx )
            {
                selectedLineIdx = maxSelectedLineIdx;
            }

            return base.Entry();
        }

        protected override string? Do()
        {
            // Check if an alarm occurred
            if( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                foreach( var troop in OperationContext.Instance.Troops )
                {
                    // The first troop in list order with an alarm or an expired logout wins; for
                    // each troop the alarm is checked before the logout.
                    var alarmState = troop.AlarmLevel;
                    if( alarmState != null )
                    {
                        InjectVar( "troop", troop  );
                        InjectVar( "alarm", alarmState );

                        return "AlarmOccurred";
                    }
                    else if( troop.IsLogoutTimeouted )
                    {
                        InjectVar( "troop", troop  );
                        return "TroopActionViewRequested";
                    }
                }

                // Without alarms or expired logouts, a refresh just redraws the table.
                newView = true;
            }

            // Change view if the states demands
            if( newView )
            {
                newView = false;

                UI.Instance.SendRequest( UiReq.Set_MainStatus, UiMainStatus.Header_Operation, OperationContext.Instance.Troops[selectedLineIdx] );
                UI.Instance.SendRequest( UiReq.Set_View, UiViewId.TroopTable, selectedLineIdx );
            }

            // Evaluate command of (possibly) updated view
            if( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                if( --selectedLineIdx < 0 )
                {
                    selectedLineIdx = maxSelectedLineIdx;
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                if( ++selectedLineIdx > maxSelectedLineIdx )
                {
                    selectedLineIdx = 0;
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                InjectVar( "troop", OperationContext.Instance.Troops[selectedLineIdx] );
                return "TroopActionViewRequested";
            }

            if( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return "TransponderKeyPressed";
            }

            // The abort combination acts on the troop under the cursor.
            if( GetCommand<MainCommands>() == MainCommands.OperationAbortComboPressed )
            {
                InjectVar( "troop", OperationContext.Instance.Troops[selectedLineIdx] );

                return "AbortKeyComboPressed";
            }

            return base.Do();
        }
    }
}
