using Checkbox20.Engine;
using Tests.Device;
using Checkbox20_CommonTypes;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;

namespace Tests.Troops;

/// <summary>
/// A troop registered with the transponder key, from Idle or the overview.
/// </summary>
[Collection("TroopDevice")]
public class RegisterTroopTests
{
    /// <summary>
    /// Members by tag, the first duty time and cylinder, then the line of the member list:
    /// 0 operation, 1 standby, 2 safety troop.
    /// </summary>
    internal static void Register(Device device, int line, params string[] serials)
    {
        // The first tag starts the registration. Each ok takes the first duty time and the first
        // cylinder.
        device.Tag(serials[0]);
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("ok");
        // Before the next tag, the list must show every serial tagged so far (serials[..i]
        // includes the one just added). This keeps a fast tag from getting lost.
        for (int i = 1; i <= serials.Length; i++)
        {
            device.WaitMembers(serials[..i]);
            if (i < serials.Length)
            {
                device.Tag(serials[i]);
            }
        }
        for (int i = 0; i < line; i++)
        {
            device.Key("down");
        }
        // The line is checked against SELECTED before ok, so a lost key fails here and cannot
        // register another troop type.
        device.WaitView(View.TroopMemberList, s => s["SELECTED"] == line.ToString());
        device.Key("ok");
    }

    [DeviceFact]
    public void SafetyTroop_FromIdle_IsInTheOverviewAndTheProtocol()
    {
        using var device = new Device();
        Register(device, 2, "1001", "1002");

        var screen = device.WaitTroops(TroopStatus.Standby);
        Assert.Contains($"TYPE={(int)TroopType.Safety}", screen["TEAM"]);
        var troop = device.Protocol()["TROOPS"].Array.Single();
        // These defaults come from the first duty time and the first cylinder: troop 1, 30, 200
        // bar.
        Assert.Equal("1 30 200 bar", $"{(string)troop["NR"]} {(string)troop["SEL_DUTY"]} {(string)troop["PRESS"]} {(string)troop["PRESS_UNIT"]}");
        // The members are listed in tag order, with the names and UIDs their tags carry.
        Assert.Equal(new[] { "M1001 1001 U1001", "M1002 1002 U1002" }, troop["MEMBER"].Array.Select(m => $"{(string)m["NAME"]} {(string)m["SERIAL"]} {(string)m["UID"]}"));
    }

    [DeviceFact]
    public void EachMemberNotice_AndCancel_RollsTheTroopBack()
    {
        using var device = new Device();
        Register(device, 2, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);

        device.Tag("2001");
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("ok");
        device.WaitMembers("2001");
        device.Tag("1001");
        // A member of another troop is refused and the list is left unchanged.
        device.WaitNotice(Notice.DuplicateMember);
        device.Key("ok");
        device.WaitMembers("2001");
        device.Tag("2002");
        device.WaitMembers("2001", "2002");
        // Tagging a member already in this list takes it out again.
        device.Tag("2002");
        device.WaitMembers("2001");
        // An expired tag is refused with its own notice.
        device.Tag("2009", expire: "01.01.2020");
        device.WaitNotice(Notice.G26Transponder);
        device.Key("ok");
        device.WaitMembers("2001");
        // Lifting the tag from the reader without a new one gives the invalid notice.
        device.Key("lift", "transponder");
        device.WaitNotice(Notice.InvalidTransponder);
        device.Key("ok");
        device.WaitMembers("2001");
        device.Tag("2002");
        device.WaitMembers("2001", "2002");
        device.Tag("2003");
        device.WaitMembers("2001", "2002", "2003");
        // A fourth tag is refused. The three members stay.
        device.Tag("2004");
        device.WaitNotice(Notice.TroopIsFull);
        device.Key("ok");
        device.WaitMembers("2001", "2002", "2003");
        // Cancel drops the whole troop, so only troop 1 is left in the protocol.
        device.Key("cancel");

        device.WaitTroops(TroopStatus.Standby);
        Assert.Equal(new[] { "1" }, device.Protocol()["TROOPS"].Array.Select(t => (string)t["NR"]));
    }

    [DeviceFact]
    public void BosTally_ATagWithoutItsNumberIsInvalid()
    {
        using var device = new Device(p => p.BOS_TALLY_SUPPORT.Value = 1);
        // With BOS tally on, a name without digits is refused. The numeric name below is taken.
        device.Tag("1001", name: "ANNA");
        device.WaitNotice(Notice.InvalidTransponder);
        device.Key("ok");
        device.WaitView(View.Idle);
        device.Tag("1001", name: "123456");
        device.WaitView(View.DutyTimeSelect);
    }

