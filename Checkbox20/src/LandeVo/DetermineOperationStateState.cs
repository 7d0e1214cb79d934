using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;
using System;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for determining whether an operation has to be started for the opening troop
    /// </summary>
    internal class DetermineOperationStateState : State
    {
        #region Internal/Private State Methods

        /// <summary>
        /// SelectedOperation is required here; it is injected by the member list on OK and
        /// destroyed when the finish state exits.
        /// </summary>
        protected override string Entry()
        {
            if (!ExistsVar("SelectedOperation"))
                throw new ArgumentNullException("Selected operation was not injected to finishing troop state!");

            // Only the Operation entry needs the running operation started; the troop is passed on
            // as "troop" for that path.
            if (GetVar<TroopRegisterMenuEntries>("SelectedOperation") == TroopRegisterMenuEntries.Operation)
            {
                InjectVar("troop", OperationContext.Instance.OpeningTroop);
                return "OperationHasToBeStarted";
            }

            return "NoOperationHasToBeStarted";
        }

        #endregion Internal Methods
    }
}
