/*
 * Chooses the air tank (pressure, reserve and volume) for the opening troop and stores it as
 * LastSelectedAirTank. Entry finishes immediately when a tank is already stored, or when the troop
 * is in percent mode (100 with RES_PERCENT reserve). It also finishes when the duty time's preset
 * bottle type is 1 or 2. Only for other preset values does Do show a two-line bottle selection.
 * Entry reads LastSelectedDutyTimeId, so the duty time must be chosen first.
 */
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using CbRemote;
using EM.LandeVo;
using Syvetra.Tools;
using DutyTimeId = Checkbox20.Engine.DutyTimeId;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for selecting an air cylinder and pressure value for new troops
    /// </summary>
    internal class RegisterTroopSelectPressureState : State
    {
        #region Internal State Overrides
        /// <summary>
        /// 0 selects PRESS_AIR_BOTTLE_1 and 1 selects PRESS_AIR_BOTTLE_2. The field keeps its value
        /// across entries.
        /// </summary>
        private int selectedPressureIdx = 0;
        private bool newView = true;
        /// <summary>
        /// Every tank created in this state uses this fixed volume of 10.
        /// </summary>
        private decimal volume = new decimal(10);
        /// <summary>
        /// Computed in Entry and reused by Do when the user picks a bottle.
        /// </summary>
        private decimal reserve;

        protected override string Entry()
        {
            if (OperationContext.Instance.LastSelectedAirTank != null)
            {
                //last selected air tank object not empty, return completed
                return "Completed";
            }

            if (OperationContext.Instance.OpeningTroop.IsInPercentMode)
            {
                OperationContext.Instance.LastSelectedAirTank = new AirTank(new decimal(100), (decimal)((NumericPar<short>)CbParameters.GetInstance().RES_PERCENT).Value, volume);
                return "Completed";
            }
            else
            {
                if (CbParameters.IsDrawbackEnabled((int)OperationContext.Instance.LastSelectedDutyTimeId))
                {
                    // Takes the larger of the two values. For example, RESERVE_PRESSURE 50 and
                    // SAFE_RESERVE_PRESSURE 60 give 60, while 70 and 60 give 70.
                    reserve = ((NumericPar<short>)CbParameters.GetInstance().RESERVE_PRESSURE).Value < ((NumericPar<short>)CbParameters.GetInstance().SAFE_RESERVE_PRESSURE).Value ? ((NumericPar<short>)CbParameters.GetInstance().SAFE_RESERVE_PRESSURE).Value : ((NumericPar<short>)CbParameters.GetInstance().RESERVE_PRESSURE).Value;
                }
                else
                {
                    reserve = ((NumericPar<short>)CbParameters.GetInstance().RESERVE_PRESSURE).Value;
                }

                var preSelectedTankType = 0;
                // Any other duty-time id, including Undefined, leaves the preset at 0, which leads
                // to the manual selection.
                switch (OperationContext.Instance.LastSelectedDutyTimeId)
                {
                    case DutyTimeId.TypeI:
                        preSelectedTankType = ((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_TYP_1).Value;
                        break;
                    case DutyTimeId.TypeII:
                        preSelectedTankType = ((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_TYP_2).Value;
                        break;
                    case DutyTimeId.TypeIII:
                        preSelectedTankType = ((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_TYP_3).Value;
                        break;
                    case DutyTimeId.TypeIV:
                        preSelectedTankType = ((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_TYP_4).Value;
                        break;
                }

                switch (preSelectedTankType)
                {
                    case 1:
                        OperationContext.Instance.LastSelectedAirTank = new AirTank(((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_1).Value, reserve, volume);
                        return "Completed";
                    case 2:
                        OperationContext.Instance.LastSelectedAirTank = new AirTank(((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_2).Value, reserve, volume);
                        return "Completed";
                    default:
                        // The view flag is set only on this path, so the selection view is drawn
                        // on the first Do call.
                        newView = true;
                        break;
                }
            }


            return base.Entry();
        }

        protected override string Do()
        {
            if (newView)
            {
                newView = false;
                UI.Instance.SendRequest(UiReq.Set_View, UiViewId.AirCylinderSelect, selectedPressureIdx);
            }

            if (GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
            {
                // Only two lines exist, so up and down simply toggle between 0 and 1.
                if (--selectedPressureIdx < 0)
                {
                    selectedPressureIdx = 1;
                }

                newView = true;
            }
            else if (GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
            {
                if (++selectedPressureIdx > 1)
                {
                    selectedPressureIdx = 0;
                }

                newView = true;
            }
            else if (GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
            {
                // OK always completes. An index outside 0 and 1 would complete without storing a
                // tank, but the wraparound keeps it in range.
                switch (selectedPressureIdx)
                {
                    case 0:
                        OperationContext.Instance.LastSelectedAirTank = new AirTank(((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_1).Value, reserve, volume);
                        break;
                    case 1:
                        OperationContext.Instance.LastSelectedAirTank = new AirTank(((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_2).Value, reserve, volume);
                        break;
                }
                return "Completed";
            }
            else if (GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                return "Canceled";
            }
            else if (GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed)
            {
                // A transponder read before a bottle is chosen only plays a prompt and routes to a
                // notification state.
                DeviceControl.PlaySpeechSequence(SpeechCommand.RegisterTroopDataDialogPressureRequired);
                return "NotifySelectPressureFirst";
            }

            return base.Do();
        }

        #endregion
    }
}
