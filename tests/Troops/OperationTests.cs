using Checkbox20.Engine;
using Tests.Device;
using Syvetra.Tools;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;
using Menu = Checkbox20.CbRemote.UiMenuEntries;
using static Tests.Troops.RegisterTroopTests;

namespace Tests.Troops;

/// <summary>
/// The operation overview and each troop's action menu.
/// </summary>
[Collection("TroopDevice")]
public class OperationTests
{
    /// <summary>
    /// Keeps only the given event types of the troop, in protocol order.
    /// </summary>
    private static string[] Types(TTKeyValueStr troop, params string[] types) => Device.Events(troop).Where(types.Contains).ToArray();

    [DeviceFact]
    public void SafetyTroop_ToOperation_AsksToRevert_AndBackToStandby()
    {
        using var device = new Device();
        Register(device, 2, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);

        device.Key("ok");
        device.Choose(Menu.ChangeToOperation);
        // A safety troop sent to operation asks first. Cancel keeps the Safety type, and ok
        // reverts it to Default further down.
        device.WaitNotice(Notice.RevertSafetyTroop);
        device.Key("cancel");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        Assert.Contains($"TYPE={(int)TroopType.Safety}", device.WaitTroops(TroopStatus.Operation)["TEAM"]);

        device.Key("ok");
        device.Choose(Menu.ChangeToStandby);
        device.WaitView(View.EditOperation, s => s["STATE"] == ((int)TroopStatus.Standby).ToString());
        device.Choose(Menu.ChangeToOperation);
        device.WaitNotice(Notice.RevertSafetyTroop);
        device.Key("ok");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        Assert.Contains($"TYPE={(int)TroopType.Default}", device.WaitTroops(TroopStatus.Operation)["TEAM"]);

        // Each of the two changes to Operation and back writes one event, alternating.
        Assert.Equal(new[] { "2", "1", "2", "1" }, Types(device.Protocol()["TROOPS"].Array.Single(), "1", "2"));
    }

