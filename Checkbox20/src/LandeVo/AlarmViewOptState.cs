/*
 * Waits on an alarm info view until OK is pressed or TRP_INFO_TIMEOUT seconds pass, both giving
 * "Completed", or until Cancel gives "Canceled". Key presses never restart the stopwatch, so the
 * timeout counts from Entry.
 */
using System.Diagnostics;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AlarmViewOptState : State
  {
    #region Private Readonly Variables

    private readonly Stopwatch stopwatch = new Stopwatch();

    #endregion

    #region public override methormethod
    protected override string Entry()
    {
      this.stopwatch.Restart();
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.stopwatch.Elapsed.TotalSeconds > CbParameters.GetInstance().TRP_INFO_TIMEOUT.Value)
      {
        return "Completed";
      }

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
      // Reset rather than stopped, so no elapsed time is carried to the next Entry.
      this.stopwatch.Reset();
      base.Exit();
    }
    #endregion
  }
}
