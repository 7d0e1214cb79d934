/*
 * Lets the user pick a value from an attribute definition's ListTexts, optionally preceded by a
 * "no entry" line, and records it for the injected troop and, if one is injected, troop member. Up
 * and Down move by one line, or by five while a long press lasts, wrapping at the ends. OK writes
 * the value to OperationContext and CbProtocolDatabase, redraws the view as applied and returns
 * "Completed" about 300 ms later. FUNCTION_TIMEOUT seconds without a key give "Timeout", Cancel
 * gives "Canceled", and Exit removes the "attribute" var.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using CbRemote;
using Syvetra.Tools;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AttributListValueState : State
  {
    #region Constructor

    #endregion

    #region Private Constants & Consts

    private const int GreatStepFactor = 5;

    #endregion

    #region private variables

    private bool newView = true;

    private readonly Stopwatch stopwatch = new Stopwatch();

    private int selectedItemIndex;

    private int maxItemIndex;

    private int troopNumber = -1;

    /// <summary>
    /// -1 stands for no member: Entry sets it when no troopMember var exists, and then no MEMBER
    /// fields are written.
    /// </summary>
    private int memberNumber = -1;

    private string memberName;

    private string memberTransponderSerial;

    private CbDbAttributeDef attributeDef;

    private bool isValueApplied;

    private bool insertNoEntryLine;

    private bool isFirstViewSet;

    private int steps;
    private int normalSteps;
    private int greatSteps;
    /// <summary>
    /// Set when an IsWizardCalled var exists, whatever its value; it suppresses the success blink.
    /// </summary>
    private bool isWizardCalled;

    #endregion

    #region public override method
    protected override string Entry()
    {
      this.isWizardCalled = this.ExistsVar("IsWizardCalled");

      // Args must be null or a string here; any other type makes the cast throw.
      if(this.Args is not null && (string)this.Args == "InsertNoEntryLine")
      {
        this.insertNoEntryLine = true;
      }

      if(this.ExistsVar("troop") == false)
      {
        throw new ArgumentNullException("troop was not injected for attribut edit!");
      }

      Troop troop = this.GetVar<Troop>("troop");
      this.troopNumber = troop.Number;

      if(this.ExistsVar("troopMember") == true)
      {
        var member = this.GetVar<TroopMember>("troopMember");
        this.memberNumber = member.Number;
        this.memberName = member.Name;
        this.memberTransponderSerial = member.Transponder.Serial;
      }
      else
      {
        this.memberNumber = -1;
      }

      if(this.ExistsVar("attribute") == true)
      {
        this.attributeDef = this.GetVar<CbDbAttributeDef>("attribute");
      }

      if(this.attributeDef == null)
      {
        throw new ArgumentNullException("attribut was not injected for attribut value list!");
      }

      // An empty list completes at once, before the stopwatch starts.
      if(this.attributeDef.ListTexts.Count == 0)
      {
        return "Completed";
      }

      this.stopwatch.Restart();

      if(this.attributeDef.IsOnetime == true)
      {
        // ListTexts is checked again after this call, since the call can leave it empty.
        CbProtocolDatabase.Instance.FilterSetAttributesValues(this.attributeDef);
        if(this.attributeDef.ListTexts.Count == 0)
        {
          return "Completed";
        }
      }

      if(CbProtocolDatabase.Instance.GetActualSetAttributeValue(out int index, this.attributeDef, this.troopNumber, this.memberNumber) == true)
      {
        this.selectedItemIndex = this.insertNoEntryLine == true ? index + 1 : index;
      }

      // With 4 list texts the last line is 4 when the no-entry line is shown, else 3.
      this.maxItemIndex = this.insertNoEntryLine == true ? this.attributeDef.ListTexts.Count() : this.attributeDef.ListTexts.Count() - 1;

      // Pulls an index left over from an earlier, longer list back inside the current one.
      if(this.selectedItemIndex > this.maxItemIndex)
      {
        this.selectedItemIndex = this.maxItemIndex;
      }

      this.steps = this.normalSteps = 1;
      // A long press switches to the great step of 5 items until its release.
      this.greatSteps = this.steps * AttributListValueState.GreatStepFactor;

      this.newView = true;
      this.isValueApplied = false;
      this.isFirstViewSet = true;
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value)
      {
        return "Timeout";
      }

      // OK restarts the stopwatch, so "Completed" follows 300 ms after the press and the applied
      // view stays on screen meanwhile.
      if(this.isValueApplied == true)
      {
        if(this.stopwatch.Elapsed.TotalMilliseconds > 300)
        {
          if(CbParameters.GetInstance().SuccessBlinkEnable.Value == 1 && this.isWizardCalled == false)
          {
            DeviceControl.BlinkGreenLed(200, 2);
          }

          return "Completed";
        }
      }

      if(this.newView == true)
      {
        this.newView = false;
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.SelectionMask, this.attributeDef.Name, this.selectedItemIndex, this.attributeDef.ListTexts, this.isValueApplied, this.insertNoEntryLine, this.isFirstViewSet);
        this.isFirstViewSet = false;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
      {
        this.stopwatch.Restart();

        this.selectedItemIndex -= this.steps;
        if(this.selectedItemIndex < 0)
        {
          this.selectedItemIndex = this.maxItemIndex;
        }

        this.newView = true;
      }

      // A long press only changes the stride; the move itself comes from UpKeyPressed.
      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyLongPressed)
      {
        this.steps = this.greatSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyLongPressedRelease)
      {
        this.steps = this.normalSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
      {
        this.stopwatch.Restart();

        this.selectedItemIndex += this.steps;
        if(this.selectedItemIndex > this.maxItemIndex)
        {
          this.selectedItemIndex = 0;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyLongPressed)
      {
        this.steps = this.greatSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyLongPressedRelease)
      {
        this.steps = this.normalSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
      {
        this.stopwatch.Restart();

        string value = string.Empty;
        // Converts the display line back to a list index; -1 means the no-entry line was chosen.
        int index = this.insertNoEntryLine == true ? this.selectedItemIndex - 1 : this.selectedItemIndex;

        var parameters = new TTKeyValueStr('|', '~');
        parameters.Add("NAME", this.attributeDef.Name);

        if(index >= 0)
        {
          value = this.attributeDef.ListTexts[index].Text;
        }
        else
        {
          value = "no$$$entry";
        }

        parameters.Add("VALUE", value);

        if(this.troopNumber != -1)
        {
          parameters.Add("TROOP_NR", this.troopNumber.ToString());
        }

        if(this.memberNumber != -1)
        {
          parameters.Add("MEMBER", this.memberName);
          parameters.Add("MEMBER_SERIAL", this.memberTransponderSerial);
        }

        // Both stores get the same value; the no-entry line writes the marker string instead of a
        // list text.
        OperationContext.Instance.AddAttribute(DateTimeOffset.Now, this.troopNumber, parameters);
        CbProtocolDatabase.Instance.AddAttribute(this.attributeDef, value, this.troopNumber, this.memberNumber);

        this.isValueApplied = true;
        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
      {
        return "Canceled";
      }

      return base.Do();
    }

    protected override void Exit()
    {
      this.stopwatch.Stop();
      // The var is removed, but the attributeDef field keeps the last definition, so the next
      // Entry's null check passes even without a new var.
      this.DestroyVar("attribute");
      base.Exit();
    }
    #endregion
  }
}