    [DeviceFact]
    public void TooFewMembers_NoSafetyTroop_AndTheTroopLimit_AreRefused()
    {
        using var device = new Device(p => p.MAX_TRP_COUNT.Value = 1);
        device.Tag("1001");
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("ok");
        device.WaitMembers("1001");
        // One member is too few.
        device.Key("ok");
        device.WaitNotice(Notice.TroopNeedMoreMember);
        device.Key("ok");
        device.Tag("1002");
        device.WaitMembers("1001", "1002");
        device.Key("ok");
        device.WaitNotice(Notice.SafetySquadRequired);
        device.Key("ok");
        device.WaitMembers("1001", "1002");
        device.Key("down", "down", "ok");
        device.WaitTroops(TroopStatus.Standby);

        // a second troop would exceed MAX_TRP_COUNT
        device.Tag("2001");
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("ok");
        // The troop limit is checked only after duty time and cylinder, not at the tag.
        device.WaitNotice(Notice.MaxTroops);
        device.Key("ok");
        device.WaitTroops(TroopStatus.Standby);
        Assert.Single(device.Protocol()["TROOPS"].Array);
    }

    [DeviceFact]
    public void LongDutyTime_NoticeAndSecondCylinder_AfterACanceledRegistration()
    {
        using var device = new Device();
        device.Tag("1001");
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("cancel");
        device.WaitView(View.Idle);
        // Canceling at the cylinder leaves no operation stored.
        Assert.Empty(Checkbox20_ProtocolDatabase.CbProtocolDatabase.Instance.GetAllUniqeOperationIdsFrom(DateTime.MinValue));

        device.Tag("1001");
        device.WaitView(View.DutyTimeSelect);
        // The second duty time brings the long-duty notice, and the second cylinder follows,
        // giving 60 and 300.
        device.Key("down", "ok");
        device.WaitNotice(Notice.LongDuty);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("down", "ok");
        device.WaitMembers("1001");
        device.Tag("1002");
        device.WaitMembers("1001", "1002");
        device.Key("down", "down", "ok");

        device.WaitTroops(TroopStatus.Standby);
        var troop = device.Protocol()["TROOPS"].Array.Single();
        Assert.Equal("60 300", $"{(string)troop["SEL_DUTY"]} {(string)troop["PRESS"]}");
    }

    [DeviceFact]
    public void OneDutyTimeAndAPresetCylinder_AreTakenWithoutAsking()
    {
        using var device = new Device(p =>
        {
            // With a single duty time and a preset cylinder, neither choice is shown. The telegram
            // check below confirms this.
            p.EINSATZ_T_2.Value = p.EINSATZ_T_3.Value = p.EINSATZ_T_4.Value = 0;
            p.PRESS_AIR_BOTTLE_TYP_1.Value = 2;
        });
        device.Tag("1001");
        device.WaitMembers("1001");
        device.Tag("1002");
        device.WaitMembers("1001", "1002");
        device.Key("down", "down", "ok");

        device.WaitTroops(TroopStatus.Standby);
        var troop = device.Protocol()["TROOPS"].Array.Single();
        Assert.Equal("30 300", $"{(string)troop["SEL_DUTY"]} {(string)troop["PRESS"]}");
        Assert.DoesNotContain(device.Telegrams(), t => t.StartsWith("UI view " + View.DutyTimeSelect) || t.StartsWith("UI view " + View.AirCylinderSelect));
    }

    [DeviceFact]
    public void NoDutyTimeConfigured_IsNoticedAndEndsTheRegistration()
    {
        // With every duty time at 0, the first tag ends in a notice and stores no operation.
        using var device = new Device(p => p.EINSATZ_T_1.Value = p.EINSATZ_T_2.Value = p.EINSATZ_T_3.Value = p.EINSATZ_T_4.Value = 0);
        device.Tag("1001");
        device.WaitNotice(Notice.NoDutyTimesConfigured);
        device.Key("ok");
        device.WaitView(View.Idle);
        Assert.Empty(Checkbox20_ProtocolDatabase.CbProtocolDatabase.Instance.GetAllUniqeOperationIdsFrom(DateTime.MinValue));
    }
}
