/*
 * Keeps the operation's troops and an ordered log of actions, and drives both from the same action
 * records. Each public troop operation changes the engine state and then records a
 * TroopActionEventArgs through OnActionOccurred, which appends it to the log and raises
 * ActionOccurred; actions raised by the troops themselves are forwarded the same way. AddAction
 * and AddActions append stored actions and replay them through OperateActions, which calls those
 * same operations while isReplaying keeps them from being logged twice. A troop is built in order:
 * CreateNewTroop opens it, CreateNewTroopMember adds members, FinishOpeningTroop moves it into
 * troops and CleanOpeningTroop frees the opening slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Syvetra.Tools;
using Checkbox20_CommonTypes;

namespace Checkbox20.Engine
{
    /// <summary>
    /// contains date- and operation-parameters
    /// contains actions as key-value list to serialize it
    /// contains troops as list
    /// processes all actions like creating troops, creating troop-members,... to handle this to troop and their members
    /// processes operation-data using timestamps
    /// </summary>
    public class CbxEngine
    {
        /// <summary>
        /// Not readonly because ReloadOperationParameter replaces it; each troop and member is
        /// handed the value current when it is created.
        /// </summary>
        private OperationParameter parameter;
        // contains all actions
        private readonly CbxActions actions = new();
        // list of troops in operation
        private readonly List<Troop> troops = [];

        // index of the action to handle next (only used if actions are processed)
        private int actionsIdx = 0;
        // the troop to open
        private Troop? openingTroop = null;
        // flag if stored actions are being replayed
        private bool isReplaying = false;

        #region ---> public properties ---

        // the counter for actions
        public int ActionsCount { get { return actions.Count; } }
        // flag if anything is in operation
        public bool IsOperationActive { get { return troops.Any(); } }
        // get the opening troop
        public Troop? OpeningTroop { get { return openingTroop; } }
        // get all troops as list
        public List<Troop> Troops { get { return troops; } }
        // flag if any alarm is active in any troop
        public bool IsAnyAlarmActive { get { return troops.Any(t => t.AlarmLevel != null); } }
        // operation parameter
        public OperationParameter Parameter { get { return parameter; } }
        #endregion

        public CbxEngine(OperationParameter parameter)
        {
            this.parameter = parameter;
        }

        #region ---> Event to call to publish action ---
        /// <summary>
        /// Subscribers receive every new action, whether from an engine operation or forwarded from
        /// a troop, after it has been appended to the log.
        /// </summary>
        public event EventHandler<TroopActionEventArgs>? ActionOccurred;
        // raise event (get timestamp inside)
        private void OnActionOccurred(TroopActionEventArgs e)
        {
            // only call / add action if an event is there..
            if (ActionOccurred != null)
            {
                // During replay the action already sits in the log at actionsIdx, so it is neither
                // appended again nor published again.
                if (isReplaying)
                {
                    return;
                }
                // Appending before raising means a handler reading ActionsCount or calling
                // GetActions already sees this action.
                actions.Add(e);
                ActionOccurred(this, e);
            }
        }
        // raise event (get timestamp from parameter)
        private void OnActionOccurred(DateTimeOffset timeStamp, int troopNumber, CbxEventType eventType, TTKeyValueStr? args = null)
        {
            // only call / add action if an event is there..
            if (ActionOccurred != null)
            {
                // The record is built only when a subscriber exists; with none attached, engine
                // operations change state but leave nothing in the log.
                var e = new TroopActionEventArgs(timeStamp, troopNumber, eventType, args);
                OnActionOccurred(e);
            }
        }
        // use (= pass to) any action running on any troop
        private void Troop_ActionOccurred(object? sender, TroopActionEventArgs e)
        {
            // Attached to each troop as it is opened, so actions a troop raises itself land in the
            // same log as the engine's own.
            OnActionOccurred(e);
        }
        #endregion

        #region ---> private ActionMethods ---
        /// <summary>
        /// Replays log entries from actionsIdx to the end and leaves actionsIdx at Count, so a
        /// later call handles only entries added since. Each entry is mapped back to the engine or
        /// troop call that produced it, and troop calls are followed by Operate at the entry's
        /// timestamp so time-driven state advances to the moment the action happened. An exception
        /// from a parse or an operation stops the loop with actionsIdx still on the failing entry.
        /// </summary>
        private void OperateActions()
        {
            // start at actionsInd (1 after last action at last)
            for (; actionsIdx < actions.Count; actionsIdx++)
            {
                // operate any action with date/time given
                TroopActionEventArgs action = actions[actionsIdx];
                if (action != null)
                {
                    // Troop actions are matched by number; an entry whose troop is not in troops
                    // yet, such as one recorded before FinishOpeningTroop, falls back to
                    // openingTroop, and if that is null the troop calls below are skipped.
                    Troop? troop = troops.FirstOrDefault(t => t.Number == action.TroopNumber);
                    if (troop == null)
                    {
                        // "compatibility" with old diving-controllers
                        // if not found any troop: use Opening troop
                        troop = openingTroop;
                    }

                    // Arguments come back as strings from the serialized form, hence the int.Parse
                    // and decimal.Parse calls; a missing argument reaches int.Parse or
                    // decimal.Parse as null and throws, ending the replay.
                    switch (action.EventType)
                    {
                        // Replaying a creation goes through CreateNewTroop, so it throws if
                        // another troop still occupies the opening slot at that point in the log.
                        case CbxEventType.TroopCreate:
                            // parameters: troopNumber | softwareVersion
                            CreateNewTroop(action.TimeStamp, int.Parse((string)action?.Args?["troopNumber"]));
                            break;
                        // Rebuilds the member from the five values CreateNewTroopMember stored:
                        // duty time parsed as an integer count of minutes, the duty-time id from
                        // its integer, transponder and air tank from their own key-value strings.
                        case CbxEventType.TroopMemberOpen:
                            // parameters: memberNumber | transponder | selectedDutyTime | selectedDutyTimeId | selectedAirTank
                            CreateNewTroopMember(action.TimeStamp, int.Parse((string)action?.Args?["memberNumber"]), Transponder.FromKeyValueStr((string)action?.Args?["transponder"]), TimeSpan.FromMinutes(int.Parse((string)action?.Args?["selectedDutyTime"])), (DutyTimeId)int.Parse((string)action?.Args?["selectedDutyTimeId"]), AirTank.FromKeyValueStr((string)action?.Args?["selectedAirTank"]));
                            break;
                        case CbxEventType.TroopMemberClose:
                            // parameters: memberNumber
                            DestroyTroopMember(action.TimeStamp, int.Parse((string)action?.Args?["memberNumber"]));
                            break;
                        case CbxEventType.TroopCreateCleanOpen:
                            // parameters: revertChanges
                            CleanOpeningTroop(action.TimeStamp, (int)action?.Args?["revertChanges"] == 1 ? true : false);
                            break;
                        // Adds the opening troop to troops; from then on its actions are found by
                        // number rather than through the openingTroop fallback.
                        case CbxEventType.TroopCreateFinishClose:
                            FinishOpeningTroop(action.TimeStamp);
                            break;
                        // Throws if the numbered troop is not in troops at this point of the log.
                        case CbxEventType.TroopDestroy:
                            DestroyTroop(action.TimeStamp, int.Parse((string)action?.Args?["troopNumber"]));
                            break;

                            // ... actions running on a troop
                        case CbxEventType.StartOperation1:
                        case CbxEventType.StartOperation2:
                            // Troop-state actions call the matching Troop method first and then
                            // Operate at the entry's timestamp; if no troop was resolved, both
                            // calls are skipped.
                            troop?.StartOperation();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.StopOperation1:
                        case CbxEventType.StopOperation2:
                            troop?.StopOperation();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.ReachedOperationTarget:
                            troop?.MarkOperationTargetReached();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.StartDrawback:
                            troop?.StartDrawback(DrawbackReason.None);
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.Alarm:
                        case CbxEventType.StopDrawback:
                            // A replayed alarm or StopDrawback only advances time (which raises the
                            // alarm again, so that a later AlarmConfirm finds it).
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.AlarmConfirm:
                            troop?.ConfirmAlarm();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.TroopSafetyFlagSet:
                            // The flag is set only on a resolved troop; Operate still follows so
                            // time advances as for the other troop actions.
                            if (troop != null)
                            {
                                // parameters: isSafetyTroop
                                troop.IsSafetyTroop = (int)action?.Args?["isSafetyTroop"] == 1;
                            }
                            if (action != null)
                            {
                                troop?.Operate(action.TimeStamp);
                            }
                            break;
                        case CbxEventType.InstantPressureTune:
                        case CbxEventType.ResetTimerTune:
                        case CbxEventType.ResetPressureTune:
                            // parameters: MNR (or: memberNumber) | PRESSURE
                            var memberNumber = int.Parse((string)action?.Args?["MNR"]);
                            var member = troop?.GetMember(memberNumber);
                            member?.Tune(decimal.Parse((string)action?.Args?["PRESSURE"]), CbxEventType.InstantPressureTune);
                            if (action != null)
                            {
                                troop?.Operate(action.TimeStamp);
                            }
                            break;
                        case CbxEventType.FinishOperation:
                            troop?.FinishOperation();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.CancelOperation:
                            troop?.CancelOperation();
                            troop?.Operate(action.TimeStamp);
                            break;
                        // SignOut is replayed as a troop action only; removal from troops happens
                        // through a TroopDestroy entry.
                        case CbxEventType.SignOut:
                            troop?.SignOut();
                            troop?.Operate(action.TimeStamp);
                            break;
                        case CbxEventType.BatteryLow:
                            troop?.LogBatteryWarning();
                            troop?.Operate(action.TimeStamp);
                            break;
                    }
                }
            }
        }
        #endregion

        #region ---> public functions ---
        /// <summary>
        /// Only troops and members created after this call receive the new parameter.
        /// </summary>
        public void ReloadOperationParameter(OperationParameter parameter)
        {
            this.parameter = parameter;
        }
        /// <summary>
        /// Passes startIndex through, so a caller can persist the log incrementally by passing the
        /// ActionsCount it last saved.
        /// </summary>
        public string GetActions(int startIndex = 0)
        {
            return actions.GetActions(startIndex);
        }
        /// <summary>
        /// Returns the log from the last BasicStartup entry of troop number 1 to the end as a new
        /// list, or null when the log holds no such entry.
        /// </summary>
        public IEnumerable<TroopActionEventArgs>? GetCurrentOperationActions()
        {
            var startupAction = actions.LastOrDefault(a => a.EventType == CbxEventType.BasicStartup && a.TroopNumber == 1);
            if (startupAction != null)
            {
                var startIndex = actions.IndexOf(startupAction);
                return actions.Slice(startIndex, actions.Count - startIndex);
            }
            return null;
        }
        /// <summary>
        /// Stored actions are appended first and then replayed from actionsIdx; the finally resets
        /// isReplaying even when a replayed entry throws, so live operations are logged again
        /// afterwards.
        /// </summary>
        public void AddActions(string rawKvStr)
        {
            actions.AddActions(rawKvStr);
            isReplaying = true;
            try
            {
                OperateActions();
            }
            finally
            {
                isReplaying = false;
            }
        }
        /// <summary>
        /// Replays not only this action but every log entry from actionsIdx onward.
        /// </summary>
        public void AddAction(TroopActionEventArgs action)
        {
            actions.AddAction(action);
            isReplaying = true;
            try
            {
                OperateActions();
            }
            finally
            {
                isReplaying = false;
            }
        }
        /// <summary>
        /// Advances only troops already moved into troops by FinishOpeningTroop; a troop still in
        /// the opening slot and not yet finished is not operated.
        /// </summary>
        public void Operate(DateTimeOffset actTime)
        {
            foreach (var troop in troops)
            {
                troop.Operate(actTime);
            }
        }
        #endregion

        /// <summary>
        /// call if any transponder added to any troop
        /// </summary>
        public bool IsTroopMemberRegistered(Transponder transponder)
        {
            // Checks finished troops only; members of a troop that has not reached
            // FinishOpeningTroop are not found here.
            return troops.Any(t => t.ContainsMemberOfTransponder(transponder));
        }
        public Troop? GetTroopContainingTransponder(Transponder transponder)
        {
            // SingleOrDefault throws if more than one troop reports the transponder, so a
            // transponder is expected in at most one troop.
            return troops.SingleOrDefault(t => t.ContainsMemberOfTransponder(transponder));
        }

        #region ---> functions to target Troop action events ---

        /// <summary>
        /// get function to call on receive troop create event from troop creation thread
        /// </summary>
        public void CreateNewTroop(DateTimeOffset timeStamp, int troopNumber)
        {
            // Only one troop can be open at a time; after FinishOpeningTroop the slot stays
            // occupied until CleanOpeningTroop clears it.
            if (openingTroop != null)
            {
                throw new InvalidOperationException("There is another troop already open!");
            }
            openingTroop = new(troopNumber, string.Empty, parameter);

            // Subscribed before any member is added, so actions the troop raises while being
            // opened are forwarded and logged.
            openingTroop.ActionOccurred += Troop_ActionOccurred;
            // '|' and '~' are the separators TroopActionEventArgs uses when it parses Args back,
            // so every argument string built here must use them.
            TTKeyValueStr args = new('|', '~');
            args.Add("troopNumber", troopNumber.ToString());
            args.Add("version", Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty);
            OnActionOccurred(timeStamp, troopNumber, CbxEventType.TroopCreate, args);
        }
        /// <summary>
        /// get function to call on receive troop member add event from troop creation thread
        /// </summary>
        public TroopMember CreateNewTroopMember(DateTimeOffset timeStamp, int memberNumber, Transponder transponder, TimeSpan selectedDutyTime, DutyTimeId selectedDutyTimeId, AirTank selectedAirTank)
        {
            // Members join whatever troop is in the opening slot; once CleanOpeningTroop has
            // cleared it, this throws.
            if (openingTroop == null)
            {
                throw new InvalidOperationException("There is no troop open to add toop member!");
            }

            // The member is added before the action is logged, so if AddMember throws nothing is
            // recorded.
            TroopMember member = new(memberNumber, transponder, selectedDutyTime, selectedDutyTimeId, selectedAirTank, parameter);
            openingTroop.AddMember(member);

            TTKeyValueStr args = new('|', '~');
            args.Add("memberNumber", memberNumber.ToString());
            args.Add("transponder", transponder.ToKeyValueStr());
            args.Add("selectedDutyTime", selectedDutyTime.TotalMinutes.ToString());
            args.Add("selectedDutyTimeId", ((int)selectedDutyTimeId).ToString());
            args.Add("selectedAirTank", selectedAirTank.ToKeyValueStr());
            OnActionOccurred(timeStamp, openingTroop.Number, CbxEventType.TroopMemberOpen, args);

            return member;
        }
        /// <summary>
        /// Does nothing when no troop is open or the number is not a member of it, and logs only
        /// when a member was actually removed.
        /// </summary>
        public void DestroyTroopMember(DateTimeOffset timeStamp, int memberNumber)
        {
            if (openingTroop != null)
            {
                TroopMember? member = openingTroop.Member.FirstOrDefault(m => m.Number == memberNumber);
                if (member != null)
                {
                    openingTroop.RemoveMember(member);
                    TTKeyValueStr args = new('|', '~');
                    args.Add("memberNumber", memberNumber.ToString());
                    OnActionOccurred(timeStamp, openingTroop.Number, CbxEventType.TroopMemberClose, args);
                }
            }
        }
        /// <summary>
        /// clears opening troop from uncompleted actions
        /// </summary>
        public void CleanOpeningTroop(DateTimeOffset timeStamp, bool revertChanges)
        {
            // Frees the opening slot so CreateNewTroop can open another troop. The troop is not
            // removed from troops: a finished troop stays in the operation, and an unfinished one
            // is no longer referenced by the engine.
            if (openingTroop != null)
            {
                var troopNumber = openingTroop.Number;
                // Reverting also detaches the event handler, so the released troop's later actions
                // are no longer forwarded or logged.
                if (revertChanges)
                {
                    openingTroop.ActionOccurred -= Troop_ActionOccurred;
                }
                openingTroop = null;
                TTKeyValueStr args = new('|', '~');
                args.Add("revertChanges", revertChanges ? 1 : 0);
                OnActionOccurred(timeStamp, troopNumber, CbxEventType.TroopCreateCleanOpen, args);
            }
        }

        /// <summary>
        /// Throws when no troop is open; a second call for the same troop adds and logs nothing
        /// because of the Contains check.
        /// </summary>
        public void FinishOpeningTroop(DateTimeOffset timeStamp)
        {
            if (openingTroop == null)
            {
                throw new InvalidOperationException("opening troop is null on finishing it!");
            }
            if (!troops.Contains(openingTroop))
            {
                troops.Add(openingTroop);
                OnActionOccurred(timeStamp, openingTroop.Number, CbxEventType.TroopCreateFinishClose);
            }
        }

        /// <summary>
        /// Throws when the number is not in troops. The troop is signed out and operated at the
        /// current clock time rather than timeStamp, then detached and removed before the
        /// destruction is logged with timeStamp.
        /// </summary>
        public void DestroyTroop(DateTimeOffset timeStamp, int troopNumber)
        {
            var troop = troops.FirstOrDefault(t => t.Number == troopNumber) ?? throw new InvalidOperationException($"troop nr {troopNumber} was not found in troops for removal!");

            troop.SignOut();
            troop.Operate(DateTimeOffset.Now);
            // Detaching after SignOut and Operate lets actions the troop raises during sign-out
            // still reach the log.
            troop.ActionOccurred -= Troop_ActionOccurred;
            troops.Remove(troop);

            TTKeyValueStr args = new('|', '~');
            args.Add("troopNumber", troopNumber.ToString());
            OnActionOccurred(timeStamp,troopNumber, CbxEventType.TroopDestroy, args);
        }
        #endregion

        // add custom attributes to the actions/protocol
        public void AddAttribute(DateTimeOffset timeStamp, int troopNumber, TTKeyValueStr args)
        {
            // Logs a free-form entry; OperateActions has no case for AddAttribute, so replaying it
            // changes no state.
            OnActionOccurred(timeStamp, troopNumber, CbxEventType.AddAttribute, args);
        }
    }
}
