/*
 * Sits between the operation engine and the protocol database. Callers ask it to create, finish,
 * clean or destroy troops and members, each stamped with the current time. The engine reports each
 * resulting action through ActionOccurred, and Engine_ActionOccurred writes the matching rows plus
 * an event record. The Last* properties hold the transponder, air tank and duty time chosen so
 * far, which CreateNewTroopMember consumes. If the database still marks an operation active at
 * construction, its stored events are replayed into the engine first.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Syvetra.Tools;

namespace Checkbox20;
internal class OperationContext
{
    private readonly CbProtocolDatabase database = CbProtocolDatabase.Instance;

    private CbxEngine engine;

    private const int SingingOutTimeout = 3000;

    static OperationContext _instance = null;
    public static OperationContext Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new();
            }
            return _instance;
        }
    }

    public bool IsOperationActive { get => database.IsOperationActive; }

    /// <summary>
    /// A non-null OpeningTroop marks a troop still being set up, between creation and finish or
    /// clean.
    /// </summary>
    public bool IsTroopOpening { get => engine.OpeningTroop != null; }

    public List<Troop> Troops { get => engine.Troops; }

    public Troop OpeningTroop { get { return engine.OpeningTroop; } }

    public AirTank LastSelectedAirTank { get; set; }

    public Transponder LastReadTransponder { get; set; }

    public TimeSpan LastSelectedDutyTime { get; set; }

    public DutyTimeId LastSelectedDutyTimeId { get; set; }

    public bool IsAnyAlarmActive
    {
        get
        {
            return engine.IsAnyAlarmActive;
        }
    }

    public int RegisterTroopMemberListMenuIndex { get; set; }

    public OperationContext()
    {
        var operationParameter = CbParameters.GetInstance().GetOperationParameter();
        engine = new(operationParameter);

        // ActionOccurred is subscribed only after recovery, so any actions the engine raises
        // during the replay reach no handler here and are not written back to the database.
        if (IsOperationActive)
        {
            PerformRecovery();
        }

        // Restores the saved list cursor position; the parameter must be a NumericPar<short> or
        // the cast throws.
        RegisterTroopMemberListMenuIndex = ((NumericPar<short>)CbParameters.GetInstance().TRP_CURSOR_POS).Value;

        engine.ActionOccurred += Engine_ActionOccurred;
    }

    /// <summary>
    /// Rebuilds the engine state. This function is used for recovery after power loss or crash. 
    /// </summary>
    private void PerformRecovery()
    {
        CbLogger.Info(GetType(), "PerformRecovery");
        var operation = database.GetLastOperation();
        foreach (var troop in operation.Troops)
        {
            foreach (var dbEvent in troop.Events)
            {
                // Events replay troop by troop, each troop's events in stored order. The stored
                // args string is parsed back by TTKeyValueStr using the '|' and '~' separators.
                engine.AddAction(new TroopActionEventArgs(dbEvent.TimeStamp, troop.TroopNumber, dbEvent.EventType, new TTKeyValueStr('|', '~', dbEvent.EventArgs)));
            }
        }
    }

    public void ReloadOperationParameter()
    {
        engine.ReloadOperationParameter(CbParameters.GetInstance().GetOperationParameter());
    }

    public string GetActions(int startIndex = 0)
    {
        return engine.GetActions(startIndex);
    }

    public void Operate(DateTimeOffset actTime)
    {
        engine.Operate(actTime);
    }

    public void CreateNewTroop()
    {
        engine.CreateNewTroop(DateTimeOffset.Now, database.GetNextTroopNumber());
    }

    public TroopMember CreateNewTroopMember()
    {
        // Needs an opening troop, since its Number is read for the next member number; the member
        // is built from the Last* values.
        return engine.CreateNewTroopMember(DateTimeOffset.Now, database.GetNextTroopMemberNumber(OpeningTroop.Number), LastReadTransponder, LastSelectedDutyTime, LastSelectedDutyTimeId, LastSelectedAirTank);
    }

    public void DestroyTroopMember(TroopMember troopMember)
    {
        engine.DestroyTroopMember(DateTimeOffset.Now, troopMember.Number);
    }

    public void CleanOpeningTroop(bool revertChanges)
    {
        engine.CleanOpeningTroop(DateTimeOffset.Now, revertChanges);
    }

    public void FinishOpeningTroop()
    {
        engine.FinishOpeningTroop(DateTimeOffset.Now);
    }

    public Troop GetTroopContainingTransponder(Transponder transponder)
    {
        // Returns null when no troop holds the transponder, and throws if more than one does.
        return Troops.SingleOrDefault(t => t.ContainsMemberOfTransponder(transponder));
    }

    public void DestroyTroop(Troop troop)
    {
        engine.DestroyTroop(DateTimeOffset.Now, troop.Number);
    }

    public void AddAttribute(DateTimeOffset timeStamp, int troopNumber, TTKeyValueStr args)
    {
        engine.AddAttribute(timeStamp, troopNumber, args);
    }

    public void Init()
    {
        LastReadTransponder = null;
        LastSelectedAirTank = null;
        // Only the transponder, air tank and duty time id are reset; LastSelectedDutyTime keeps
        // its value.
        LastSelectedDutyTimeId = DutyTimeId.Duty0;
    }

    private void Engine_ActionOccurred(object sender, TroopActionEventArgs e)
    {
        CbLogger.Info(GetType(), $"Troop {e.TroopNumber} raised event: {e.EventType} with args: {e.Args} at {e.TimeStamp}");
        switch (e.EventType)
        {
            case CbxEventType.TroopOpening:
                // Begins the transaction that lasts until the opening is finished or reverted,
                // creating the operation first if none is active. The troop row gets zeros and an
                // empty unit until TroopOpeningFinished writes the real values.
                database.StartTransaction();
                if (!IsOperationActive)
                {
                    CbLogger.Info(GetType(), $"Create new Operation with Number {database.GetNextOperationNumber()}");
                    database.AddOperation(e.TimeStamp, new Version((string)e.Args["version"]));
                }
                database.AddTroopToActiveOperation(int.Parse((string)e.Args["troopNumber"]), 0, 0, 0, 0, 0, "");
                break;

            case CbxEventType.TroopTransponderSearch:
                database.AddTroopMember(e.TroopNumber, int.Parse((string)e.Args["memberNumber"]), string.Empty, string.Empty, string.Empty, null, false);
                break;

            case CbxEventType.TroopMemberDestroyed:
                database.RemoveTroopMember(e.TroopNumber, int.Parse((string)e.Args["memberNumber"]));
                break;

            case CbxEventType.TroopOpeningCanceled:
                // Unlike the string args parsed elsewhere, this arg is unboxed as an int. Only the
                // value 1 calls EndTransaction(true); any other value makes no database call here.
                if ((int)e.Args["revertChanges"] == 1)
                {
                    database.EndTransaction(true);
                }
                break;
            case CbxEventType.TroopOpeningFinished:
                // Writes the troop's final settings and each member's transponder data, then ends
                // the opening transaction with false.
                database.UpdateTroopOfActiveOperation(OpeningTroop.Number, (int)OpeningTroop.Type, (int)OpeningTroop.SelectedDutyTime.TotalMinutes, (int)OpeningTroop.SelectedDutyTimeId, (int)OpeningTroop.SelectedPressure, (int)OpeningTroop.SelectedPressureReserve, CbParameters.GetInstance().GetPressureUnitString());
                foreach (var troopMember in OpeningTroop.Member)
                {
                    database.UpdateTroopMember(OpeningTroop.Number, troopMember.Number, troopMember.Name, troopMember.Transponder.Serial, troopMember.Transponder.Uid, troopMember.Transponder.ExpiryDate, troopMember.Transponder.IsBosNumber);
                }
                database.EndTransaction(false);
                break;
            case CbxEventType.AirTankChanged:
                // A troop not yet in Troops is taken to be the one being opened.
                var troopToUpdate = Troops.FirstOrDefault(t => t.Number == e.TroopNumber);
                if (troopToUpdate == null)
                {
                    troopToUpdate = OpeningTroop;
                }
                CbProtocolDatabase.Instance.UpdateTroopOfActiveOperation(troopToUpdate.Number, (int)troopToUpdate.Type, (int)troopToUpdate.SelectedDutyTime.TotalMinutes, (int)troopToUpdate.SelectedDutyTimeId, (int)troopToUpdate.SelectedPressure, (int)troopToUpdate.SelectedPressureReserve, CbParameters.GetInstance().GetPressureUnitString());
                break;
            case CbxEventType.TroopDestroyed:
                // The operation ends with the event's time stamp only when the last troop is gone.
                if (Troops.Count == 0)
                {
                    database.EndOperation(e.TimeStamp);
                }
                break;
            default:
                break;
        }

        // Every event is logged after its case-specific writes, so events between opening and
        // finish fall inside the open transaction. Null args are stored as null.
        database.AddEvent(e.TimeStamp, e.TroopNumber, e.EventType, e.Args?.ToString());
    }
}
