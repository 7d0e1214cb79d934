using System.Collections.Generic;

using Checkbox20.Engine;

using CbRemote;

using Checkbox20_CommonTypes;

namespace Checkbox20.LandeVo
{
    /// <summary>
    /// Collects the action entries for one troop, dropping a standby entry when the remaining
    /// pressure is too low to switch.
    /// </summary>
    internal class TroopActionMenu
    {
        private readonly Troop troop;
        private readonly List<UiMenuEntries> menuEntries = new();

        /// <summary>
        /// Yields -1 while the list is empty.
        /// </summary>
        public int MaxMenuLineIdx => menuEntries.Count-1;

        public UiMenuEntries this[int index] => menuEntries[index];

        public TroopActionMenu(Troop troop)
        {
            this.troop = troop;
        }

        public void Clear()
        {
            menuEntries.Clear();
        }

        public void Add(UiMenuEntries menuEntry)
        {
            // The tank in use is inferred only from which configured bottle pressure matches the
            // selected pressure.
            if ( menuEntry == UiMenuEntries.ChangeToStandby )
            {
                // these checks are necessary for the Clr400, because
                // we are not able to determine the air-tank in use (no cockpit module)
                //
                // we can only tell by the current pressure
                // and we shouldn't be able to switch to standby
                // if we are already reached the absolute min. air availability

                if ( troop.SelectedPressure == CbParameters.GetInstance().PRESS_AIR_BOTTLE_1.Value &&
                     troop.RemainingPressure < CbParameters.GetInstance().MinimalSwitchToStandbyPressureAirtank1.Value )
                {
                    return;
                }

                if ( troop.SelectedPressure == CbParameters.GetInstance().PRESS_AIR_BOTTLE_2.Value &&
                     troop.RemainingPressure < CbParameters.GetInstance().MinimalSwitchToStandbyPressureAirtank2.Value )
                {
                    return;
                }
            }

            // Entries keep insertion order, and that order becomes the on-screen line order.
            menuEntries.Add(menuEntry);
        }

        public UiMenuEntries[] ToArray() => menuEntries.ToArray();
    }
}
