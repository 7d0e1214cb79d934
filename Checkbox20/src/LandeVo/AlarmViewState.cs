/*
 * Hosts the alarm form for an injected alarm and troop. Standby is disabled from Entry until Exit
 * enables it again. Do resends the form on each Refresh command. Once the inner state named
 * "AlarmViewCompleted" is current, Do clears CbSystem.IsAlarmEnabled, confirms the troop's alarm
 * and returns "Completed".
 */
using System;
using CbRemote;
using Checkbox20.Engine;
using Checkbox20;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AlarmViewState : State
  {
    #region private variables

    /// <summary>
    /// Starts false and is not set in Entry, so the alarm form is sent only after a Refresh command
    /// arrives.
    /// </summary>
    private bool newView;

    private Engine.Alarm alarm;

    private Troop troop;

    #endregion
    #region public override methormethod

    protected override string Entry()
    {
      CbSystem.GetInstance(SystemStatus.Master).PowerManagement.UpdateStandbyTimer();
      CbSystem.GetInstance(SystemStatus.Master).PowerManagement.ChangeStandbyMode(StandbyMode.Disabled);

      if(this.ExistsVar("alarm") == true)
      {
        this.alarm = this.GetVar<Engine.Alarm>("alarm");
      }

      // The fields keep their values between entries, so this throws only if no entry so far has
      // found the var.
      if(this.alarm == null)
      {
        throw new ArgumentNullException("alarm was not injected for the alarm-view!");
      }

      if(this.ExistsVar("troop") == true)
      {
        this.troop = this.GetVar<Troop>("troop");
      }

      if(this.troop == null)
      {
        throw new ArgumentNullException("troop was not injected for the alarm-view!");
      }

      CbRemote.UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Operation, this.troop);
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.GetCommand<MainCommands>() == MainCommands.Refresh)
      {
        this.newView = true;
      }

      if(this.newView == true)
      {
        this.newView = false;
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.AlarmForm, this.troop, this.alarm);
      }

      if(this.CurrentInnerState.Name == "AlarmViewCompleted")
      {
        CbSystem.IsAlarmEnabled = false;
        this.troop.ConfirmAlarm();
        return "Completed";
      }

      return base.Do();
    }

    protected override void Exit()
    {
      CbSystem.GetInstance(SystemStatus.Master).PowerManagement.ChangeStandbyMode(StandbyMode.Enabled);
      base.Exit();
    }
    #endregion
  }
}
