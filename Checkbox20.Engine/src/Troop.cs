/*
 * Models a troop of members whose per-member timing, pressure and alarm states are combined into
 * troop-wide values, and turns state changes into events. Public methods such as StartOperation,
 * StartDrawback or ConfirmAlarm change Status at once but only enqueue a command. The matching
 * events come out on the next Operate call, stamped with that call's time. Operate first runs
 * every member and folds their values into minima and alarms, then drains the command queue, then
 * checks the standby interval. All mutating methods share syncRoot, so event handlers run while
 * that lock is held.
 */
using System.Collections.Concurrent;
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20.Engine;

public class Troop : ICloneable
{
	/// <summary>
	/// Commands are queued by the public state-change methods and handled in order in Operate, each
	/// mapping to one or more raised events.
	/// </summary>
	protected enum Commands
	{
		None,
		StartOperation,
		StartAttack,
		ConfirmAlarm,
		MarkOperationTargetReached,
		StartDrawback,
		StopOperation,
		CancelOperation,
		FinishOperation,
		SignOut,
		LogBattWarning
	}

	/// <summary>
	/// Set to false only when Operate handles a CancelOperation or FinishOperation command, not
	/// when those methods are called; after that, members are no longer operated.
	/// </summary>
	private bool isActive = true;
	protected readonly OperationParameter parameter;
	/// <summary>
	/// Plain Queue, so it is touched only under syncRoot.
	/// </summary>
	protected Queue<Commands> cmdQueue = new Queue<Commands>();
	protected TroopMembers troopMembers = new TroopMembers();
	private readonly IntervalAlarm standByIntervalAlarm;
	private readonly IntervalAlarm overTimeIntervalAlarm;
	/// <summary>
	/// FIFO of alarms not yet confirmed: Operate adds at most one alarm per level or id, and each
	/// handled ConfirmAlarm command removes the oldest.
	/// </summary>
	private readonly ConcurrentQueue<Alarm> currentAlarms = new ConcurrentQueue<Alarm>();
	/// <summary>
	/// Stored by StartDrawback and read when the queued StartDrawback command is handled, so a
	/// second call before Operate overwrites the reason for both events.
	/// </summary>
	private DrawbackReason drawbackReason;
	private readonly object syncRoot = new object();
	/// <summary>
	/// Makes the TroopStatus event fire once, just before the first queued command this troop ever
	/// handles.
	/// </summary>
	private bool wasFirstActionRaised;
	/// <summary>
	/// MinValue marks that no finish time has been recorded yet.
	/// </summary>
	private DateTimeOffset finishedTimeStamp = DateTimeOffset.MinValue;
	private bool isSafetyTroop;

	public Guid UniqueId { get; set; } = Guid.NewGuid();

	public int Number { get; set; }

	public string Name { get; set; }

	public TroopStatus Status { get; private set; } = TroopStatus.Standby;

	public TroopType Type
	{
		// Safety takes precedence over the duty time, so a safety troop with DutyTime3 members
		// still reports Safety.
		get
		{
			if (IsSafetyTroop)
			{
				return TroopType.Safety;
			}

			return SelectedDutyTimeId switch
			{
				DutyTimeId.DutyTime2 => TroopType.LongTerm,
				DutyTimeId.DutyTime3 => TroopType.Chemical,
				DutyTimeId.DutyTime4 => TroopType.Special,
				_ => TroopType.Default
			};
		}
	}

	public bool IsSafetyTroop
	{
		get => isSafetyTroop;
		// The TroopTypeChange event is raised at once, outside the command queue, and also when
		// the value does not change.
		set
		{
			isSafetyTroop = value;
			RaiseTypeChangeActionOccurred(DateTimeOffset.Now, value);
		}
	}

	public bool IsInPercentMode => SelectedDutyTimeId == DutyTimeId.DutyTime4 && parameter.IsPercentModeEnabled;

	public int MemberCount => troopMembers.Count;

	public TroopMembers Member => troopMembers;

