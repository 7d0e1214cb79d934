/*
 * Runs a wizard that walks through the attribute definitions not yet set for a troop or troop
 * member, and sends each one to an edit state chosen by its type. AttributeWizardState loads the
 * list on entry and shares it with its inner states through the injected variables "attributeDefs"
 * and "attributDefsIdx". AttributWizardNextState and AttributWizardPrevState read that cursor and
 * move it forward or backward. The cursor starts at -1, so the first Next step lands on index 0.
 * The outer state ends with the name of the final inner state (Completed, Canceled or Timeout)
 * that the inner machine reaches.
 */
using System.Collections.Generic;

using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using Checkbox20_ProtocolDatabase;
using EM.LandeVo;
using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
    // first state of attribute wizard
    internal class AttributeWizardState: State
    {
        /// <summary>
        /// Throws if no troop variable is injected or no Args are given; a missing troop member is
        /// allowed and narrows the query to equipment.
        /// </summary>
        protected override string? Entry()
        {
            // inject relevant information, the wizard depends on
            Troop? troop = null;
            if( ExistsVar( "troop" ) )
            {
                troop = GetVar<Troop>( "troop" );
            }
            if( troop == null )
            {
                throw new ArgumentNullException( "troop was not injected!" );
            }

            TroopMember? troopMember = null;
            if( ExistsVar( "troopMember" ) )
            {
                troopMember = GetVar<TroopMember>( "troopMember" );
            }

            if( Args == null )
            {
                throw new ArgumentNullException( "wizard trigger transition was not defined!" );
            }

            // fetch all not set attributes relevant for this wizard
            AttributeWizardTriggerTransition wizardTriggerTransitionType = (AttributeWizardTriggerTransition)Args;
            // TroopMember is null => User Process was not activated and we only should evaluate Attributes for equipment
            List<CbDbAttributeDef> attributeDefs = CbProtocolDatabase.Instance.GetNotSetAttributes( wizardTriggerTransitionType, troop.Number, troopMember == null ? -1 : troopMember.Number );

            // Starting at -1 lets the first AttributWizardNextState step pre-increment to index 0;
            // an empty list makes that step return Completed at once.
            InjectVar( "attributDefsIdx", -1 );
            InjectVar( "attributeDefs", attributeDefs );
            // Marks the wizard as running for as long as this state is active; Exit removes the
            // flag again.
            InjectVar( "IsWizardCalled", 1 );

            return base.Entry();
        }

        protected override string? Do()
        {
            // Each check maps a final inner state onto the outcome of the same name, so the
            // enclosing machine learns how the wizard ended; any other inner state keeps the
            // wizard running through the base behaviour.
            if( CurrentInnerState.Name == "Completed" )
            {
                return "Completed";
            }
            else if( CurrentInnerState.Name == "Canceled" )
            {
                return "Canceled";
            }
            else if( CurrentInnerState.Name == "Timeout" )
            {
                return "Timeout";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            DestroyVar( "IsWizardCalled" );

            base.Exit();
        }
    }

    internal class AttributWizardNextState : State
    {
        /// <summary>
        /// Advances the shared cursor to the next attribute that needs editing and returns the
        /// matching edit request. Every index it passes is stored as well, so a skipped entry is
        /// not visited again on the next step. Example: three definitions, cursor -1; if index 0 is
        /// Numeric, the result is EditNumericRequested with cursor 0; if all three are skipped, the
        /// loop stops at cursor 2 and returns Completed.
        /// </summary>
        protected override string? Entry()
        {
            int attributDefsIdx = 0;
            if( ExistsVar( "attributDefsIdx" ) )
            {
                attributDefsIdx = GetVar<int>( "attributDefsIdx" );
            }
            else
            {
                throw new ArgumentNullException( "attributDefsIdx was not injected!" );
            }

            List<CbDbAttributeDef>? attributeDefs = null;
            if( ExistsVar( "attributeDefs" ) )
            {
                attributeDefs = GetVar<List<CbDbAttributeDef>>( "attributeDefs" );
            }
            if( attributeDefs == null )
            {
                throw new ArgumentNullException( "attributeDefs was not injected!" );
            }

            if( attributeDefs.Count == 0 )
            {
                return "Completed";
            }

            while( attributDefsIdx < attributeDefs.Count - 1 )
            {
                ++attributDefsIdx;
                InjectVar( "attributDefsIdx", attributDefsIdx );

                CbDbAttributeDef attributeDef = attributeDefs[attributDefsIdx];

                // Equipment attributes are stepped over when equipment selection is switched off
                // by parameter.
                if( CbParameters.GetInstance().EnableEquipmentSelection.Value == 0 && attributeDef.Type == AttributeType.Equipment )
                {
                    continue;
                }

                // Published before the type check so that the chosen edit state finds the current
                // definition.
                InjectVar( "attribute", attributeDef );

                // evaluate correct edit state
                switch( attributeDef.Type )
                {
                    // Types not named in this switch leave it without a return, so the loop moves
                    // on to the next index.
                    case AttributeType.Boolean:
                    case AttributeType.Equipment:
                        // Repeatable attributes always go to the list editor; one-time ones go
                        // there only if list values remain after the refresh below, otherwise the
                        // loop moves on.
                        if( !attributeDef.IsOnetime )
                        {
                            return "EditListRequested";
                        }
                        // Fetch the latest attribute value, to reflect inserted values by other clients
                        CbProtocolDatabase.Instance.FilterSetAttributesValues( attributeDef );
                        if( attributeDef.ListTexts.Count != 0 )
                        {
                            return "EditListRequested";
                        }
                        break;
                    case AttributeType.Numeric:
                        return "EditNumericRequested";
                    case AttributeType.Transponder:
                        return "EditTransponderRequested";
                }
            }

            return "Completed";
        }
    }

    internal class AttributWizardPrevState : State
    {
        /// <summary>
        /// Mirrors AttributWizardNextState but moves the cursor backward; a negative cursor is
        /// treated as 0, and from index 0 there is no earlier entry, so the result is Completed
        /// with the cursor unchanged.
        /// </summary>
        protected override string? Entry()
        {
            int attributDefsIdx = 0;
            if( ExistsVar( "attributDefsIdx" ) )
            {
                attributDefsIdx = GetVar<int>( "attributDefsIdx" );
            }
            else
            {
                throw new ArgumentNullException( "attributDefsIdx was not injected!" );
            }

            List<CbDbAttributeDef>? attributeDefs = null;
            if( ExistsVar( "attributeDefs" ) )
            {
                attributeDefs = GetVar<List<CbDbAttributeDef>>( "attributeDefs" );
            }
            if( attributeDefs == null )
            {
                throw new ArgumentNullException( "attributeDefs was not injected!" );
            }

            if( attributeDefs.Count == 0 )
            {
                return "Completed";
            }

            if( attributDefsIdx < 0 )
            {
                attributDefsIdx = 0;
            }

            // Stops at index 0; if every earlier definition is skipped, the cursor ends at 0 and
            // the result is Completed.
            while( attributDefsIdx > 0 )
            {
                --attributDefsIdx;
                InjectVar( "attributDefsIdx", attributDefsIdx );

                CbDbAttributeDef attributeDef = attributeDefs[attributDefsIdx];

                if( CbParameters.GetInstance().EnableEquipmentSelection.Value == 0 && attributeDef.Type == AttributeType.Equipment )
                {
                    continue;
                }

                InjectVar( "attribute", attributeDef );

                // evaluate correct edit state
                switch( attributeDef.Type )
                {
                    case AttributeType.Boolean:
                    case AttributeType.Equipment:
                        if( !attributeDef.IsOnetime )
                        {
                            return "EditListRequested";
                        }
                        // Fetch the latest attribute value, to reflect inserted values by other clients
                        CbProtocolDatabase.Instance.FilterSetAttributesValues( attributeDef );
                        if( attributeDef.ListTexts.Count != 0 )
                        {
                            return "EditListRequested";
                        }
                        break;
                    case AttributeType.Numeric:
                        return "EditNumericRequested";
                    case AttributeType.Transponder:
                        return "EditTransponderRequested";
                }
            }

            return "Completed";
        }
    }
}
