using Checkbox20.Engine;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;

namespace Tests.Troops;

/// <summary>
/// J7-J9: a troop registered from Idle with the transponder key.
/// </summary>
[Collection("TroopDevice")]
public class RegisterTroopTests
{
    /// <summary>
    /// Members by tag, duty time and cylinder of the first, then the line of the member list:
    /// 0 operation, 1 standby, 2 safety troop.
    /// </summary>
    internal static void Register(Device device, int line, params string[] serials)
    {
        device.Tag(serials[0]);
        device.WaitView(View.DutyTimeSelect);
        device.Key("ok");
        device.WaitView(View.AirCylinderSelect);
        device.Key("ok");
        foreach (var serial in serials.Skip(1))
        {
            device.WaitView(View.TroopMemberList);
            device.Tag(serial);
        }
        device.WaitView(View.TroopMemberList, s => s["TEAM"].Split("FNAME").Length == serials.Length + 1);
        for (int i = 0; i < line; i++)
        {
            device.Key("down");
        }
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
        Assert.Equal("1 30 200 bar", $"{(string)troop["NR"]} {(string)troop["SEL_DUTY"]} {(string)troop["PRESS"]} {(string)troop["PRESS_UNIT"]}");
        Assert.Equal(new[] { "M1001 1001 U1001", "M1002 1002 U1002" }, troop["MEMBER"].Array.Select(m => $"{(string)m["NAME"]} {(string)m["SERIAL"]} {(string)m["UID"]}"));
    }
}