	public string[] MemberNames
	{
		get
		{
			var names = new string[MemberCount];

			for (var i = 0; i < MemberCount; i++)
			{
				names[i] = troopMembers[i].Name;
			}

			return names;
		}
	}

	public Alarm? AlarmLevel
	{
		// Shows the oldest unconfirmed alarm; it stays in place until a ConfirmAlarm command is
		// handled in Operate.
		get
		{
			if (currentAlarms.TryPeek(out var result))
			{
				return result;
			}

			return null;
		}
	}

	/// <summary>
	/// The first member stands for the troop, which is sound because AddMember rejects members with
	/// a different duty-time id.
	/// </summary>
	public TimeSpan SelectedDutyTime => MemberCount > 0 ? Member[0].SelectedDutyTime : TimeSpan.Zero;

	public DutyTimeId SelectedDutyTimeId => MemberCount > 0 ? Member[0].SelectedDutyTimeId : DutyTimeId.None;

	public TimeSpan RemainingDutyTime { get; protected set; }

	public string RemainingDutyTimeString
	{
		get
		{
			// Custom TimeSpan formats drop the sign, so it is added by hand, e.g. -5 min 30 s
			// gives "-00:05:30" and a positive time gets a leading space.
			var signChar = RemainingDutyTime.Ticks < 0 ? '-' : ' ';
			return $"{signChar}{RemainingDutyTime:hh\\:mm\\:ss}";
		}
	}

	public decimal RemainingPercent { get; protected set; }

	/// <summary>
	/// Floors rather than rounds, e.g. 99.7 shows as "99%".
	/// </summary>
	public string RemainingPercentString => $"{Math.Floor(RemainingPercent)}%";

	public decimal SelectedPressure => troopMembers.Count > 0 ? troopMembers[0].AirTank.Pressure : decimal.Zero;

	public decimal SelectedPressureReserve =>
		troopMembers.Count > 0 ? troopMembers[0].AirTank.Reserve : decimal.Zero;

	public decimal RemainingPressure { get; private set; }

	public bool IsDrawbackModeEnabled { get; private set; }

	public decimal TargetReachedPercent
	{
		// Largest member value, or zero with no members; the three properties below follow the
		// same pattern.
		get
		{
			var result = decimal.Zero;

			foreach (var troopMember in troopMembers)
			{
				if (troopMember.TargetReachedPercent > result)
				{
					result = troopMember.TargetReachedPercent;
				}
			}

			return result;
		}
	}

	public decimal TargetReachedValue
	{
		get
		{
			var result = decimal.Zero;

			foreach (var troopMember in troopMembers)
			{
				if (troopMember.TargetReachedValue > result)
				{
					result = troopMember.TargetReachedValue;
				}
			}

			return result;
		}
	}

	public decimal DrawbackPercent
	{
		get
		{
			var result = decimal.Zero;

			foreach (var troopMember in troopMembers)
			{
				if (troopMember.DrawbackPercent > result)
				{
					result = troopMember.DrawbackPercent;
				}
			}

			return result;
		}
	}

	public decimal DrawbackValue
	{
		get
		{
			var result = decimal.Zero;

			foreach (var troopMember in troopMembers)
			{
				if (troopMember.DrawbackValue > result)
				{
					result = troopMember.DrawbackValue;
				}
			}

			return result;
		}
	}

	/// <summary>
	/// All on an empty troop is true, so a troop with no members counts as fully marked.
	/// </summary>
	public bool AreAllMemberMarked => troopMembers.All(tm => tm.IsMarked);

	public bool IsAnyMemberMarked => troopMembers.Any(tm => tm.IsMarked);

	public List<Alarm> AllAlarmLevels => troopMembers[0].AllAlarms;

	/// <summary>
	/// Only recomputed in Operate after the troop became inactive, and never when LogoutTimeoutTime
	/// is zero or less.
	/// </summary>
	public bool IsLogoutTimeouted { get; private set; }

	public event EventHandler<TroopActionEventArgs> ActionOccurred;

