/*
 * Wraps the target-reached dialog for an injected troop: Entry requires the troop variable, and Do
 * watches which inner state the nested machine has reached. Both inner exit states leave this
 * state with Completed, but only TargetReachedCompleted first marks the troop's operation as
 * target reached.
 */
using System;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

using EM.LandeVo;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// executes the TargetReached menuentry
    /// 
    /// note that the needed var "troop" (Checkbox20.Engine.Troop) must be injected into the statemachine
    /// </summary>
    internal class TargetReachedState : State
    {
        private Troop troop;

        /// <inheritdoc />
        protected override string Entry()
        {
            if ( ExistsVar("troop") )
            {
                troop = GetVar<Troop>("troop");
            }

            if ( troop is null )
            {
                throw new ArgumentNullException("troop was not injected for the target-reached-view!");
            }

            return base.Entry();
        }

        /// <inheritdoc />
        protected override string Do()
        {

            // A cancel from the inner dialog is reported outward as Completed, not Canceled, and
            // leaves the troop unchanged.
            if ( CurrentInnerState.Name == "TargetReachedCanceled" )
            {
                return MainCommands.Completed.ToString();
            }

            if ( CurrentInnerState.Name == "TargetReachedCompleted" )
            {
                troop.MarkOperationTargetReached();
                return MainCommands.Completed.ToString();
            }

            if ( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return MainCommands.TransponderKeyPressed.ToString();
            }

            return base.Do();
        }
    }
}
