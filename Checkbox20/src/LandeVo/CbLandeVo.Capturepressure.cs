/*
 * Lets the user adjust the remaining pressure of a troop, or of one troop member, with the up and
 * down keys at the start or the end of a capture. CapturePressureStateArgs tells the state which
 * capture point and which scope this invocation serves. The state runs only if that scope matches
 * the scope configured by parameter for that capture point; otherwise it completes at once. Key
 * presses tune a clone, so the display shows the effect without changing the real objects. Only OK
 * applies the final value to the real troop or member, with a start- or end-specific event type.
 */
using System.Diagnostics;

using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// Arguments for one invocation: the capture point and the scope this invocation is responsible
    /// for.
    /// </summary>
    internal class CapturePressureStateArgs
    {
        public CaptureType CaptureType { get; set; }
        public PressureCaptureScope CaptureScope { get; set; }

        public CapturePressureStateArgs( CaptureType captureType, PressureCaptureScope captureScope )
        {
            CaptureType = captureType;
            CaptureScope = captureScope;
        }
    }

    internal class CapturePressureState: State
    {
        /// <summary>
        /// Restarted on entry and on each up or down key press, and reset on exit.
        /// </summary>
        private readonly Stopwatch stopwatch = new();
        /// <summary>
        /// Set whenever the display must be redrawn; Do redraws once and clears it.
        /// </summary>
        private bool newView;
        private Troop? troop;
        private TroopMember? troopMember;
        private Troop? clonedTroop;
        private TroopMember? clonedTroopMember;
        /// <summary>
        /// tunedPressure is the value being edited; it is kept within minPressure to maxPressure, a
        /// range that depends on the capture point.
        /// </summary>
        private decimal originalPressure;
        private decimal tunedPressure;
        private decimal maxPressure;
        private decimal minPressure;
        private PressureCaptureScope captureScope;
        private CbxEventType tuneEventType;
        private CbRemote.PressureChangeHeaderTextType headerTextType;

        protected override string? Entry()
        {
            if( Args == null )
            {
                throw new ArgumentNullException( nameof( Args ) );
            }

            CapturePressureStateArgs args = ( CapturePressureStateArgs )Args;

            // PressureCaptureScope is used for mapping between state args and state variables.
            // One view can capture dual node-/member-view.
            // Only one capture mode should be captured for each state invocation.
            switch( args.CaptureType )
            {
                case CaptureType.Start:
                    captureScope = ( PressureCaptureScope )CbParameters.GetInstance().PRESS_START_DETECTION.Value;
                    tuneEventType = CbxEventType.ManualTunePressureStart;
                    headerTextType = CbRemote.PressureChangeHeaderTextType.StartCapture;
                    break;
                case CaptureType.End:
                    captureScope = (PressureCaptureScope)CbParameters.GetInstance().PRESS_END_DETECTION.Value;
                    tuneEventType = CbxEventType.ManualTunePressureEnd;
                    headerTextType = CbRemote.PressureChangeHeaderTextType.EndCapture;
                    break;
            }

            // A scope that differs from the configured one means this invocation is not the one to
            // capture, so it completes without touching the troop.
            if( captureScope != args.CaptureScope )
            {
                return "Completed";
            }

            if( ExistsVar( "troop" ) )
            {
                troop = GetVar<Troop>( "troop" );
            }
            if( troop == null )
            {
                throw new ArgumentNullException( "troop was not injected for the capturepressure-view!" );
            }
            if( troop.MemberCount == 0 )
            {
                throw new ArgumentException( "troop with no member was injected for the capturepressure-view!" );
            }

            if( ExistsVar( "troopMember" ) )
            {
                troopMember = GetVar<TroopMember>( "troopMember" );
            }

            // Create clone for tuning without the impact on the original object.
            // When clicking "OK" tune values will be set to the original objects.
            clonedTroop = ( Troop )troop.Clone();
            // In member scope a troop member must have been injected; the matching member of the
            // clone receives the temporary tuning.
            if( captureScope == PressureCaptureScope.Member )
            {
                clonedTroopMember = clonedTroop.GetMember( troopMember!.Number );
            }

            // Both values start at the current remaining pressure of whichever object is in scope.
            tunedPressure = originalPressure = captureScope == PressureCaptureScope.Member ? troopMember!.RemainingPressure : troop.RemainingPressure;
            switch( args.CaptureType )
            {
                case CaptureType.Start:
                    // Example for start: selected pressure 300, low tuning 10 and high tuning 5
                    // give a range of 300*90/100 = 270 to 300*105/100 = 315.
                    minPressure = troop.SelectedPressure * ( 100 - CbParameters.GetInstance().PRESS_LO_TUNING.Value ) / 100;
                    maxPressure = troop.SelectedPressure * ( 100 + CbParameters.GetInstance().PRESS_HI_TUNING.Value ) / 100;
                    break;
                case CaptureType.End:
                    // At the end of a capture, the value may range from the selected reserve
                    // pressure up to the selected pressure.
                    minPressure = troop.SelectedPressureReserve;
                    maxPressure = troop.SelectedPressure;
                    break;
            }

            stopwatch.Restart();
            newView = true;

            return base.Entry();
        }

        protected override string? Do()
        {
            if( newView )
            {
                newView = false;

                // clone object updates tune-factors
                clonedTroop!.Operate( DateTimeOffset.Now );

                // The header names the real troop and, in member scope, the member, while the
                // pressure view is drawn from the clone.
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_MainStatus, CbRemote.UiMainStatus.Header_Register_Troop, troop!.Number, captureScope == PressureCaptureScope.Member ? troopMember!.Name : null );
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.PressureChange, clonedTroop, clonedTroopMember!, CbParameters.GetInstance().PRESSURE_UNIT.Value, headerTextType );
            }

            if( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();

                // A value off the step grid is first rounded up to the next multiple, then one
                // step is added. Example: step 5, value 12 is rounded to 15, then becomes 20, and
                // is capped at maxPressure.
                if( tunedPressure % CbParameters.GetInstance().PRESS_CHANGE_STEP.Value != 0 )
                {
                    tunedPressure = Math.Ceiling( tunedPressure / CbParameters.GetInstance().PRESS_CHANGE_STEP.Value );
                    tunedPressure *= CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;
                }

                tunedPressure += CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;

                if( tunedPressure > maxPressure )
                {
                    tunedPressure = maxPressure;
                }

                if( captureScope == PressureCaptureScope.Member )
                {
                    // Only the clone is tuned here, with the generic manual event type; the
                    // original stays untouched until OK.
                    clonedTroopMember!.Tune( tunedPressure, CbxEventType.ManualTunePressure );
                }
                else
                {
                    clonedTroop!.Tune( tunedPressure, CbxEventType.ManualTunePressure );
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();

                // Uses the same rounding up as the up key before one step is taken off. Example:
                // step 5, value 12 is rounded to 15, then becomes 10, and is raised to minPressure
                // if it falls below it.
                if( tunedPressure % CbParameters.GetInstance().PRESS_CHANGE_STEP.Value != 0 )
                {
                    tunedPressure = Math.Ceiling( tunedPressure / CbParameters.GetInstance().PRESS_CHANGE_STEP.Value );
                    tunedPressure *= CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;
                }

                tunedPressure -= CbParameters.GetInstance().PRESS_CHANGE_STEP.Value;

                if( tunedPressure < minPressure )
                {
                    tunedPressure = minPressure;
                }

                if( captureScope == PressureCaptureScope.Member )
                {
                    clonedTroopMember!.Tune( tunedPressure, CbxEventType.ManualTunePressure );
                }
                else
                { 
                    clonedTroop!.Tune( tunedPressure, CbxEventType.ManualTunePressure );
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                // OK applies the last tuned value to the original object, using the start- or
                // end-specific event type chosen on entry.
                if( captureScope == PressureCaptureScope.Member )
                {
                    troopMember!.Tune( tunedPressure, tuneEventType );
                }
                else
                {
                    troop!.Tune( tunedPressure, tuneEventType );
                }

                return "Completed";
            }

            if( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                // Cancel leaves the original untouched; the clone is replaced on the next entry.
                return "Canceled";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            stopwatch.Reset();

            base.Exit();
        }
    }
}