	/// <summary>
	/// Raises synchronously on the caller's thread; from Operate that means inside the syncRoot
	/// lock.
	/// </summary>
	private void OnActionOccurred(DateTimeOffset timeStamp, int troopNumber, CbxEventType eventType,
		TTKeyValueStr? args = null)
	{
		if (ActionOccurred == null)
		{
			return;
		}

		ActionOccurred(this, new TroopActionEventArgs(timeStamp, troopNumber, eventType, args));
	}
	
	private void RaiseAlarmActionOccurred(DateTimeOffset timeStamp, Alarm alarm, CbxEventType eventType)
	{
		// Pressure is cast to uint, so fractions are cut off, e.g. 187.6 is sent as "187".
		var alarmArgs = new TTKeyValueStr('|', '~');
		alarmArgs.Add("LEVEL", ((int)alarm.Id).ToString());
		alarmArgs.Add("PRESSURE", ((uint)RemainingPressure).ToString());
		alarmArgs.Add("UNIT", parameter.PressureUnit);
		OnActionOccurred(timeStamp, Number, eventType, alarmArgs);
	}

	private void RaiseTargetReachedActionOccurred(DateTimeOffset timeStamp)
	{
		var args = new TTKeyValueStr('|', '~');
		// Remaining duty time goes out as whole milliseconds.
		args.Add("dutytime", ((uint)RemainingDutyTime.TotalMilliseconds).ToString());
		args.Add("PRESSURE", ((uint)RemainingPressure).ToString());
		args.Add("UNIT", parameter.PressureUnit);
		OnActionOccurred(timeStamp, Number, CbxEventType.TargetReached, args);
	}

	private void RaiseDrawbackActionOccurred(DateTimeOffset timeStamp, DrawbackReason reason)
	{
		var args = new TTKeyValueStr('|', '~');
		args.Add("reason", ((uint)reason).ToString());
		OnActionOccurred(timeStamp, Number, CbxEventType.StartDrawback, args);
	}

	private void RaiseTypeChangeActionOccurred(DateTimeOffset timeStamp, bool isSafetyTroop)
	{
		var args = new TTKeyValueStr('|', '~');
		args.Add("isSafetyTroop", isSafetyTroop ? 1 : 0);
		OnActionOccurred(timeStamp, Number, CbxEventType.TroopTypeChange, args);
	}

	public Troop(int number, string name, TroopStatus status, OperationParameter parameter)
	{
		Number = number;
		Name = name;
		this.parameter = parameter;
		Status = status;
		// Interval lengths are fixed at construction; later changes to the parameter object do not
		// affect them.
		standByIntervalAlarm = new IntervalAlarm((decimal)parameter.StandbyAlarmIntervalTime);
		overTimeIntervalAlarm = new IntervalAlarm((decimal)parameter.OvertimeAlarmIntervalTime);
	}

	public Troop(int number, string name, OperationParameter parameter)
		: this(number, name, TroopStatus.Standby, parameter)
	{
	}

	/// <summary>
	/// Copies identity, status, safety flag and cloned members only; alarms, queued commands,
	/// active and logout state start fresh, and UniqueId is a new Guid. The safety field is set
	/// directly, so cloning raises no TroopTypeChange event.
	/// </summary>
	public object Clone()
	{
		var clone = new Troop(Number, Name, Status, parameter);
		clone.isSafetyTroop = isSafetyTroop;

		foreach (var tm in troopMembers)
		{
			clone.AddMember((TroopMember)tm.Clone());
		}

		return clone;
	}

