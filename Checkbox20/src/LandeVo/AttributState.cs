/*
 * AttributState finishes with "Completed" once its inner state named "Completed" is current.
 * AttributArgs carries an AttributeScope, and AttributCompletedState adds no behaviour.
 */
using Checkbox20_ProtocolDatabase;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AttributArgs
  {
    public AttributeScope Scope { get; set; }
  }

  internal class AttributCompletedState : State
  {
  }

  internal class AttributState : State
  {
    #region Constructor
    #endregion
    #region public override methormethod
    protected override string Entry()
    {
      return base.Entry();
    }

    protected override string Do()
    {
      if(this.CurrentInnerState.Name == "Completed")
      {
        return "Completed";
      }

      return base.Do();
    }
    #endregion
  }
}
