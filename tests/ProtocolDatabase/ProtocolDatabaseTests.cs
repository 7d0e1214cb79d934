using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Syvetra.Tools;
using Tests.Device;
using Tests.Engine;

namespace Tests.ProtocolDatabase;

/// <summary>
/// The database keeps its fixed device path (/mnt/userdata/db/protocol.db), so these run only inside
/// stubs/device/sandbox.sh (as .ci/run does); elsewhere they are skipped.
/// </summary>
public class ProtocolDatabaseTests
{
    private readonly CbProtocolDatabase database = CbProtocolDatabase.Instance;

    /// <summary>A fresh file with the schema of the migration that the device process applies on first start.</summary>
    public ProtocolDatabaseTests()
    {
        if (Environment.GetEnvironmentVariable("DEVICE_SANDBOX") == null)
        {
            return;
        }
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.GetDirectoryName(CbCommon.DataBaseFilename)!);
        File.Delete(CbCommon.DataBaseFilename);
        var contextType = typeof(CbProtocolDatabase).Assembly.GetType("Checkbox20_ProtocolDatabase.CbDbContext")!;
        using var context = (DbContext)Activator.CreateInstance(contextType, CbCommon.DataBaseFilename)!;
        context.Database.Migrate();
    }

    /// <summary>The calls of 002 OperationContext.Engine_ActionOccurred.</summary>
    private void Write(CbxEngine engine, TroopActionEventArgs e)
    {
        switch (e.EventType)
        {
            case CbxEventType.TroopOpening:
                database.StartTransaction();
                if (!database.IsOperationActive)
                {
                    database.AddOperation(e.TimeStamp, new Version((string)e.Args!["version"]));
                }
                database.AddTroopToActiveOperation(int.Parse((string)e.Args!["troopNumber"]), 0, 0, 0, 0, 0, "");
                break;
            case CbxEventType.TroopTransponderSearch:
                database.AddTroopMember(e.TroopNumber, int.Parse((string)e.Args!["memberNumber"]), string.Empty, string.Empty, string.Empty, null, false);
                break;
            case CbxEventType.TroopOpeningFinished:
                var troop = engine.OpeningTroop!;
                database.UpdateTroopOfActiveOperation(troop.Number, (int)troop.Type, (int)troop.SelectedDutyTime.TotalMinutes, (int)troop.SelectedDutyTimeId, (int)troop.SelectedPressure, (int)troop.SelectedPressureReserve, "bar");
                foreach (var member in troop.Member)
                {
                    database.UpdateTroopMember(troop.Number, member.Number, member.Name, member.Transponder.Serial, member.Transponder.Uid, member.Transponder.ExpiryDate, member.Transponder.IsBosNumber);
                }
                database.EndTransaction(false);
                break;
            case CbxEventType.TroopDestroyed:
                if (engine.Troops.Count == 0)
                {
                    database.EndOperation(e.TimeStamp);
                }
                break;
        }
        database.AddEvent(e.TimeStamp, e.TroopNumber, e.EventType, e.Args?.ToString());
    }

    [DeviceFact]
    public void EngineEvents_AreStored_ReplayedOnRecovery_AndReadBackForTheWorkbench()
    {
        var t0 = CbxEngineTests.T0;
        var engine = new CbxEngine(CbxEngineTests.Parameter());
        engine.ActionOccurred += (_, e) => Write(engine, e);

        var first = CbxEngineTests.Register(engine, database.GetNextTroopNumber(), t0, "Operation", "Anna");
        engine.Operate(t0);
        Assert.True(database.IsOperationActive);
        var second = CbxEngineTests.Register(engine, database.GetNextTroopNumber(), t0.AddMinutes(1), "Standby", "Bert", "Carl");
        engine.Operate(t0.AddMinutes(1));
        engine.Operate(t0.AddMinutes(15));
        first.ConfirmAlarm();
        engine.Operate(t0.AddMinutes(16));
        Assert.Equal(2, second.Number);

        // recovery after a restart (OperationContext.PerformRecovery)
        var recovered = new CbxEngine(CbxEngineTests.Parameter());
        foreach (var troop in database.GetLastOperation()!.Troops)
        {
            foreach (var dbEvent in troop.Events)
            {
                recovered.AddAction(new TroopActionEventArgs(dbEvent.TimeStamp, troop.TroopNumber, dbEvent.EventType, new TTKeyValueStr('|', '~', dbEvent.EventArgs)));
            }
        }
        engine.Operate(t0.AddMinutes(17));
        recovered.Operate(t0.AddMinutes(17));
        Assert.Equal(engine.Troops.Select(Describe), recovered.Troops.Select(Describe));

        first.FinishOperation();
        engine.Operate(t0.AddMinutes(20));
        engine.DestroyTroop(t0.AddMinutes(21), 1);
        engine.DestroyTroop(t0.AddMinutes(22), 2);
        Assert.False(database.IsOperationActive);

        // the Workbench asks for the ids of operations from its newest end time on, then for each protocol
        Assert.Empty(database.GetAllUniqeOperationIdsFrom(t0.AddMinutes(1).LocalDateTime));
        var id = (string)Assert.Single(database.GetAllUniqeOperationIdsFrom(t0.AddMinutes(-1).LocalDateTime))["ID"];
        var protocol = new TTKeyValueStr(database.GetOperationsKeyValueStringOfId(id).ToString());

        Assert.Equal("01.01.2026 10:00:00", (string)protocol["START"]);
        Assert.Equal("01.01.2026 10:22:00", (string)protocol["END"]);
        Assert.Equal("1", (string)protocol["DUTY_NR"]);
        Assert.Equal(id, (string)protocol["UNIQUE_DUTY_ID"]);
        var troops = protocol["TROOPS"].Array;
        Assert.Equal(new[] { "1 30 180 bar", "2 30 180 bar" }, troops.Select(t => $"{(string)t["NR"]} {(string)t["SEL_DUTY"]} {(string)t["PRESS"]} {(string)t["PRESS_UNIT"]}"));
        Assert.Equal(new[] { "Anna S11 U11" }, troops[0]["MEMBER"].Array.Select(m => $"{(string)m["NAME"]} {(string)m["SERIAL"]} {(string)m["UID"]}"));
        Assert.Equal(new[] { "Bert S21 U21", "Carl S22 U22" }, troops[1]["MEMBER"].Array.Select(m => $"{(string)m["NAME"]} {(string)m["SERIAL"]} {(string)m["UID"]}"));
        Assert.Equal(new[] { "19", "20", "23", "22", "18", "1", "3", "16", "4", "17", "24" }, troops[0]["EVENTS"].Array.Select(e => (string)e["TYPE"]));
        Assert.Equal(new[] { "19", "20", "20", "23", "22", "18", "2", "17" }, troops[1]["EVENTS"].Array.Select(e => (string)e["TYPE"]));
        var alarm = troops[0]["EVENTS"].Array[6];
        Assert.Equal("01.01.2026 10:15:00", (string)alarm["TIME"]);
        Assert.Equal("LEVEL~1|PRESSURE~117|UNIT~bar|", (string)alarm["ARGS"]);
    }

    [DeviceFact]
    public void Overview_AndProtocolOfUnknownId_WithoutTroops()
    {
        database.AddOperation(CbxEngineTests.T0, new Version(1, 0));

        var overview = Assert.Single(database.GetAllOperationsOverviewKeyValueString());
        Assert.Equal("0", (string)overview["TROOPS"]);
        var protocol = database.GetOperationsKeyValueStringOfId(Guid.NewGuid().ToString());
        Assert.Empty(protocol["TROOPS"].Array);
    }

    private static string Describe(Troop t) =>
        $"{t.Number} {t.Status} {t.MemberCount} {t.RemainingPressure} {t.RemainingDutyTime} {t.AlarmLevel?.Id}";
}
