/*
 * Shows the details of one troop member with a small menu to edit the member's attributes, tune
 * its pressure or go back. MemberDetailMenu holds the entries that MemberDetailViewState builds on
 * entry from the database; the edit entry appears only when user attributes exist for the troop's
 * status. The state reads the troop and member from injected variables and moves a wrapping cursor
 * with up and down. OK on an entry turns into the matching outcome. The state cancels once the
 * function timeout passes without an up or down press.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Checkbox20_CommonTypes;
using Checkbox20.Engine;
using Checkbox20_ProtocolDatabase;
using EM.LandeVo;

using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
    internal class MemberDetailMenu
    {
        #region Private members

        private readonly List<CbRemote.UiMenuEntries> menuEntries = new();

        #endregion Private members

        #region Public members

        /// <summary>
        /// Index of the last entry, or -1 when the menu is empty.
        /// </summary>
        public int MaxMenuLineIdx => menuEntries.Count - 1;

        public CbRemote.UiMenuEntries this[int index] => menuEntries[index];

        public void Clear()
        {
            menuEntries.Clear();
        }

        public void Add( CbRemote.UiMenuEntries menuEntry )
        {
            menuEntries.Add( menuEntry );
        }

        public CbRemote.UiMenuEntries[] ToArray()
        {
            return menuEntries.ToArray();
        }

        #endregion Public members
    }

    internal class MemberDetailViewState: State
    {
        #region Private members

        private readonly Stopwatch stopwatch = new();

        private bool newView = true;
        /// <summary>
        /// Cursor into the menu; it is set to the last entry (Back) on entry.
        /// </summary>
        private int selectedMenuLineIdx;
        private Troop? troop;
        private TroopMember? troopMember;
        private MemberDetailMenu? uiMenu;

        private void BuildMenu()
        {
            uiMenu = new();

            // Get member attributes that could be edit
            List<CbDbAttributeDef>? set_member_AttributeDefs = CbProtocolDatabase.Instance.GetAttributeDefs( AttributeScope.USER, ( troop!.Status == TroopStatus.Registered || troop.Status == TroopStatus.Operating ) ? AttributePresence.Required : AttributePresence.AllRelevant, null, true );

            // The edit entry comes first, and only when the query returns at least one definition,
            // so the menu holds either two or three entries.
            if( set_member_AttributeDefs != null && set_member_AttributeDefs.Any() )
            {
                uiMenu.Add( CbRemote.UiMenuEntries.EditAttributes );
            }

            // Add rest of menu entries
            uiMenu.Add( CbRemote.UiMenuEntries.Tune );
            uiMenu.Add( CbRemote.UiMenuEntries.Back );
        }

        #endregion Private members

        #region Protected members

        protected override string? Entry()
        {
            if( ExistsVar( "troop" ) )
            {
                troop = GetVar<Troop>( "troop" );
            }
            if( troop == null )
            {
                throw new ArgumentNullException( "troop was not injected for the troopmember-detail-view!" );
            }

            if( ExistsVar( "troopMember" ) )
            {
                troopMember = GetVar<TroopMember>( "troopMember" );
            }
            if( troopMember == null )
            {
                throw new ArgumentNullException( "troopMember was not injected for the troopmember-detail-view!" );
            }

            BuildMenu();

            // Preselects the last entry, which is always Back.
            selectedMenuLineIdx = uiMenu!.MaxMenuLineIdx;

            stopwatch.Restart();
            newView = true;

            return base.Entry();
        }

        protected override string? Do()
        {
            TimeSpan t = stopwatch.Elapsed;
            // Only up and down presses restart the stopwatch, so the timeout counts from entry or
            // from the last such press; for example, a timeout of 30 cancels once 30 seconds pass
            // without one.
            if( t.TotalSeconds > CbParameters.GetInstance().FUNCTION_TIMEOUT.Value )
            {
                return "Canceled";
            }

            if( GetCommand<MainCommands>() == MainCommands.Refresh )
            {
                newView = true;
            }

            if( newView )
            {
                newView = false;

                // The last argument tells the view whether the edit entry is present, which holds
                // exactly when the menu has three entries.
                CbRemote.UI.Instance.SendRequest( CbRemote.UiReq.Set_View, CbRemote.UiViewId.MemberDetail, selectedMenuLineIdx, troop, troopMember, uiMenu!.MaxMenuLineIdx == 2 );
            }

            if( GetCommand<MainCommands>() == MainCommands.UpKeyPressed )
            {
                stopwatch.Restart();

                // Wraps around: up from the first entry goes to the last, for example from index 0
                // to 2 in a three-entry menu.
                if( --selectedMenuLineIdx < 0 )
                {
                    selectedMenuLineIdx = uiMenu!.MaxMenuLineIdx;
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.DownKeyPressed )
            {
                stopwatch.Restart();

                // Wraps the other way: down from the last entry returns to index 0.
                if( ++selectedMenuLineIdx > uiMenu!.MaxMenuLineIdx )
                {
                    selectedMenuLineIdx = 0;
                }

                newView = true;
            }

            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                switch( uiMenu![selectedMenuLineIdx] )
                {
                    case CbRemote.UiMenuEntries.EditAttributes:
                        return "EditAttributesRequested";

                    case CbRemote.UiMenuEntries.Tune:
                        return "TuningRequested";

                    case CbRemote.UiMenuEntries.Back:
                        return "Completed";
                }
            }

            if( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                return "Canceled";
            }
     
            if( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return "TransponderKeyPressed";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            stopwatch.Reset();

            base.Exit();
        }

        #endregion Protected members
    }
}
