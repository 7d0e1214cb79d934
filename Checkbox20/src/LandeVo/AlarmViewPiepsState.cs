/*
 * Raises the audible alarm for an alarm and troop taken from state vars. Entry sets
 * CbSystem.IsAlarmEnabled, enables the alarm signal and starts a speech sequence, using a separate
 * speech command for the MemberLeftPool alarm. Do waits for OK ("Completed") or Cancel
 * ("Canceled"). Exit stops the signal and the speech sequence and may blink the green LED, but
 * leaves IsAlarmEnabled set.
 */
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;
using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
  internal class AlarmViewPiepsState : State
  {
    #region Private Constants & Consts

    /// <summary>
    /// Holds the id PlaySpeechSequence returns, which Exit needs to stop that same sequence.
    /// </summary>
    private int speechPlayId = -1;

    #endregion

    Engine.Alarm alarm;
    Troop troop;
    #region public override methormethod

    protected override string Entry()
    {
      this.alarm = this.GetVar<Engine.Alarm>("alarm");
      this.troop = this.GetVar<Troop>("troop");
      CbSystem.IsAlarmEnabled = true;
      DeviceControl.EnableAlarmSignal();
      if(this.alarm.Id == AlarmId.MemberLeftPool)
      {
        this.speechPlayId = DeviceControl.PlaySpeechSequence(Checkbox20_CommonTypes.SpeechCommand.MemberLeftPoolAlarm, this.troop.Number, (int)this.alarm.Id, 5, 3000);
      }
      else
      {
        this.speechPlayId = DeviceControl.PlaySpeechSequence(Checkbox20_CommonTypes.SpeechCommand.Alarm, this.troop.Number, (int)this.alarm.Id, 5, 3000);
      }

      return base.Entry();
    }

    protected override string Do()
    {
      if(this.GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
      {
        return "Completed";
      }

      if(this.GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
      {
        return "Canceled";
      }

      return base.Do();
    }

    protected override void Exit()
    {
      DeviceControl.DisableAlarmSignal();
      DeviceControl.StopSpeechSequence(this.speechPlayId);

      if(CbParameters.GetInstance().SuccessBlinkEnable.Value == 1)
      {
        DeviceControl.BlinkGreenLed(200, 2);
      }

      base.Exit();
    }
    #endregion
  }
}
