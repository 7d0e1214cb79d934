/*
 * Lists the attribute definitions available for the injected troop. On OK it injects the selected
 * one as the "attribute" var and returns an edit request chosen by its type. Args containing
 * "TroopMember" selects troop-member scope; otherwise operation-scope definitions are followed by
 * troop-scope ones. An active or suspended troop gets ManualAdd definitions, and any other status
 * gets Wizard ones. An empty result returns "NoAttributsAvailable", FUNCTION_TIMEOUT seconds
 * without a key return "Timeout", and Cancel returns "Canceled".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CbRemote;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AttributsListState : State
  {
    #region Constructor

    #endregion

    #region private variables

    private bool newView = true;
    private readonly Stopwatch stopwatch = new Stopwatch();

    private Engine.Troop? troop;

    private List<CbDbAttributeDef>? attributeDefs;

    private int selectedItemIndex;

    private int maxItemIndex;

    private bool isFirstViewSet;

    #endregion

    #region public override method
    protected override string Entry()
    {
      if(this.ExistsVar("troop") == true)
      {
        this.troop = this.GetVar<Engine.Troop>("troop");
      }

      if(this.troop is null)
      {
        throw new ArgumentNullException("troop was not injected for attribut edit!");
      }

      // Args is compared by its ToString text, so any argument object whose text contains
      // TroopMember selects this branch.
      if(this.Args is not null && this.Args!.ToString()!.Contains("TroopMember"))
      {
        this.attributeDefs = CbProtocolDatabase.Instance.GetAttributeDefs(AttributeScope.TroopMember, this.troop.Status == Engine.TroopStatus.Active || this.troop.Status == Engine.TroopStatus.Suspended ? AttributePresence.ManualAdd : AttributePresence.Wizard, null, true);
      }
      else
      {
        this.attributeDefs = CbProtocolDatabase.Instance.GetAttributeDefs(AttributeScope.Operation, this.troop.Status == Engine.TroopStatus.Active || this.troop.Status == Engine.TroopStatus.Suspended ? AttributePresence.ManualAdd : AttributePresence.Wizard, null, true);
        // List order, and so each line index, is operation scope first, then troop scope.
        this.attributeDefs.AddRange(CbProtocolDatabase.Instance.GetAttributeDefs(AttributeScope.Troop, this.troop.Status == Engine.TroopStatus.Active || this.troop.Status == Engine.TroopStatus.Suspended ? AttributePresence.ManualAdd : AttributePresence.Wizard, null, true));
      }

      if(this.attributeDefs == null || this.attributeDefs.Any<CbDbAttributeDef>() == false)
      {
        return "NoAttributsAvailable";
      }

      this.maxItemIndex = this.attributeDefs.Count() - 1;

      if(this.selectedItemIndex > this.maxItemIndex)
      {
        this.selectedItemIndex = this.maxItemIndex;
      }

      this.stopwatch.Restart();

      this.newView = true;
      this.isFirstViewSet = true;
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value)
      {
        return "Timeout";
      }

      if(this.newView == true)
      {
        this.newView = false;
        if(this.troop is not null)
        {
          CbRemote.UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Operation, this.troop);
        }

        // The two false values tell the view that nothing is applied and that no no-entry line is
        // shown, matching the same request in AttributListValueState.
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.SelectionMask, "Attribute", this.selectedItemIndex, this.attributeDefs, false, false, this.isFirstViewSet);
        this.isFirstViewSet = false;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
      {
        this.stopwatch.Restart();
        if(--this.selectedItemIndex < 0)
        {
          this.selectedItemIndex = this.maxItemIndex;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
      {
        this.stopwatch.Restart();
        if(++this.selectedItemIndex > this.maxItemIndex)
        {
          this.selectedItemIndex = 0;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
      {
        this.stopwatch.Restart();
        // Injected before the type switch. A type the switch doesn't list returns nothing here, so
        // Do goes on to the Cancel check and base.Do with the var still set.
        this.InjectVar("attribute", this.attributeDefs![this.selectedItemIndex]);
        switch(this.attributeDefs[this.selectedItemIndex].Type)
        {
          // Text and List attributes both go to list editing.
          case AttributeType.Text:
          case AttributeType.List:
            return "EditListRequested";

          case AttributeType.Numeric:
            return "EditNumericRequested";

          case AttributeType.Transponder:
            return "EditTransponderRequested";
        }
      }

      if(this.GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
      {
        return "Canceled";
      }

      return base.Do();
    }

    protected override void Exit()
    {
      // Stopped, not reset; Entry restarts it before it is read again.
      this.stopwatch.Stop();
      base.Exit();
    }
    #endregion
  }
}