	public void Operate(DateTimeOffset actTime)
	{
		lock (syncRoot)
		{
			if (isActive)
			{
				// Start values that any real member value replaces: duty time from MaxValue and
				// percent from 100 downward, while pressure is taken from the first member.
				var minRemainingDutyTime = TimeSpan.MaxValue;
				var deviceMinRemainingPercent = new decimal(100);
				RemainingPressure = decimal.Zero;

				foreach (var troopMember in troopMembers)
				{
					troopMember.Operate(actTime);

					if (troopMember.RemainingDutyTime < minRemainingDutyTime)
					{
						minRemainingDutyTime = troopMember.RemainingDutyTime;
					}

					// Written inside the loop, so the overtime check below sees the minimum over
					// the members processed so far.
					RemainingDutyTime = minRemainingDutyTime;

					if (troopMember.RemainingPercent < deviceMinRemainingPercent)
					{
						deviceMinRemainingPercent = troopMember.RemainingPercent;
					}

					RemainingPercent = deviceMinRemainingPercent;

					// The first member sets the starting value; later members replace it only
					// when lower.
					if (ReferenceEquals(troopMember, troopMembers[0]) ||
					    troopMember.RemainingPressure < RemainingPressure)
					{
						RemainingPressure = troopMember.RemainingPressure;
					}

					// While any member is marked, member alarms are not collected or confirmed and
					// overtime alarms are not raised.
					if (!IsAnyMemberMarked)
					{
						if (troopMember.GetActualAlarm() is { } alarm)
						{
							if (alarm.Id == AlarmId.ZeroAlarm)
							{
								// A member zero alarm (duty time used up) starts the overtime
								// interval; the first overtime alarm follows one interval later.
								overTimeIntervalAlarm.Start(actTime);
							}
							// Alarms are deduplicated by level, so a second member reaching the
							// same level adds nothing but is still confirmed below.
							if (!currentAlarms.Any(a => a.Level == alarm.Level))
							{
								currentAlarms.Enqueue(alarm);
								RaiseAlarmActionOccurred(actTime, alarm, CbxEventType.Alarm);
							}

							// Confirming at member level stops the member from reporting this
							// alarm again; the troop-level confirmation is separate and goes
							// through ConfirmAlarm.
							troopMember.ConfirmAlarm(alarm);
						}

						// Overtime repeats once per interval while the duty time stays negative,
						// but a new overtime alarm is queued only after the previous one was
						// confirmed.
						if (RemainingDutyTime.Ticks < 0 && overTimeIntervalAlarm.IsTriggered(actTime))
						{
							if (!currentAlarms.Any(a => a.Id == AlarmId.OvertimeAlarm))
							{
								var overtimeAlarm = new Alarm(AlarmId.OvertimeAlarm, decimal.Zero, decimal.Zero);
								currentAlarms.Enqueue(overtimeAlarm);
								RaiseAlarmActionOccurred(actTime, overtimeAlarm, CbxEventType.Alarm);
							}

							overTimeIntervalAlarm.Start(actTime);
						}
					}
				}
			}
			else
			{
				// The first Operate after deactivation fixes the finish time that the logout
				// timeout counts from.
				if (finishedTimeStamp == DateTimeOffset.MinValue)
				{
					finishedTimeStamp = actTime;
				}

				if (parameter.LogoutTimeoutTime > 0)
				{
					// E.g. timeout 60 s and finished at t0: at t0+61 s the flag turns true.
					IsLogoutTimeouted =
						(actTime - finishedTimeStamp).TotalSeconds > parameter.LogoutTimeoutTime;
				}
			}

			// Runs whether the troop is active or not, so the final Cancel or Finish events are
			// raised in the same call that deactivates the troop.
			while (cmdQueue.Count > 0)
			{
				if (!wasFirstActionRaised)
				{
					wasFirstActionRaised = true;
					OnActionOccurred(actTime, Number, CbxEventType.TroopStatus);
				}

				switch (cmdQueue.Dequeue())
				{
					case Commands.StopOperation:

						// Safety troops get a TroopPhase event instead of a restarted standby
						// interval, because they never raise standby alarms.
						if (Type == TroopType.Safety)
						{
							OnActionOccurred(actTime, Number, CbxEventType.TroopPhase);
						}
						else
						{
							// Restarting here makes the standby alarm period count from the return
							// to standby.
							standByIntervalAlarm.Start(actTime);
						}

						OnActionOccurred(actTime, Number, CbxEventType.Standby);
						break;

					case Commands.StartAttack:
						OnActionOccurred(actTime, Number, CbxEventType.StartAttack);
						break;

					case Commands.StartOperation:
						OnActionOccurred(actTime, Number, CbxEventType.StartOperation);
						break;

					case Commands.ConfirmAlarm:
						// Removes the oldest alarm; if the queue is empty the command is dropped
						// without an event.
						if (!currentAlarms.TryDequeue(out var alarm))
						{
							break;
						}

						RaiseAlarmActionOccurred(actTime, alarm, CbxEventType.AlarmAckn);
						break;

					case Commands.MarkOperationTargetReached:
						RaiseTargetReachedActionOccurred(actTime);
						break;

					case Commands.StartDrawback:
						RaiseDrawbackActionOccurred(actTime, drawbackReason);
						break;

					case Commands.CancelOperation:
						OnActionOccurred(actTime, Number, CbxEventType.CancelOp);
						isActive = false;
						break;

					case Commands.FinishOperation:
						OnActionOccurred(actTime, Number, CbxEventType.StopOperation);
						isActive = false;
						break;

					case Commands.SignOut:
						OnActionOccurred(actTime, Number, CbxEventType.TroopSignOut);
						break;

					case Commands.LogBattWarning:
						OnActionOccurred(actTime, Number, CbxEventType.BattWarning);
						break;
				}
			}

			// Runs after the command queue, so a StopOperation handled in this call has already
			// restarted the interval.
			if (Status == TroopStatus.Standby)
			{
				if (!standByIntervalAlarm.IsStarted)
				{
					standByIntervalAlarm.Start(actTime);
				}

				// Fires once per interval while in standby; the standby alarm is queued again only
				// after the previous one was confirmed.
				if (Type != TroopType.Safety && standByIntervalAlarm.IsTriggered(actTime))
				{
					if (!currentAlarms.Any(a => a.Id == AlarmId.StandbyAlarm))
					{
						var standbyAlarm = new Alarm(AlarmId.StandbyAlarm, decimal.Zero, decimal.Zero);
						currentAlarms.Enqueue(standbyAlarm);
						RaiseAlarmActionOccurred(actTime, standbyAlarm, CbxEventType.Alarm);
					}

					standByIntervalAlarm.Start(actTime);
				}
			}
		}
	}

