/*
 * Lists the troop register menu choices, with None placed at -1 below the zero-based entries.
 */
namespace Checkbox20.LandeVo
{
    internal enum TroopRegisterMenuEntries
    {
        None = -1,
        Operation = 0,
        Standby = 1,
        Safety = 2
    }
}
