/*
 * Tracks one troop member's remaining duty time, pressure and percentage during an operation, and
 * raises level alarms as the pressure above reserve runs down. The public command methods only
 * queue work under syncRoot. Operate(actTime) must be called periodically: it first advances the
 * calculator-derived values while in operation, then applies the queued commands in order, using
 * actTime as their timestamp. Tune values travel in a second queue, paired one-for-one with Tune
 * commands, and each applied tune raises ActionOccurred with a key/value string. Drawback and
 * target-reached figures are derived from the tank's pressure above reserve.
 */
using System;
using System.Collections.Generic;
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20.Engine
{
    /// <summary>
    /// ICloneable goes through the copy constructor, so a clone starts out not in operation, with
    /// empty command queues and the source's pressure queued as a tune.
    /// </summary>
    public class TroopMember : ICloneable
    {
        #region ~=ÜVariableneklärungÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        /// <summary>
        /// Work requested by the public methods and carried out by Operate in queue order; none of
        /// the public methods enqueue None, and Operate ignores it.
        /// </summary>
        protected enum Commands
        {
            None,
            StartOperation,
            MarkOperationTargetReached,
            StartDrawback,
            StopOperation,
            Tune
        }

        /// <summary>
        /// Guards both queues and the calculator-derived values; Operate, GetActualAlarm,
        /// ConfirmAlarm and every queueing method take it.
        /// </summary>
        protected object syncRoot = new object();
        protected Queue<Commands> cmdQueue = new Queue<Commands>();

        protected readonly OperationParameter parameter;
        protected readonly Transponder transponder;
        protected bool isOperationActive;
        protected DateTimeOffset startTime;

        protected DutyTimeCalculator dutyTimeCalculator;
        protected PressureCalculator pressureCalculator;
        protected LevelAlarm levelAlarm;
        /// <summary>
        /// Value and event type of each Tune call, applied in call order by Operate.
        /// </summary>
        protected decimal tuneValue;
        protected CbxEventType tuneEventType;
        /// <summary>
        /// Filled together with a Tune entry in cmdQueue under one lock, so each Tune command
        /// dequeued in Operate takes the matching pair from the front.
        /// </summary>
        protected Queue<(decimal value, CbxEventType eventType)> tuneQueue = new Queue<(decimal value, CbxEventType eventType)>();

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        #region ~=ÜAttributeÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        public int Number { get; set; }

        /// <summary>
        /// Empty when there is no transponder, so callers never receive null.
        /// </summary>
        public string Name => transponder?.Name ?? string.Empty;

        public Transponder Transponder => transponder;

        public DutyTimeId SelectedDutyTimeId { get; private set; }

        public TimeSpan SelectedDutyTime { get; private set; }

        public bool IsInOperation => isOperationActive;

        /// <summary>
        /// Needs both the fourth duty time and the parameter switch; in this mode, drawback and
        /// target-reached values and the UNIT key are reported as percentages instead of pressure.
        /// </summary>
        public bool IsInPercentMode => SelectedDutyTimeId == DutyTimeId.DutyTime4 && parameter.IsPercentModeEnabled;

        public TimeSpan RemainingDutyTime { get; protected set; }

        //Attribute zur direkten Ansprache im XAML
        public string RemainingDutyTimeString => $"{(RemainingDutyTime.Ticks < 0 ? '-' : ' ')}{RemainingDutyTime:hh\\:mm\\:ss}";

        public decimal RemainingPercent { get; protected set; }

        //Attribute zur direkten Ansprache im XAML
        public string RemainingPercentString => $"{Math.Floor(RemainingPercent)}%";

        public AirTank AirTank { get; private set; }

        public decimal RemainingPressure { get; private set; }

        public List<Alarm> Alarms => levelAlarm.Alarms;

        public List<Alarm> AllAlarms => levelAlarm.AllAlarms;

        public bool IsMarked { get; set; }

        public decimal TargetReachedPercent { get; protected set; }

        public decimal TargetReachedValue { get; protected set; }

        public decimal DrawbackValue { get; protected set; }

        public decimal DrawbackPercent { get; protected set; }

        public OperationParameter Parameter => parameter;

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        #region ~=ÜKonstruktorÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        public TroopMember(int number, Transponder transponder, TimeSpan dutyTimeSpan, DutyTimeId selectedDutyTimeId,
            AirTank airTank, OperationParameter parameter)
        {
            this.Number = number;
            this.transponder = transponder;

            // Both start at the full duty time; RemainingDutyTime changes only when Operate runs
            // in operation or applies a tune.
            this.SelectedDutyTime = this.RemainingDutyTime = dutyTimeSpan;

            dutyTimeCalculator = new DutyTimeCalculator(this.SelectedDutyTime);

            this.RemainingPercent = new decimal(100);

            this.SelectedDutyTimeId = selectedDutyTimeId;

            this.AirTank = airTank;
            // airTank is dereferenced here, so it must not be null; the member starts with a full
            // tank.
            this.RemainingPressure = airTank.Pressure;

            // Must be assigned before RegisterAlarmLevels below, which reads the level settings
            // from parameter.
            this.parameter = parameter;

            // Built from the duty time, full pressure and reserve; Operate and the drawback
            // calculation turn a remaining duty time into a pressure through it.
            pressureCalculator = new PressureProportionalCalculator(SelectedDutyTime, AirTank.Pressure, AirTank.Reserve);

            // The alarm range is the pressure above reserve, the same scale GetActualAlarm checks
            // against; for example, 180 with reserve 55 gives 125.
            levelAlarm = new LevelAlarm(airTank.Pressure - airTank.Reserve);
            // ZeroAlarm is registered at level 100 for every member, whatever duty time is
            // selected.
            levelAlarm.Register(AlarmId.ZeroAlarm, new decimal(100));

            RegisterAlarmLevels(selectedDutyTimeId);
        }

        /// <summary>
        /// The chained constructor rebuilds the calculators from the source's settings, so time and
        /// pressure read full until the first Operate applies the queued tune.
        /// </summary>
        public TroopMember(TroopMember troopMember)
                : this(troopMember.Number, troopMember.transponder, troopMember.SelectedDutyTime,
                                troopMember.SelectedDutyTimeId, troopMember.AirTank, troopMember.Parameter)
        {
            // Replaces the alarm object just built by the chained constructor with the source's
            // one, so the source's registrations carry over.
            this.levelAlarm = troopMember.levelAlarm;

            this.TargetReachedPercent = troopMember.TargetReachedPercent;
            this.TargetReachedValue = troopMember.TargetReachedValue;

            this.DrawbackPercent = troopMember.DrawbackPercent;
            this.DrawbackValue = troopMember.DrawbackValue;

            // Queued rather than applied: the copy shows the source's pressure only after its
            // first Operate call, which also raises ActionOccurred with CbxEventType.Unknown.
            this.Tune(troopMember.RemainingPressure, CbxEventType.Unknown);
        }

        /// <summary>
        /// Called from the constructor and again on each StartOperation. Only levels greater than 0
        /// are registered, so 0 turns a level off, and None registers no levels.
        /// </summary>
        private void RegisterAlarmLevels(DutyTimeId selectedDutyTimeId)
        {
            switch (selectedDutyTimeId)
            {
                case DutyTimeId.DutyTime1:
                    if (parameter.AlarmLevel1OfDutTime1 > 0)
                        levelAlarm.Register(AlarmId.Alarm1,
                            (decimal)parameter.AlarmLevel1OfDutTime1);
                    if (parameter.AlarmLevel2OfDutTime1 > 0)
                        levelAlarm.Register(AlarmId.Alarm2,
                            (decimal)parameter.AlarmLevel2OfDutTime1);
                    if (parameter.AlarmLevel3OfDutTime1 > 0)
                        levelAlarm.Register(AlarmId.Alarm3,
                            (decimal)parameter.AlarmLevel3OfDutTime1);
                    if (parameter.AlarmLevel4OfDutTime1 > 0)
                        levelAlarm.Register(AlarmId.Alarm4,
                            (decimal)parameter.AlarmLevel4OfDutTime1);
                    break;

                case DutyTimeId.DutyTime2:
                    if (parameter.AlarmLevel1OfDutTime2 > 0)
                        levelAlarm.Register(AlarmId.Alarm1,
                            (decimal)parameter.AlarmLevel1OfDutTime2);
                    if (parameter.AlarmLevel2OfDutTime2 > 0)
                        levelAlarm.Register(AlarmId.Alarm2,
                            (decimal)parameter.AlarmLevel2OfDutTime2);
                    if (parameter.AlarmLevel3OfDutTime2 > 0)
                        levelAlarm.Register(AlarmId.Alarm3,
                            (decimal)parameter.AlarmLevel3OfDutTime2);
                    if (parameter.AlarmLevel4OfDutTime2 > 0)
                        levelAlarm.Register(AlarmId.Alarm4,
                            (decimal)parameter.AlarmLevel4OfDutTime2);
                    break;

                case DutyTimeId.DutyTime3:
                    if (parameter.AlarmLevel1OfDutTime3 > 0)
                        levelAlarm.Register(AlarmId.Alarm1,
                            (decimal)parameter.AlarmLevel1OfDutTime3);
                    if (parameter.AlarmLevel2OfDutTime3 > 0)
                        levelAlarm.Register(AlarmId.Alarm2,
                            (decimal)parameter.AlarmLevel2OfDutTime3);
                    if (parameter.AlarmLevel3OfDutTime3 > 0)
                        levelAlarm.Register(AlarmId.Alarm3,
                            (decimal)parameter.AlarmLevel3OfDutTime3);
                    if (parameter.AlarmLevel4OfDutTime3 > 0)
                        levelAlarm.Register(AlarmId.Alarm4,
                            (decimal)parameter.AlarmLevel4OfDutTime3);
                    break;

                case DutyTimeId.DutyTime4:
                    if (parameter.AlarmLevel1OfDutTime4 > 0)
                        levelAlarm.Register(AlarmId.Alarm1,
                            (decimal)parameter.AlarmLevel1OfDutTime4);
                    if (parameter.AlarmLevel2OfDutTime4 > 0)
                        levelAlarm.Register(AlarmId.Alarm2,
                            (decimal)parameter.AlarmLevel2OfDutTime4);
                    if (parameter.AlarmLevel3OfDutTime4 > 0)
                        levelAlarm.Register(AlarmId.Alarm3,
                            (decimal)parameter.AlarmLevel3OfDutTime4);
                    if (parameter.AlarmLevel4OfDutTime4 > 0)
                        levelAlarm.Register(AlarmId.Alarm4, (decimal)parameter.AlarmLevel4OfDutTime4);
                    break;

                default:
                    break;
            }
        }

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        #region ~=ÜEvent-BehandlungsmethodenÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        /// <summary>
        /// Raised only for applied tunes, from inside Operate.
        /// </summary>
        public event EventHandler<TroopMemberActionEventArgs> ActionOccurred;

        private void OnActionOccurred(DateTimeOffset timeStamp, int memberNumber, CbxEventType eventType, TTKeyValueStr args = null)
        {
            if (ActionOccurred != null) {
                ActionOccurred(this, new TroopMemberActionEventArgs(timeStamp, memberNumber, eventType, args));
            }
        }

        /// <summary>
        /// Builds the key/value string with the common separator and relation characters, then
        /// raises it with the tune's event type.
        /// </summary>
        private void RaiseTunedActionOccurred(DateTimeOffset timeStamp, CbxEventType eventType)
        {
            TTKeyValueStr keyValueStrArgs = new TTKeyValueStr(
                CommonConsts.KeyValStrSepChar, CommonConsts.KeyValStrRelationChar);

            keyValueStrArgs.Add("MNR", this.Number.ToString());
            keyValueStrArgs.Add("MNAME", this.Name);
            // Negative remaining time (overtime) is clamped to 0 before the cast, so -00:00:30 is
            // reported as 0.
            keyValueStrArgs.Add("TIME", ((uint)Math.Max(0, this.RemainingDutyTime.TotalMilliseconds)).ToString());
            // The cast drops the fraction: 117.5 is reported as 117.
            keyValueStrArgs.Add("PRESSURE", ((uint)this.RemainingPressure).ToString());
            // In percent mode the unit is %, although PRESSURE still carries RemainingPressure.
            keyValueStrArgs.Add("UNIT", this.IsInPercentMode ? "%" : this.parameter.PressureUnit);

            this.OnActionOccurred(timeStamp, this.Number, eventType, keyValueStrArgs);
        }

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        #region ~=ÜÖffentliche MethodenÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        public object Clone()
        {
            return new TroopMember(this);
        }

        /// <summary>
        /// Remaining time, pressure and percent are refreshed before any command runs. As a result,
        /// target-reached calculations in the same call use this tick's values.
        /// </summary>
        public void Operate(DateTimeOffset actTime)
        {
            lock (syncRoot) {
                // Outside an operation these values stay as they are, except when a tune
                // recomputes them.
                if (isOperationActive) {
                    //Ermittle verbleibende Zeit für diesen Marshschritt...
                    RemainingDutyTime = dutyTimeCalculator.GetActValue(actTime);

                    //Ermittle verbleibenden Druck für diesen Marshschritt...
                    RemainingPressure = pressureCalculator.GetActValue(RemainingDutyTime);

                    RemainingPercent = dutyTimeCalculator.GetActPercentValue(actTime);
                }

                // When a command throws InvalidOperationException, that command is already
                // dequeued and is lost. The lock is released, and the later commands stay queued
                // for the next Operate call.
                while (cmdQueue.Count > 0) {
                    var cmd = cmdQueue.Dequeue();

                    switch (cmd) {
                        case Commands.StartOperation:
                            // Starting again without a StopOperation applied in between throws.
                            // Start, stop and start queued in one tick pass, because they are
                            // applied in order.
                            if (isOperationActive) {
                                throw new InvalidOperationException($"troop-member {Number} is already in operation");
                            }
                            // Removes a drawback alarm left from an earlier operation and
                            // re-registers the levels that target-reached may have removed.
                            levelAlarm.Deregister(AlarmId.DrawbackAlarm);
                            RegisterAlarmLevels(SelectedDutyTimeId);
                            // Duty time counts from the actTime of the Operate call that applies
                            // the command, not from when StartOperation was called.
                            dutyTimeCalculator.Start(actTime);
                            isOperationActive = true;
                            break;

                        case Commands.MarkOperationTargetReached:
                            // Marking the target while not in operation throws.
                            if (!isOperationActive) {
                                throw new InvalidOperationException($"troop-member {Number} is not in operation");
                            }

                            DrawbackPercent = CalculateDrawbackPercent();
                            // In percent mode DrawbackValue mirrors the percentage; otherwise it
                            // is the pressure at the derived drawback time.
                            DrawbackValue = IsInPercentMode ? DrawbackPercent : CalculateActualDrawbackPressure();

                            levelAlarm.Register(AlarmId.DrawbackAlarm, DrawbackPercent); //Bei empfangenem TargetReached den Alarm einschalten...

                            //Deaktiviere die laufenden Alarm-Stufen...
                            if (!parameter.RemainAlarmLevelsInDrawbackMode) {
                                levelAlarm.Deregister(AlarmId.Alarm1);
                                levelAlarm.Deregister(AlarmId.Alarm2);
                                levelAlarm.Deregister(AlarmId.Alarm3);
                                levelAlarm.Deregister(AlarmId.Alarm4);
                            }

                            // Computed from the same RemainingPressure as the drawback figures;
                            // for example, 117.5 of 180 with reserve 55 gives 50.
                            TargetReachedPercent = CalculateTargetReachedPercent();
                            TargetReachedValue = IsInPercentMode ? TargetReachedPercent : RemainingPressure;
                            break;

                        case Commands.StartDrawback:
                            // Only removes the drawback alarm; time and pressure keep running.
                            if (!isOperationActive) {
                                throw new InvalidOperationException($"troop-member {Number} is not in operation");
                            }

                            levelAlarm.Deregister(AlarmId.DrawbackAlarm);
                            break;

                        case Commands.StopOperation:
                            // Stopping when not in operation is silently ignored.
                            if (isOperationActive) {
                                //Rückzugsalarm deaktivieren, wenn noch immer indem Zustand, da nächste Operation wieder bei 180 bar mit der Nachpresszeit des Einsatzes von vorher läuft
                                levelAlarm.Deregister(AlarmId.DrawbackAlarm);
                                isOperationActive = false;
                                dutyTimeCalculator.Stop(actTime);
                            }
                            break;

                        // The pressure calculator is set first, because the duty-time calculator
                        // reads pressureCalculator.DutyTimeSpan afterwards. The values are then
                        // recomputed at once, so the event carries the tuned state.
                        case Commands.Tune:
                            (tuneValue, tuneEventType) = tuneQueue.Dequeue();
                            pressureCalculator.SetActValue(RemainingDutyTime, tuneValue);
                            dutyTimeCalculator.SetActValue(actTime, pressureCalculator.DutyTimeSpan);

                            //Ermittle verbleibende Zeit für diesen Marshschritt...
                            RemainingDutyTime = dutyTimeCalculator.GetActValue(actTime);

                            //Ermittle verbleibenden Druck für diesen Marshschritt...
                            RemainingPressure = pressureCalculator.GetActValue(RemainingDutyTime);

                            RemainingPercent = dutyTimeCalculator.GetActPercentValue(actTime);

                            // Raised while syncRoot is held, so handlers run inside the lock.
                            RaiseTunedActionOccurred(actTime, tuneEventType);

                            break;
                        case Commands.None:
                        default:
                            break;
                    }
                }
            }
        }

        //Prozentuale Berechnung auf Basis max= 100 %

        /// <summary>
        /// calculates drawback percentage for remaining pressure which was the state when pressed on (not sync saved, must be at least reserve pres), 
        /// remaining after that time with 50% of pressure with reserve 55 and input 180 (100 %) is (55+(180-55)/2)=117,5 with an air consumption of 2 l/min
        /// this was the remaining pressure after pursuit time. So now to carry back remaining pressure to percent-> 180bar-117.5(RemaingPressure)=62.5/125*100=50% percent
        /// </summary>
        public decimal CalculateDrawbackPercent()
        {
            // Pressure above reserve; 180 with reserve 55 gives 125.
            decimal inputWithoutReserve = AirTank.Pressure - AirTank.Reserve;
            // Pressure used so far: the usable pressure minus what is still left above reserve.
            decimal remainingUsedWithoutReserve = inputWithoutReserve - (RemainingPressure - AirTank.Reserve);

            // Nothing used yet returns 100.
            if (remainingUsedWithoutReserve == 0) {
                return new decimal(100);
            }
            else {
                // The drawback is budgeted at twice the pressure used so far. Example with 180 and
                // reserve 55: 150 remaining means 30 used and 60 budgeted, giving 100 - 0.8 * (60
                // - 55) = 96.
                decimal remainingPressureForDrawback = (remainingUsedWithoutReserve) * 2;
                // A budget below the reserve returns 100; for example, 160 remaining uses 20 and
                // budgets 40, which is less than 55.
                if (remainingPressureForDrawback < AirTank.Reserve) {
                    return new decimal(100);
                }
                else {
                    //if drawback with more pressure than remaining -> drawback with lower pressure
                    if (remainingPressureForDrawback > RemainingPressure) {
                        // Once clamped, the result equals the used share of usable pressure. For
                        // example, 100 remaining uses 80 and budgets 160, clamped to 100, giving
                        // 100 - 0.8 * 45 = 64.
                        remainingPressureForDrawback = RemainingPressure;
                    }

                    return Math.Round(new decimal(100) - (new decimal(100) / inputWithoutReserve * (remainingPressureForDrawback - AirTank.Reserve)), 2);
                }
            }
        }

        /// <summary>
        /// calculates percentage which is the time until target reached
        /// </summary>
        /// <returns>time which is left of operation</returns>
        public decimal CalculateTargetReachedPercent()
        {
            // Same usable and used pressure as in CalculateDrawbackPercent; the result is the used
            // share in percent, and nothing used returns 0.
            decimal inputWithoutReserve = AirTank.Pressure - AirTank.Reserve;
            decimal remainingUsedWithoutReserve = inputWithoutReserve - (RemainingPressure - AirTank.Reserve);

            if (remainingUsedWithoutReserve == 0) {
                return decimal.Zero;
            }
            else {
                // Example: 180 with reserve 55 and 80 remaining uses 100, giving 100 / 125 * 100 =
                // 80.
                return Math.Round(new decimal(100) / inputWithoutReserve * remainingUsedWithoutReserve, 2);
            }
        }

        /// <summary>
        /// Passes the complement of the drawback percentage to the calculator; a drawback of 96
        /// asks for the duty time at 4 percent.
        /// </summary>
        public TimeSpan CalculateActualDrawbackTime()
        {
            var drawbackPercent = CalculateDrawbackPercent();
            return dutyTimeCalculator.CalculateDutyTimeFromPercent(new decimal(100) - drawbackPercent);
        }

        /// <summary>
        /// Used for DrawbackValue outside percent mode.
        /// </summary>
        public decimal CalculateActualDrawbackPressure()
        {
            return pressureCalculator.GetActValue(CalculateActualDrawbackTime());
        }

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        #region ~=Ü!!veraltet!!Ü==~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

        /// <summary>
        /// Compares transponder serials only; a member without a transponder matches a null
        /// argument, because both sides are then null.
        /// </summary>
        public bool ContainsTransponder(Transponder transponder)
        {
            return this.transponder?.Serial == transponder?.Serial;
        }

        /// <summary>
        /// Checks the actual alarm-status.
        /// </summary>
        /// <returns>Alarm or null if there is no alarm.</returns>
        public Alarm GetActualAlarm()
        {
            lock (syncRoot) {
                // Not in operation always reports no alarm, even if alarms are registered.
                if (!isOperationActive)
                    return null;

                // Checks the pressure above reserve, the scale the alarm object was built with.
                return levelAlarm.Check(RemainingPressure - AirTank.Reserve);
            }
        }

        /// <summary>
        /// Applied right away under the lock, not queued like the commands.
        /// </summary>
        public void ConfirmAlarm(Alarm alarm)
        {
            lock (syncRoot) {
                levelAlarm.Confirm(alarm);
            }
        }

        /// <summary>
        /// Only queues the command; the start takes effect, and may throw, on the next Operate
        /// call.
        /// </summary>
        public void StartOperation()
        {
            lock (syncRoot) {
                cmdQueue.Enqueue(Commands.StartOperation);
            }
        }

        /// <summary>
        /// Takes effect on the next Operate call, which throws if the member is not in operation by
        /// then.
        /// </summary>
        public void MarkOperationTargetReached()
        {
            lock (syncRoot) {
                cmdQueue.Enqueue(Commands.MarkOperationTargetReached);
            }
        }

        public void StartDrawback()
        {
            lock (syncRoot) {
                cmdQueue.Enqueue(Commands.StartDrawback);
            }
        }

        /// <summary>
        /// Takes effect on the next Operate call; the duty time is stopped at that call's actTime.
        /// </summary>
        public void StopOperation()
        {
            lock (syncRoot) {
                cmdQueue.Enqueue(Commands.StopOperation);
            }
        }

        /// <summary>
        /// Tune the air-consumption.
        /// </summary>
        /// <param name="value"> new pressure value to apply</param>
        /// <param name="tuneEventType"> CBX event type</param>
        public void Tune(decimal value, CbxEventType tuneEventType = CbxEventType.Unknown)
        {
            // Both queues are filled under one lock, so a concurrent Operate never sees a Tune
            // command without its value.
            lock (syncRoot) {
                tuneQueue.Enqueue((value, tuneEventType));
                cmdQueue.Enqueue(Commands.Tune);
            }
        }

        #endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~
    }
}
