/*
 * Reads the menu choice an earlier state injected as "SelectedOperation" and starts the opening
 * troop in operation or standby mode to match. It then hands the troop to the operation context to
 * finish its registration and returns "Completed". The variable is destroyed on exit, so it has to
 * be injected again before every entry.
 */
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;
using System;
using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for starting the opening troop in the selected mode and finishing its registration
    /// </summary>
    internal class FinishTroopState : State
    {
        #region Internal State Overrides

        protected override string Entry()
        {
            var troopRegisterMenuEntries = TroopRegisterMenuEntries.None;
            // A missing choice throws instead of falling back to None.
            if (!ExistsVar("SelectedOperation"))
                throw new ArgumentNullException("Selected operation was not injected to check-to-operation-state!");

            troopRegisterMenuEntries = GetVar<TroopRegisterMenuEntries>("SelectedOperation");
            // Choices other than the three handled cases leave the troop unstarted, but it is
            // still finished below.
            switch (troopRegisterMenuEntries)
            {
                case TroopRegisterMenuEntries.Operation:
                    OperationContext.Instance.OpeningTroop.StartOperation();
                    break;
                case TroopRegisterMenuEntries.Standby:
                    OperationContext.Instance.OpeningTroop.StartInStandby();
                    break;
                // The safety flag is set before the standby start, so the troop enters standby
                // already marked as a safety troop.
                case TroopRegisterMenuEntries.Safety:
                    OperationContext.Instance.OpeningTroop.IsSafetyTroop = true;
                    OperationContext.Instance.OpeningTroop.StartInStandby();
                    break;
            }

            OperationContext.Instance.FinishOpeningTroop();

            // Blinks only when the parameter is exactly 1, not for any other non-zero value.
            if (((NumericPar<short>)CbParameters.GetInstance().SuccessBlinkEnable).Value == 1)
            {
                DeviceControl.BlinkGreenLed(200, 2);
            }

            return "Completed";
        }

        protected override void Exit()
        {
            // Clearing the choice keeps a stale selection from reaching a later entry.
            DestroyVar("SelectedOperation");
            base.Exit();
        }

        #endregion
    }
}