	public void AddMember(TroopMember troopMember)
	{
		lock (syncRoot)
		{
			// The first member fixes the duty-time id; adding a member with another id throws and
			// leaves the troop unchanged.
			if (SelectedDutyTimeId != DutyTimeId.None &&
			    troopMember.SelectedDutyTimeId != SelectedDutyTimeId)
			{
				throw new InvalidOperationException(
					"tried to add a troop member with different duty-time!");
			}

			// Member events are forwarded straight away, outside the command queue.
			troopMember.ActionOccurred += TroopMember_ActionOccurred;
			troopMembers.Add(troopMember);
			// Troop values are taken from the newly added member, not the minimum, until the next
			// Operate recomputes them.
			RemainingPercent = troopMember.RemainingPercent;
			RemainingDutyTime = troopMember.RemainingDutyTime;
			RemainingPressure = troopMember.RemainingPressure;

			// The flag is chosen by duty-time id, e.g. DutyTime2 reads
			// IsDrawbackForDutyTime2Enabled; any other id leaves it unchanged.
			switch (SelectedDutyTimeId)
			{
				case DutyTimeId.DutyTime1:
					IsDrawbackModeEnabled = parameter.IsDrawbackForDutyTime1Enabled;
					break;
				case DutyTimeId.DutyTime2:
					IsDrawbackModeEnabled = parameter.IsDrawbackForDutyTime2Enabled;
					break;
				case DutyTimeId.DutyTime3:
					IsDrawbackModeEnabled = parameter.IsDrawbackForDutyTime3Enabled;
					break;
				case DutyTimeId.DutyTime4:
					IsDrawbackModeEnabled = parameter.IsDrawbackForDutyTime4Enabled;
					break;
			}
		}
	}

	public bool ContainsMemberOfTransponder(Transponder transponder) =>
		troopMembers.ContainsMember(transponder);

	public TroopMember GetMemberOfTransponder(Transponder transponder) =>
		troopMembers.GetMember(transponder);

