using Checkbox20.Engine;
using Tests.Device;
using Checkbox20_ProtocolDatabase;
using View = Checkbox20.CbRemote.UiViewId;
using Notice = Checkbox20.CbRemote.UiNotificationId;
using Menu = Checkbox20.CbRemote.UiMenuEntries;
using static Tests.Troops.RegisterTroopTests;

namespace Tests.Troops;

/// <summary>
/// Alarms, signing a troop out, aborting, removing it; the operation ends with the last troop.
/// </summary>
[Collection("TroopDevice")]
public class AlarmAndSignOutTests
{
    [DeviceFact]
    public void Alarms_AreShownWithSignalAndSpeech_AndConfirmedInOrder()
    {
        // The collection makes these classes run one after another, since they all use the static
        // CbProtocolDatabase.Instance.
        using var device = new Device(p =>
        {
            p.SafetySquadRequired.Value = 0;
            // The large step lets the two downs below reach the reserve in one tune.
            p.PRESS_CHANGE_STEP.Value = 100;
        });
        // a paired Bluetooth speaker for the speech (bluetoothctl shim)
        File.WriteAllText($"{device.Root}/run/device-sandbox/state/bt.devices", "00:11:22:33:44:55 Speaker\n");
        File.WriteAllText($"{device.Root}/run/device-sandbox/state/bt.paired", "00:11:22:33:44:55\n");
        string buzzer = $"{device.Root}/sys/class/pwm/pwmchip2/pwm0/period";
        // The period is read while silent. Every alarm below must change it.
        string silent = File.ReadAllText(buzzer);
        Register(device, 0, "1001", "1002");
        device.WaitView(View.SelectionMask);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Operation);

        // tuned down to the reserve: the alarm levels 33 %, 66 % and 100 % are passed at once
        device.Key("ok");
        device.Choose(Menu.Tune);
        device.WaitView(View.PressureChange);
        device.Key("down", "down", "ok");
        foreach (var (alarm, speech) in new[] { (AlarmId.Alarm1, "Alarm-1-Trupp-1-Alarm-1"), (AlarmId.Alarm2, "Alarm-2-Trupp-1-Alarm-2"), (AlarmId.ZeroAlarm, "Alarm-Trupp-1-Alarm") })
        {
            // TYPE carries the AlarmId number. The forms must come in this order.
            device.WaitView(View.AlarmForm, s => s["TYPE"] == ((int)alarm).ToString());
            Assert.NotEqual(silent, File.ReadAllText(buzzer));
            // Polls the shim log for up to 5 s for an aplay line with this alarm's speech file.
            Assert.True(SpinWait.SpinUntil(() => device.Shims().Any(l => l.Contains($"aplay") && l.Contains(speech)), 5000), $"no speech {speech}");
            device.Key("ok", "ok");
        }
        device.WaitTroops(TroopStatus.Operation);

        // Keeps only types 3 and 16 in protocol order. Three alarms give three of each, with every
        // 3 before any 16.
        var events = Device.Events(device.Protocol()["TROOPS"].Array.Single()).Where(e => e is "3" or "16");
        Assert.Equal(new[] { "3", "3", "3", "16", "16", "16" }, events);
    }

    [DeviceFact]
    public void SignOut_ByTheMembersTags_WithCancelAndStranger_ThenRemoved_EndsTheOperation()
    {
        using var device = new Device(p => p.SafetySquadRequired.Value = 0);
        Register(device, 1, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);

        device.Tag("1001");
        device.WaitView(View.UnregisterToop);
        device.Key("cancel");
        device.WaitTroops(TroopStatus.Standby);
        // After the cancel the troop is still Standby, so the sign-out view opens again from the
        // first tag.
        device.Tag("1001");
        device.WaitView(View.UnregisterToop);
        device.Tag("9999");
        device.WaitNotice(Notice.NotATroopMember);
        device.Key("ok");
        device.WaitView(View.UnregisterToop);
        // Tagging 1002 alone finishes the troop: the second 1001 tag still counts after the
        // stranger's notice.
        device.Tag("1002");
        device.WaitTroops(TroopStatus.Finished);

        device.Key("ok");
        device.Choose(Menu.SignOut);
        device.WaitView(View.Idle);
        Assert.False(CbProtocolDatabase.Instance.IsOperationActive);
        var protocol = device.Protocol();
        Assert.NotEqual("", (string)protocol["END"]);
        // Type 5 is what the abort test expects for every canceled troop. Here only one 4 and no 5
        // may appear.
        Assert.Equal(new[] { "4" }, Device.Events(protocol["TROOPS"].Array.Single()).Where(e => e is "4" or "5"));
    }

    [DeviceFact]
    public void FinishedTroop_IsRemovedAfterTheLogoutTimeout()
    {
        using var device = new Device(p =>
        {
            p.SafetySquadRequired.Value = 0;
            // A short timeout lets the finished troop go within the wait, with no key pressed.
            p.LogoutTimeoutTime.Value = 3;
        });
        Register(device, 1, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);
        device.Tag("1001");
        device.WaitView(View.UnregisterToop);
        device.Tag("1002");
        device.WaitTroops(TroopStatus.Finished);

        // Idle comes from the timeout alone, and the last troop leaving ends the operation.
        device.WaitView(View.Idle);
        Assert.False(CbProtocolDatabase.Instance.IsOperationActive);
    }

    [DeviceFact]
    public void AbortCombo_CancelsTheSelectedTroop_ThenAll()
    {
        using var device = new Device(p => p.SafetySquadRequired.Value = 0);
        Register(device, 1, "1001", "1002");
        device.WaitTroops(TroopStatus.Standby);
        Register(device, 1, "2001", "2002");
        device.WaitTroops(TroopStatus.Standby, TroopStatus.Standby);

        // The combo's first ok cancels only the selected (first) troop.
        device.Key("hold transponder+cancel 3");
        device.WaitNotice(Notice.CancelOperation);
        device.Key("ok");
        device.WaitTroops(TroopStatus.Canceled, TroopStatus.Standby);
        device.Key("hold transponder+cancel 3");
        device.WaitNotice(Notice.CancelOperation);
        // Down and ok picks the notice's other choice, which cancels every troop. The troop
        // already canceled stays Canceled.
        device.Key("down", "ok");
        device.WaitTroops(TroopStatus.Canceled, TroopStatus.Canceled);

        Assert.All(device.Protocol()["TROOPS"].Array, t => Assert.Contains("5", Device.Events(t)));
    }
}
