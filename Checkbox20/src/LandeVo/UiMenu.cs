/*
 * Keeps an ordered list of remote UI menu entries for one troop, filled by Clear and Add and read
 * back by index or as an array. Add drops a switch-to-standby entry when the troop's selected
 * pressure equals a configured air bottle pressure and its remaining pressure is below that
 * bottle's minimum.
 */
using System.Collections.Generic;
using Syvetra.Tools;
using Checkbox20_CommonTypes;
using Checkbox20.Engine;

namespace Checkbox20.LandeVo
{
    internal class UiMenu
    {
        private readonly Troop troop;

        public UiMenu(Troop troop)
        {
            this.troop = troop;
        }
        private readonly List<CbRemote.UiMenuEntries> menuEntries = new List<CbRemote.UiMenuEntries>();


        /// <summary>
        /// Index of the last entry, which is -1 when the list is empty, so loops running up to it
        /// do nothing.
        /// </summary>
        public int MaxMenuLineIdx
        {
            get
            {
                return this.menuEntries.Count - 1;
            }
        }

        public CbRemote.UiMenuEntries this[int index]
        {
            get
            {
                return this.menuEntries[index];
            }
        }

        public void Clear()
        {
            this.menuEntries.Clear();
        }

        public void Add(CbRemote.UiMenuEntries menuEntry)
        {
            // Only this entry is checked, and every other entry is appended, duplicates included.
            if (menuEntry == CbRemote.UiMenuEntries.ChangeToStandby)
            {
                if (this.troop.SelectedPressure == (decimal)((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_1).Value && this.troop.RemainingPressure < (decimal)((NumericPar<short>)CbParameters.GetInstance().MinimalSwitchToStandbyPressureAirtank1).Value)
                {
                    return;
                }
                if (this.troop.SelectedPressure == (decimal)((NumericPar<short>)CbParameters.GetInstance().PRESS_AIR_BOTTLE_2).Value && this.troop.RemainingPressure < (decimal)((NumericPar<short>)CbParameters.GetInstance().MinimalSwitchToStandbyPressureAirtank2).Value)
                {
                    return;
                }
            }
            this.menuEntries.Add(menuEntry);
        }


        /// <summary>
        /// Returns a separate array, so later Clear or Add calls leave it unchanged.
        /// </summary>
        public CbRemote.UiMenuEntries[] ToArray()
        {
            return this.menuEntries.ToArray();
        }


    }



}
