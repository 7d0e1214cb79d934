/*
 * Decides whether the duty-time selection dialog is needed. It skips the dialog when the opening
 * troop already has a duty time, and takes shortcuts when zero or one duty time is configured.
 * Otherwise it enters the inner selection states and maps their end states in Do.
 */
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;
using System;
using System.Linq;
using DutyTimeId = Checkbox20.Engine.DutyTimeId;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for selecting a duty time for new troops
    /// </summary>
    internal class RegisterTroopSelectDutyTimeState : State
    {
        #region Internal State Overrides

        protected override string Entry()
        {
            // LastSelectedDutyTimeId and LastSelectedDutyTime are left as they are in this case.
            if (OperationContext.Instance.OpeningTroop.SelectedDutyTimeId != DutyTimeId.Undefined)
            {
                //the opening troop is already initialized with a duty time
                return "Completed";
            }

            var availableDutyTimeValues = CbParameters.GetInstance().GetAvailableDutyTimes();

            if (availableDutyTimeValues.Count == 0)
            {
                return "NotifyNoDutyTimesConfigured";
            }
            else if (availableDutyTimeValues.Count == 1)
            {
                // With a single duty time and a selection already stored, the state returns
                // "Canceled" instead of re-applying it.
                if (OperationContext.Instance.LastSelectedDutyTimeId != DutyTimeId.Undefined)
                {
                    return "Canceled";
                }

                // The only configured entry is taken automatically; its value is minutes, as in
                // the selection dialog.
                OperationContext.Instance.LastSelectedDutyTimeId = (DutyTimeId)availableDutyTimeValues.First().Key;
                OperationContext.Instance.LastSelectedDutyTime = TimeSpan.FromMinutes(availableDutyTimeValues.First().Value);
                return "Completed";
            }

            return base.Entry();
        }

        protected override string Do()
        {
            if (CurrentInnerState.Name == "DutyTimeSelectionCompleted")
            {
                return "Completed";
            }
            else if (CurrentInnerState.Name == "DutyTimeSelectionCanceled")
            {
                return "Canceled";
            }

            return base.Do();
        }

        #endregion
    }
}
