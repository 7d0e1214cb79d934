/*
 * Entry reads the injected troop, optional member and attribute, and shows the last recorded text
 * value or an empty string. Do displays the TransponderReadMask view and waits for the tag key; a
 * successful read records the tag's name in the operation context and the protocol database and
 * marks the value applied. The applied view is then held before returning "Completed", while
 * Cancel, the timeout or a failed read leave earlier. Exit removes the "attribute" variable.
 */
using System;
using System.Diagnostics;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Syvetra.Tools;
using CbRemote;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  /// <summary>
  /// Records the name of a read tag as the attribute value for a team or member.
  /// </summary>
  internal class AttributTransponderValueState : State
  {
    #region Constructor

    #endregion

    #region private variables

    private bool newView = true;

    private readonly Stopwatch stopwatch = new Stopwatch();

    private int troopNumber = -1;

    private int memberNumber = -1;
    private string memberName;

    private string memberTransponderSerial;

    private CbDbAttributeDef attributeDef;

    /// <summary>
    /// Holds the previously recorded text or the name of the tag just read; empty when nothing is
    /// recorded.
    /// </summary>
    private string value = string.Empty;

    private bool isValueApplied;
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

      // Reset on every entry, so a member from an earlier entry is not reused when no
      // "troopMember" variable exists.
      this.memberNumber = -1;
      this.memberName = null;
      this.memberTransponderSerial = null;
      if(this.ExistsVar("troopMember") == true)
      {
        var member = this.GetVar<TroopMember>("troopMember");
        this.memberNumber = member.Number;
        this.memberName = member.Name;
        this.memberTransponderSerial = member.Transponder.Serial;
      }

      if(this.ExistsVar("attribute") == true)
      {
        this.attributeDef = this.GetVar<CbDbAttributeDef>("attribute");
      }

      if(this.attributeDef == null)
      {
        throw new ArgumentNullException("attribut was not injected for attribut value list!");
      }

      // Uses the text lookup, because a tag name is not a number.
      if(CbProtocolDatabase.Instance.GetActualSetAttributeValueString(out string actualValue, this.attributeDef, this.troopNumber, this.memberNumber) == true)
      {
        this.value = actualValue;
      }
      else
      {
        this.value = string.Empty;
      }

      this.stopwatch.Restart();

      this.newView = true;
      this.isValueApplied = false;
      return base.Entry();
    }

    protected override string Do()
    {
      // Checked first; each tag key press restarts the stopwatch.
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value)
      {
        return "Timeout";
      }

      if(this.isValueApplied == true)
      {
        // The applied view stays for 1000 ms here, longer than the 300 ms used by the list and
        // numeric editors.
        if(this.stopwatch.Elapsed.TotalMilliseconds > 1000)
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
        // Shows the attribute name and the current value, marked as applied after a successful
        // read.
        CbRemote.UI.Instance.SendRequest(UiReq.Set_View, UiViewId.TransponderReadMask, this.attributeDef.Name, this.value, this.isValueApplied);
      }

      // Cancel is checked before the tag key and leaves without recording anything in this call.
      if(this.GetCommand<MainCommands>() == MainCommands.CancelKeyPressed)
      {
        return "Canceled";
      }

      // There is no OK step here: one tag key press both reads the tag and records the value.
      if(this.GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed)
      {
        this.stopwatch.Restart();

        // A null result means no tag was read.
        Transponder? transponder = DeviceControl.GetTransponder();
        if(transponder is null)
        {
          // A failed tag read leaves the state, and nothing is recorded.
          return "NotifyInvalidTransponder";
        }

        // The recorded value is the tag's Name, while the member's own tag Serial is stored
        // separately.
        this.value = transponder.Name;

        var parameters = new TTKeyValueStr('|', '~');
        parameters.Add("NAME", this.attributeDef.Name);
        // The value is already a string, so ToString leaves it unchanged.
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

        // The parameter keys match the list and numeric editors, so all attribute records share
        // one format.
        OperationContext.Instance.AddAttribute(DateTimeOffset.Now, this.troopNumber, parameters);
        CbProtocolDatabase.Instance.AddAttribute(this.attributeDef, this.value, this.troopNumber, this.memberNumber);

        // Restarting the stopwatch again makes the 1000 ms display time start after the database
        // write.
        this.stopwatch.Restart();

        this.isValueApplied = true;
        this.newView = true;
      }

      return base.Do();
    }

    protected override void Exit()
    {
      this.stopwatch.Stop();
      // Removes the attribute so the next edit must inject one again; troop and member stay.
      this.DestroyVar("attribute");
      base.Exit();
    }
    #endregion
  }
}