	/// <summary>
	/// SingleOrDefault throws if two members share a number and returns null if none matches.
	/// </summary>
	public TroopMember GetMember(int memberNumber) => troopMembers.SingleOrDefault(m => m.Number == memberNumber);

	public void RemoveMember(TroopMember troopMember)
	{
		lock (syncRoot)
		{
			if (!troopMembers.Contains(troopMember))
			{
				throw new ArgumentException("TroopMember \"" + troopMember.Name +
				                            "\" does not exists in current troop!");
			}

			troopMember.ActionOccurred -= TroopMember_ActionOccurred;
			troopMembers.Remove(troopMember);
		}
	}

	public void RemoveMember(Transponder transponder)
	{
		lock (syncRoot)
		{
			var troopMember = GetMemberOfTransponder(transponder);
			if (troopMember == null)
			{
				throw new ArgumentException("TroopMember \"" + transponder.Name +
				                            "\" does not exists in current troop!");
			}

			// Re-entering syncRoot on the same thread is allowed by Monitor, so this nested lock
			// does not block.
			RemoveMember(troopMember);
		}
	}

	public void MarkMember(Transponder transponder)
	{
		lock (syncRoot)
		{
			var troopMember = GetMemberOfTransponder(transponder);
			if (troopMember == null)
			{
				throw new ArgumentException("TroopMember \"" + transponder.Name +
				                            "\" does not exists in current troop!");
			}

			// A marked member suppresses alarm handling for the whole troop in Operate until
			// UnmarkAllMembers runs.
			troopMember.IsMarked = true;
		}
	}

