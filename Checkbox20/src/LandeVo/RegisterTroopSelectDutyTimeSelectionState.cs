/*
 * Lets the user pick one of the configured duty times. The dictionary maps duty-time ids to
 * minutes, and the cursor walks it with up/down wraparound. OK writes both the id and the duration
 * to OperationContext, sends types II to IV to notification states and any other id to
 * "Completed". The cursor is kept in a field across entries and is reset to 0 only when it no
 * longer fits the list.
 */
using Checkbox20.Engine;
using CbRemote;
using System;
using System.Linq;
using EM.LandeVo;
using Checkbox20_CommonTypes;
using DutyTimeId = Checkbox20.Engine.DutyTimeId;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// State within main statemachine, responsible for selecting a duty time for new troops
    /// </summary>
    internal class RegisterTroopSelectDutyTimeSelectionState : State
    {
        #region Internal State Overrides

        /// <summary>
        /// Index into the dictionary's enumeration order. It stays valid because a Dictionary's
        /// Keys and Values enumerate in matching order.
        /// </summary>
        private int selectedDutyTimeIdx;
        private int maxSelectedDutyTimeIdx;
        private bool newView = true;
        /// <summary>
        /// Reloaded on every entry so parameter changes show up in the list.
        /// </summary>
        System.Collections.Generic.Dictionary<int, int> availableDutyTimes;

        protected override string Entry()
        {
            newView = true;
            availableDutyTimes = CbParameters.GetInstance().GetAvailableDutyTimes();
            maxSelectedDutyTimeIdx = availableDutyTimes.Count - 1;

            // Example: cursor 3 from an earlier visit but only 2 entries now (max index 1) gives
            // 0.
            if (selectedDutyTimeIdx > maxSelectedDutyTimeIdx)
            {
                selectedDutyTimeIdx = 0;
            }

            return base.Entry();
        }

        protected override string Do()
        {
            if (newView)
            {
                newView = false;
                // The whole dictionary is sent so the view can list every id with its minutes.
                UI.Instance.SendRequest(UiReq.Set_View, UiViewId.DutyTimeSelect, selectedDutyTimeIdx, availableDutyTimes);
            }

            if (GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
            {
                if (--selectedDutyTimeIdx < 0)
                {
                    selectedDutyTimeIdx = maxSelectedDutyTimeIdx;
                }

                newView = true;
            }
            else if (GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
            {
                if (++selectedDutyTimeIdx > maxSelectedDutyTimeIdx)
                {
                    selectedDutyTimeIdx = 0;
                }

                newView = true;
            }
            else if (GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
            {
                // Example: cursor 1 takes the second key and its value; a value of 30 becomes a
                // 30-minute duty time.
                OperationContext.Instance.LastSelectedDutyTimeId = (DutyTimeId)availableDutyTimes.Keys.ToArray()[selectedDutyTimeIdx];
                OperationContext.Instance.LastSelectedDutyTime = TimeSpan.FromMinutes(availableDutyTimes.Values.ToArray()[selectedDutyTimeIdx]);
                switch (OperationContext.Instance.LastSelectedDutyTimeId)
                {
                    case DutyTimeId.TypeII:
                        return "NotifyLongTermDutyTime";
                    case DutyTimeId.TypeIII:
                        return "NotifyABCDutyTime";
                    case DutyTimeId.TypeIV:
                        return "NotifySpecialDutyTime";
                    default:
                        return "Completed";
                }
            }
            else if (GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
            {
                return "Canceled";
            }
            else if (GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed)
            {
                // Pressing the transponder key before choosing a duty time only plays a prompt and
                // routes to a notification state.
                DeviceControl.PlaySpeechSequence(SpeechCommand.RegisterTroopDataDialogDutyTimeRequired);
                return "NotifySelectDutyTimeFirst";
            }

            return base.Do();
        }

        #endregion
    }
}
