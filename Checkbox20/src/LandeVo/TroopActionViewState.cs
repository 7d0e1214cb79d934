/*
 * Shows the action menu for one troop and carries out the chosen entry. Entry loads the injected
 * troop, drops any troopMember variable and builds the menu through BuildMenu, which fills a
 * TroopActionMenu from the troop status and device parameters. Do is polled: it handles the
 * inactivity and logout timeouts, switches to the alarm view on Refresh when any troop has an
 * alarm, redraws when flagged and reacts to keys. Entries that change the troop in place rebuild
 * the menu and stay here; the others return a transition name to the surrounding state machine.
 */
using System;
using System.Diagnostics;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

using Checkbox20_ProtocolDatabase;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    ///     shows the action menu of a troop and executes the selected menu entry
    /// </summary>
    internal class TroopActionViewState : State
    {
        private bool newView = true;
        /// <summary>
        /// Index into uiMenu. It is kept between entries and set back to 0 in Entry if the rebuilt
        /// menu is shorter.
        /// </summary>
        private int selectedMenuLineIdx;

        private readonly Stopwatch stopwatch = new Stopwatch();
        // models
        private Troop troop;

        private TroopActionMenu uiMenu;    
        /// <summary>
        /// Set by BuildMenu and cleared after the next redraw, so the full entry list is sent to
        /// the UI once per build and later redraws send null in its place.
        /// </summary>
        private bool isNewMenuBuilt;
        
        /// <summary>
        /// builds the menu for the current troop status use after every toop status change!
        /// </summary>
        private void BuildMenu()
        {
            // A fresh menu is made on every call. Every path that does not throw ends by adding
            // ShowTroopDetailView, so the menu has at least one entry and MaxMenuLineIdx is at
            // least 0.
            uiMenu = new(troop);

            // first add menu-entries depending on the troop status
            switch ( troop.Status )
            {
                case TroopStatus.None:
                    // this should never occur because this is the case for the state
                    throw new InvalidOperationException("troop status must not be none!");

                case TroopStatus.Standby:
                    // In standby exactly one start entry is offered: ChangeToAttack when drawback
                    // is enabled for the troop's selected duty time, otherwise ChangeToOperation.
                    if ( CbParameters.IsDrawbackEnabled((int)troop.SelectedDutyTimeId) )
                    {
                        uiMenu.Add(UiMenuEntries.ChangeToAttack);
                    }
                    else
                    {
                        uiMenu.Add(UiMenuEntries.ChangeToOperation);
                    }

                    break;

                case TroopStatus.Operation:
                case TroopStatus.OperationReserve:
                    // TroopActionMenu.Add drops ChangeToStandby without notice when the remaining
                    // pressure is below the configured minimum for the selected air bottle, so the
                    // number of entries here varies.
                    uiMenu.Add(UiMenuEntries.ChangeToStandby);

                    if ( CbParameters.IsDrawbackEnabled((int)troop.SelectedDutyTimeId) )
                    {
                        // Target reached
                        if ( troop.RemainingPercent > decimal.Zero )
                        {
                            // Offered only while RemainingPercent is above zero; at 0 percent the
                            // menu goes straight on to ChangeToDrawback.
                            uiMenu.Add(UiMenuEntries.TargetReached);
                        }

                        // Rückzug
                        uiMenu.Add(UiMenuEntries.ChangeToDrawback);
                    }

                    break;

                case TroopStatus.Drawback:
                    uiMenu.Add(UiMenuEntries.ChangeToStandby);
                    uiMenu.Add(UiMenuEntries.ChangeToDrawback);
                    break;

                case TroopStatus.Alarm:
                    uiMenu.Add(UiMenuEntries.ChangeToStandby);
                    break;

                // Default-logged-out troops get only SignOut here, and the checks below also keep
                // the safety-troop toggle and Tune away from them.
                case TroopStatus.RegisterDefaultLoggedOut:
                case TroopStatus.TemperatureDefaultLoggedOut:
                    uiMenu.Add(UiMenuEntries.SignOut);
                    break;
            }

            // second add menu entries if there are no default-logged-out
            if (CbParameters.GetInstance().SafetySquadRequired.Value == 1 &&
                troop.Status != TroopStatus.TemperatureDefaultLoggedOut &&
                troop.Status != TroopStatus.RegisterDefaultLoggedOut
                )
            {
                if ( troop.IsSafetyTroop )
                {
                    uiMenu.Add(UiMenuEntries.ChangeToNormalTroop);
                }
                else
                {
                    uiMenu.Add(UiMenuEntries.ChangeToSafetyTroop);
                }
            }

            if ( CbProtocolDatabase.Instance.AreEditableAttributesDefined() )
            {
                uiMenu.Add(UiMenuEntries.EditAttributes);
            }

            if (CbParameters.GetInstance().CHANGE_ESZ_ENABLE.Value > 0 && 
                troop.Status != TroopStatus.TemperatureDefaultLoggedOut &&
                troop.Status != TroopStatus.RegisterDefaultLoggedOut)
            {
                uiMenu.Add(UiMenuEntries.Tune);
            }

            uiMenu.Add(UiMenuEntries.ShowTroopDetailView);
            isNewMenuBuilt = true;
        }

        /// <inheritdoc />
        protected override string Entry()
        {
            stopwatch.Restart();

            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the troop-action-view!");
            }

            // Removes any troopMember variable left from earlier views, so later states such as
            // tuning fall back to the whole troop.
            DestroyVar("troopMember");

            BuildMenu();

            if ( selectedMenuLineIdx > uiMenu.MaxMenuLineIdx )
            {
                selectedMenuLineIdx = 0;
            }

            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {
            TimeSpan currentTime = stopwatch.Elapsed;

            if ( currentTime.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                return MainCommands.Completed.ToString();
            }

            // A troop whose logout time has run out is removed from the operation context, and the
            // view is left with Completed.
            if(troop.IsLogoutTimeouted) {
                OperationContext.Instance.DestroyTroop(troop);
                return MainCommands.Completed.ToString();
            }


            Alarm alarm;
            if ( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                // On each Refresh all troops are scanned, not just this one. The first troop with
                // an alarm replaces the injected troop variable, and its alarm is injected too,
                // before the state leaves with AlarmOccurred.
                foreach ( Troop t in OperationContext.Instance.Troops )
                {
                    if ( ( alarm = t.AlarmLevel ) != null )
                    {
                        InjectVar("troop", t);
                        InjectVar("alarm", alarm);
                        return "AlarmOccurred";
                    }
                }

                newView = true;
            }

            if ( newView )
            {
                newView = false;

                // The header status and the view are sent as two separate requests each time the
                // view is redrawn.
                UI.Instance.SendRequest(
                    requestId: UiReq.Set_MainStatus,
                    param1: UiMainStatus.Header_Operation,
                    troop
                );

                UI.Instance.SendRequest(
                    requestId: UiReq.Set_View,
                    param1: UiViewId.EditOperation,
                    param2: selectedMenuLineIdx,
                    param3: isNewMenuBuilt ? uiMenu?.ToArray() : null,
                    troop
                );

                isNewMenuBuilt = false;
            }

            if ( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();
                selectedMenuLineIdx--;

                if ( selectedMenuLineIdx < 0 )
                {
                    selectedMenuLineIdx = uiMenu.MaxMenuLineIdx;
                }

                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();
                selectedMenuLineIdx++;

                if ( selectedMenuLineIdx > uiMenu.MaxMenuLineIdx )
                {
                    selectedMenuLineIdx = 0;
                }

                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                stopwatch.Restart();

                // Entries that return leave this state. ChangeToStandby and the two safety-troop
                // toggles break out of the switch and fall through to the rebuild below.
                switch ( uiMenu[selectedMenuLineIdx] )
                {
                    case UiMenuEntries.ChangeToStandby:

                        troop.StopOperation();

                        if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                        {
                            DeviceControl.BlinkGreenLed(200, 2);
                        }

                        break;

                    case UiMenuEntries.ChangeToOperation:
                    case UiMenuEntries.ChangeToAttack:

                        // For operation and attack the troop is not changed here; only the LED
                        // blinks before the transition is returned.
                        if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                        {
                            DeviceControl.BlinkGreenLed(200, 2);
                        }

                        return
                            ViewState.TroopToOperationRequested.ToString();

                    case UiMenuEntries.TargetReached:
                        return ViewState.TargetReachedViewRequest.ToString();

                    case UiMenuEntries.ChangeToDrawback:
                        return ViewState.StartDrawbackViewRequest.ToString();

                    case UiMenuEntries.ChangeToSafetyTroop:
                        troop.IsSafetyTroop = true;

                        if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                        {
                            DeviceControl.BlinkGreenLed(200, 2);
                        }

                        break;

                    case UiMenuEntries.ChangeToNormalTroop:
                        troop.IsSafetyTroop = false;

                        if ( CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 )
                        {
                            DeviceControl.BlinkGreenLed(200, 2);
                        }

                        break;
                    
                    case UiMenuEntries.Tune:
                        return ViewState.TuningRequested.ToString();

                    case UiMenuEntries.EditAttributes:
                        return ViewState.EditAttributesRequested.ToString();

                    case UiMenuEntries.ShowTroopDetailView:
                        return ViewState.TroopDetailViewRequested.ToString();

                    case UiMenuEntries.SignOut:
                        // Sign-out removes the troop from the operation context before the state
                        // leaves with Completed.
                        OperationContext.Instance.DestroyTroop(troop);
                        return MainCommands.Completed.ToString();
                }
            
                // Standby and the safety toggles change the troop's status or flag, which decide
                // the menu entries, so the menu is rebuilt and sent again in full.
                BuildMenu();
                newView = true;
            }

            if ( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                // Cancel leaves this view with Completed rather than Canceled.
                return MainCommands.Completed.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return MainCommands.TransponderKeyPressed.ToString();
            }

            return base.Do();
        }

        /// <inheritdoc />
        protected override void Exit()
        {
            stopwatch.Reset();
            base.Exit();
        }
    }
}