	public void UnmarkAllMembers()
	{
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.IsMarked = false;
			}
		}
	}

	public decimal CalculateActualDrawbackPercent()
	{
		// The lowest member value wins, starting from 100, so member values above 100 are reported
		// as 100; an empty troop gives zero.
		lock (syncRoot)
		{
			if (troopMembers.Count == 0)
			{
				return decimal.Zero;
			}

			var result = new decimal(100);
			decimal value;

			foreach (var troopMember in troopMembers)
			{
				if ((value = troopMember.CalculateDrawbackPercent()) < result)
				{
					result = value;
				}
			}

			return result;
		}
	}

	public decimal CalculateActualDrawbackPressure()
	{
		lock (syncRoot)
		{
			if (troopMembers.Count == 0)
			{
				return decimal.Zero;
			}

			// All 96 mantissa bits set, positive, scale 0, which is decimal.MaxValue, so the first
			// member value always replaces it.
			var result = new decimal(-1, -1, -1, false, 0);
			decimal value = 0;

			foreach (var troopMember in troopMembers)
			{
				if ((value = troopMember.CalculateActualDrawbackPressure()) < result)
				{
					result = value;
				}
			}

			return result;
		}
	}

	public decimal CalculateActualTargetReachedPercent()
	{
		// Unlike the drawback methods, this takes the largest member value.
		lock (syncRoot)
		{
			if (troopMembers.Count == 0)
			{
				return decimal.Zero;
			}

			var result = decimal.Zero;
			decimal value;

			foreach (var troopMember in troopMembers)
			{
				if ((value = troopMember.CalculateTargetReachedPercent()) > result)
				{
					result = value;
				}
			}

			return result;
		}
	}

	public TimeSpan CalculateActualDrawbackTime()
	{
		lock (syncRoot)
		{
			if (troopMembers.Count == 0)
			{
				return TimeSpan.Zero;
			}

			// Shortest member drawback time; with no members zero is returned instead of MaxValue.
			var result = TimeSpan.MaxValue;
			TimeSpan value;

			foreach (var troopMember in troopMembers)
			{
				if ((value = troopMember.CalculateActualDrawbackTime()) < result)
				{
					result = value;
				}
			}

			return result;
		}
	}

	public string CalculateActualDrawbackAsTimeString() =>
		$"{CalculateActualDrawbackTime():hh\\:mm\\:ss}";

	public void StartOperation()
	{
		// Checks run before any member is started, so a failing check leaves members and alarms
		// untouched.
		lock (syncRoot)
		{
			if (troopMembers.Count == 0)
			{
				throw new InvalidOperationException("Troop has no trupp members!");
			}

			if (troopMembers.Count < parameter.MinimalNumberOfMember)
			{
				throw new InvalidOperationException("Troop has not enough trupp members!");
			}

			if (SelectedDutyTimeId == DutyTimeId.None)
			{
				throw new InvalidOperationException("No duty time selected!");
			}

			// Alarms left from earlier phases are dropped without confirmation events.
			currentAlarms.Clear();

			foreach (var troopMember in troopMembers)
			{
				troopMember.StartOperation();
			}

			// Drawback mode puts the troop into Attack instead of Operation and queues the
			// matching command.
			if (IsDrawbackModeEnabled)
			{
				Status = TroopStatus.Attack;
				cmdQueue.Enqueue(Commands.StartAttack);
			}
			else
			{
				cmdQueue.Enqueue(Commands.StartOperation);
				Status = TroopStatus.Operation;
			}
		}
	}

	public void StartInStandby()
	{
		// Unlike StopOperation, members are not stopped; only status and the queued standby event
		// change.
		lock (syncRoot)
		{
			Status = TroopStatus.Standby;
			cmdQueue.Enqueue(Commands.StopOperation);
		}
	}

	public void MarkOperationTargetReached()
	{
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.MarkOperationTargetReached();
			}

			Status = TroopStatus.TargetReached;
			cmdQueue.Enqueue(Commands.MarkOperationTargetReached);
		}
	}

	public void StartDrawback(DrawbackReason reason = DrawbackReason.None)
	{
		// Status and reason take effect immediately; the StartDrawback event follows on the next
		// Operate.
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.StartDrawback();
			}

			Status = TroopStatus.Drawback;
			drawbackReason = reason;
			cmdQueue.Enqueue(Commands.StartDrawback);
		}
	}

	public void StopOperation()
	{
		// Members are stopped and the troop returns to Standby, but it stays active, so Operate
		// keeps running its members.
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.StopOperation();
			}

			Status = TroopStatus.Standby;
			cmdQueue.Enqueue(Commands.StopOperation);
		}
	}

	public void CancelOperation()
	{
		// Status changes at once, but isActive only turns false when Operate handles the queued
		// command.
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.StopOperation();
			}

			Status = TroopStatus.Canceled;
			cmdQueue.Enqueue(Commands.CancelOperation);
		}
	}

	public void FinishOperation()
	{
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.StopOperation();
			}

			Status = TroopStatus.Finished;
			cmdQueue.Enqueue(Commands.FinishOperation);
		}
	}

	public void SignOut()
	{
		lock (syncRoot)
		{
			Status = TroopStatus.SignedOut;
			cmdQueue.Enqueue(Commands.SignOut);
		}
	}

	public void ConfirmAlarm()
	{
		// Nothing is queued without a pending alarm; each call queues one confirmation, so two
		// calls confirm the two oldest alarms.
		lock (syncRoot)
		{
			if (!currentAlarms.IsEmpty)
			{
				cmdQueue.Enqueue(Commands.ConfirmAlarm);
			}
		}
	}

	public void Tune(decimal value, CbxEventType tuneEventType = CbxEventType.Tuning)
	{
		// Forwards the same value and event type to every member; no troop-level event is raised.
		lock (syncRoot)
		{
			foreach (var troopMember in troopMembers)
			{
				troopMember.Tune(value, tuneEventType);
			}
		}
	}

	public void LogBatteryWarning()
	{
		lock (syncRoot)
		{
			cmdQueue.Enqueue(Commands.LogBattWarning);
		}
	}

	/// <summary>
	/// Member events are re-raised with the troop number, so the member number in the event args is
	/// not passed on.
	/// </summary>
	private void TroopMember_ActionOccurred(object sender, TroopMemberActionEventArgs e)
	{
		OnActionOccurred(e.TimeStamp, Number, e.EventType, e.Args);
	}
}
