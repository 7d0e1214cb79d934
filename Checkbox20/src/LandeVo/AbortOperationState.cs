using System;
using System.Diagnostics;
using CbRemote;
using Checkbox20;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AbortOperationState : State
  {
    #region Private Constants & Consts

    private const int MenuEntriesCount = 3;

    #endregion

    #region private variables

    private bool newView = true;

    private readonly Stopwatch stopwatch = new Stopwatch();

    /// <summary>
    /// Entry doesn't reset this, so the highlighted line is kept from the previous visit.
    /// </summary>
    private int menuSelectedLineIdx;

    #endregion

    #region public override methormethod
    protected override string Entry()
    {
      this.stopwatch.Restart();
      this.newView = true;
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value)
      {
        return "Canceled";
      }

      if(this.newView == true)
      {
        this.newView = false;
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.NotificationForm, UiNotificationType.Warning, UiNotificationId.CancelOperation, UiNotificationButtons.YesNo, this.menuSelectedLineIdx);
      }

      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
      {
        this.stopwatch.Restart();
        if(--this.menuSelectedLineIdx < 0)
        {
          this.menuSelectedLineIdx = MenuEntriesCount - 1;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
      {
        this.stopwatch.Restart();
        if(++this.menuSelectedLineIdx >= MenuEntriesCount)
        {
          this.menuSelectedLineIdx = 0;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
      {
        switch(this.menuSelectedLineIdx)
        {
          case 0:
          {
            Troop? troop = null;
            if(this.ExistsVar("troop"))
            {
              troop = this.GetVar<Troop>("troop");
            }
            else
            {
              throw new ArgumentNullException("troop was not injected for the abort-operation-view!");
            }
            troop.CancelOperation();
            break;
          }

          case 1:
          {
            foreach(Troop t in OperationContext.Instance.Troops)
            {
              t.CancelOperation();
            }

            break;
          }

          case 2:
            return "Canceled";
        }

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
      this.stopwatch.Reset();
      base.Exit();
    }
    #endregion
  }
}