    [DeviceFact]
    public void TargetReached_AndDrawbackWithItsReason()
    {
        using var device = new Device(p =>
        {
            p.SafetySquadRequired.Value = 0;
            p.DRAWBACK_MODE_ESZ_1.Value = 1;
        });
        Register(device, 0, "1001", "1002");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Attack);
        Register(device, 0, "2001", "2002");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Attack, TroopStatus.Attack);

        device.Key("ok");
        device.Choose(Menu.TargetReached);
        device.WaitView(View.TroopMemberTargetReached);
        device.Key("ok");
        device.WaitTroops(TroopStatus.TargetReached, TroopStatus.Attack);
        // Down selects the second troop in the overview.
        device.Key("down", "ok");
        device.Choose(Menu.ChangeToDrawback);
        device.WaitView(View.DrawbackForm);
        // Down picks the second reason, which shows as "2" in the drawback's ARGS.
        device.Key("down", "ok");
        device.WaitTroops(TroopStatus.TargetReached, TroopStatus.Drawback);

        var troops = device.Protocol()["TROOPS"].Array;
        // The first troop only reached the target, so it has a 13 and no 8.
        Assert.Equal(new[] { "13" }, Types(troops[0], "8", "13"));
        var drawback = troops[1]["EVENTS"].Array.Single(e => (string)e["TYPE"] == "8");
        Assert.Contains("2", (string)drawback["ARGS"]);
    }

    [DeviceFact]
    public void StartPressureCaptured_Tuned_AndEndPressureCapturedAtSignOut()
    {
        using var device = new Device(p =>
        {
            p.SafetySquadRequired.Value = 0;
            // Both detections on make the pressure view appear at registration and again at
            // sign-out.
            p.PRESS_START_DETECTION.Value = 1;
            p.PRESS_END_DETECTION.Value = 1;
        });
        Register(device, 0, "1001", "1002");
        device.WaitView(View.PressureChange);
        // One up from the default cylinder's 200 bar gives the 210 asserted below.
        device.Key("up", "ok");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Operation);

        device.Key("ok");
        device.Choose(Menu.Tune);
        device.WaitView(View.PressureChange);
        // Two downs from 210, asserted below as at most 190.
        device.Key("down", "down", "ok");
        device.WaitTroops(TroopStatus.Operation);

        device.Tag("1001");
        device.WaitView(View.UnregisterToop);
        device.Tag("1002");
        device.WaitView(View.PressureChange);
        device.Key("ok");
        device.WaitTroops(TroopStatus.Finished);

        var troop = device.Protocol()["TROOPS"].Array.Single();
        // one event per member
        Assert.Equal(new[] { "9", "9", "6", "6", "10", "10" }, Types(troop, "6", "9", "10"));
        // ARGS is a nested pair list with '|' and '~' as separators. The events come in order 9,
        // 9, 6, 6, so index 2 is the first tune.
        var pressures = troop["EVENTS"].Array.Where(e => (string)e["TYPE"] is "9" or "6").Select(e => new TTKeyValueStr('|', '~', (string)e["ARGS"])).Select(a => decimal.Parse((string)a["PRESSURE"])).ToArray();
        Assert.Equal(210m, pressures[0]);
        Assert.True(pressures[2] <= 190m, $"tuned to {pressures[2]}");
    }

    [DeviceFact]
    public void AttributesFromTheWizard_AndTheMenu_AreRecorded()
    {
        using var device = new Device(p => p.SafetySquadRequired.Value = 0);
        Register(device, 0, "1001", "1002");
        var first = device.WaitView(View.SelectionMask);
        device.Key("down", "ok");
        // Choosing a value moves on to the next attribute's page, so the header changes. Cancel
        // returns to the first page.
        device.WaitView(View.SelectionMask, s => s["HEADER"] != first["HEADER"]);
        device.Key("cancel");
        device.WaitView(View.SelectionMask, s => s["HEADER"] == first["HEADER"]);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Operation);

        device.Key("ok");
        device.Choose(Menu.EditAttributes);
        device.WaitView(View.SelectionMask, s => s["HEADER"] == "Attribute");
        device.Key("ok");
        device.WaitView(View.SelectionMask, s => s["HEADER"] == first["HEADER"]);
        device.Key("down", "ok");
        device.WaitView(View.SelectionMask, s => s["HEADER"] == "Attribute");
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Operation);

        var attributes = device.Protocol()["TROOPS"].Array.Single()["EVENTS"].Array.Where(e => (string)e["TYPE"] == "12")
            .Select(e => new TTKeyValueStr('|', '~', (string)e["ARGS"])).Select(a => $"{(string)a["NAME"]}={(string)a["VALUE"]}");
        // The VALUE of each entry on the first page, in page order.
        var texts = Device.Names(first["DATA"], "VALUE");
        Assert.Equal(new[] { $"{first["HEADER"]}={texts[0]}", $"{first["HEADER"]}={texts[1]}" }, attributes);
    }

    [DeviceFact]
    public void TroopAndMemberDetails_TuneOneMember()
    {
        using var device = new Device(p => p.SafetySquadRequired.Value = 0);
        Register(device, 1, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);

        device.Key("ok");
        device.Choose(Menu.ShowTroopDetailView);
        device.WaitView(View.TroopDetail);
        // Down and ok opens the second member, whose name M1002 the tune event must carry.
        device.Key("down", "ok");
        device.WaitView(View.MemberDetail);
        device.Key("up", "ok");
        device.WaitView(View.PressureChange);
        // Down and ok lowers this member's pressure and returns to its detail.
        device.Key("down", "ok");
        device.WaitView(View.MemberDetail);
        device.Key("ok");
        device.WaitView(View.TroopDetail);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Standby);

        var tune = device.Protocol()["TROOPS"].Array.Single()["EVENTS"].Array.Single(e => (string)e["TYPE"] == "6");
        Assert.Contains("MNAME~M1002", (string)tune["ARGS"]);

        // The line chosen in a larger troop is kept within a smaller troop's members.
        Register(device, 1, "2001", "2002", "2003");
        device.WaitTroops(TroopStatus.Standby, TroopStatus.Standby);
        device.Key("down", "ok");
        device.Choose(Menu.ShowTroopDetailView);
        device.WaitView(View.TroopDetail);
        // The cursor is left on the second line of the three-member troop.
        device.Key("down", "cancel");
        device.WaitTroops(TroopStatus.Standby, TroopStatus.Standby);
        // The two-member troop must open its detail with the line still inside its members, so ok
        // reaches a member.
        device.Key("up", "ok");
        device.Choose(Menu.ShowTroopDetailView);
        device.WaitView(View.TroopDetail, s => s["NAME"] == "1");
        device.Key("ok");
        device.WaitView(View.MemberDetail);
    }
}
