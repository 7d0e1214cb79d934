/*
 * Entry reads the injected troop, the optional troopMember and the attribute, starts from the last
 * recorded value or the definition's initial value, and sets the normal and great step sizes. Do
 * is then called repeatedly: it checks the timeout, finishes after the applied delay, redraws the
 * EditNumeric view only when newView is set, and handles one key command per call. OK writes the
 * value to both the operation context and the protocol database and marks it applied. Exit stops
 * the timer and removes the "attribute" variable.
 */
using System;
using System.Diagnostics;
using Checkbox20.Engine;
using CbRemote;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Syvetra.Tools;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  /// <summary>
  /// Edits a numeric attribute between MinValue and MaxValue and records it like the list editor.
  /// </summary>
  internal class AttributNumericValueState : State
  {
    #region Constructor

    #endregion

    #region Private Constants & Consts

    /// <summary>
    /// With a ValueSteps of 5, a long press moves the value in steps of 50.
    /// </summary>
    private const int GreatStepFactor = 10;

    #endregion

    #region private variables

    /// <summary>
    /// Set after each change so the next Do call sends the view once and clears the flag.
    /// </summary>
    private bool newView = true;

    /// <summary>
    /// Measures idle time for FUNCTION_TIMEOUT and the delay after OK; every key press restarts it.
    /// </summary>
    private readonly Stopwatch stopwatch = new Stopwatch();

    /// <summary>
    /// -1 means no troop number; TROOP_NR is only added to the parameters when this is not -1.
    /// </summary>
    private int troopNumber = -1;

    /// <summary>
    /// Stays -1 when no "troopMember" variable exists, and then MEMBER and MEMBER_SERIAL are left
    /// out of the parameters.
    /// </summary>
    private int memberNumber = -1;

    private string memberName;

    private string memberTransponderSerial;

    private CbDbAttributeDef attributeDef;

    /// <summary>
    /// Entry does not check the loaded value against MinValue or MaxValue.
    /// </summary>
    private int value;

    /// <summary>
    /// Active increment, switched between normalSteps and greatSteps by long-press and release
    /// commands.
    /// </summary>
    private int steps;
    private int normalSteps;
    private int greatSteps;
    /// <summary>
    /// Set by OK; Do then completes once 300 ms have passed since that key press.
    /// </summary>
    private bool isValueApplied;
    /// <summary>
    /// True when an "IsWizardCalled" variable exists; it suppresses the success blink.
    /// </summary>
    private bool isWizardCalled;

    #endregion

    #region public override method
    protected override string Entry()
    {
      this.isWizardCalled = this.ExistsVar("IsWizardCalled");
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

      // Reads the recorded value for this attribute, troop and member as an int.
      if(CbProtocolDatabase.Instance.GetActualSetAttributeValue(out int actualValue, this.attributeDef, this.troopNumber, this.memberNumber) == true)
      {
        this.value = actualValue;
      }
      else
      {
        // Falls back to the definition's initial value when nothing has been recorded yet.
        this.value = this.attributeDef.InitialValue;
      }

      // A ValueSteps of 0 is treated as 1; the great step is ten times the normal step.
      this.steps = this.normalSteps = this.attributeDef.ValueSteps == 0 ? 1 : this.attributeDef.ValueSteps;
      // A long press switches to the great step until its release.
      this.greatSteps = this.steps * AttributNumericValueState.GreatStepFactor;

      this.stopwatch.Restart();

      this.newView = true;
      this.isValueApplied = false;
      return base.Entry();
    }

    protected override string Do()
    {
      // Checked first, so a timeout ends the state even while the applied view is showing.
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value)
      {
        return "Timeout";
      }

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
        // Sends the current value with the limits, so the view can show the range; after OK the
        // applied flag is true.
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.EditNumeric, this.attributeDef.Name, this.value, this.attributeDef.MinValue, this.attributeDef.MaxValue, this.isValueApplied);
      }

      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyPressed)
      {
        this.stopwatch.Restart();

        // Example: value 48, step 5, MaxValue 50 gives 53, which is clamped to 50.
        this.value += this.steps;
        if(this.value > this.attributeDef.MaxValue)
        {
          this.value = this.attributeDef.MaxValue;
        }

        this.newView = true;
      }

      // A long press neither restarts the stopwatch nor sets newView, so the rounded value reaches
      // the view with the next redraw.
      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyLongPressed)
      {
        this.steps = this.greatSteps;
        // Rounds up to the next multiple of the great step. Example: value 23, step 10 gives 30;
        // value 30 gives 40; the result is capped at MaxValue.
        this.value /= this.steps;
        this.value++;
        this.value *= this.steps;
        if(this.value > this.attributeDef.MaxValue)
        {
          this.value = this.attributeDef.MaxValue;
        }
      }

      // Only the step size is restored; the rounded value is kept.
      if(this.GetCommand<MainCommands>() == MainCommands.UpKeyLongPressedRelease)
      {
        this.steps = this.normalSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyPressed)
      {
        this.stopwatch.Restart();

        // Example: value 3, step 5, MinValue 0 gives -2, which is clamped to 0.
        this.value -= this.steps;
        if(this.value < this.attributeDef.MinValue)
        {
          this.value = this.attributeDef.MinValue;
        }

        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyLongPressed)
      {
        this.steps = this.greatSteps;
        // Rounds down to a multiple of the great step. Example: 23 becomes 20, but 20 stays 20;
        // integer division truncates toward zero, so negative values round up.
        this.value /= this.steps;
        this.value *= this.steps;
        if(this.value < this.attributeDef.MinValue)
        {
          this.value = this.attributeDef.MinValue;
        }
      }

      if(this.GetCommand<MainCommands>() == MainCommands.DownKeyLongPressedRelease)
      {
        this.steps = this.normalSteps;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.OkKeyPressed)
      {
        this.stopwatch.Restart();

        var parameters = new TTKeyValueStr('|', '~');
        parameters.Add("NAME", this.attributeDef.Name);
        // The value is recorded as the text form of the integer.
        parameters.Add("VALUE", this.value.ToString());

        if(this.troopNumber != -1)
        {
          parameters.Add("TROOP_NR", this.troopNumber.ToString());
        }

        if(this.memberNumber != -1)
        {
          parameters.Add("MEMBER", this.memberName);
          parameters.Add("MEMBER_SERIAL", this.memberTransponderSerial);
        }

        // Both stores get the same value; the operation context also receives the member's name
        // and tag serial.
        OperationContext.Instance.AddAttribute(DateTimeOffset.Now, this.troopNumber, parameters);
        CbProtocolDatabase.Instance.AddAttribute(this.attributeDef, this.value.ToString(), this.troopNumber, this.memberNumber);

        this.isValueApplied = true;
        // Triggers one more view with isValueApplied set to true, so the confirmed value is shown.
        this.newView = true;
      }

      if(this.GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
      {
        // Cancel returns before anything is recorded in this call.
        return "Canceled";
      }

      return base.Do();
    }

    protected override void Exit()
    {
      this.stopwatch.Stop();
      // Only "attribute" is removed; the troop and member variables remain for later states.
      this.DestroyVar("attribute");
      base.Exit();
    }
    #endregion
  }
}
