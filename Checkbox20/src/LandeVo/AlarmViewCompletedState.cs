/*
 * Adds no members, so every step runs the State base behaviour.
 */
using Checkbox20.Engine;
using Checkbox20_ProtocolDatabase;
using CbRemote;
using Syvetra.Tools;
using Checkbox20_CommonTypes;
using EM.LandeVo;

namespace Checkbox20.LandeVo
{
  internal class AlarmViewCompletedState : State
  {
    #region Constructor

    #endregion
  }
}
