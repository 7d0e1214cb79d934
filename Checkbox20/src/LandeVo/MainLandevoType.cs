/*
 * Declares the enumerations shared by the LandeVo states: capture phases, the command values
 * states read through GetCommand, and the transition names of the view flow.
 */
namespace Checkbox20.LandeVo
{
    internal enum CaptureType { None = 0, Start = 1, End = 2 }

    /// <summary>
    /// Plain presses, long presses with their releases, and lifecycle signals. UnregisterTroopState
    /// restarts its idle timer only on the five plain press commands, not on long presses or the
    /// abort combo.
    /// </summary>
    internal enum MainCommands
    {
        None,
        UpKeyPressed,
        UpKeyLongPressed,
        UpKeyLongPressedRelease,
        DownKeyPressed,
        DownKeyLongPressed,
        DownKeyLongPressedRelease,
        OkKeyPressed,
        CancelKeyPressed,
        TransponderKeyPressed,
        OperationAbortComboPressed,
        Refresh,
        Completed,
        Canceled
    }

    /// <summary>
    /// Transition names that states return as ToString().
    /// </summary>
    internal enum ViewState
    {
        SelectLocationRequested,
        ShowEulaRequested,
        TroopToOperationRequested,
        TargetReachedViewRequest,
        StartDrawbackViewRequest,
        TuningRequested,
        EditAttributesRequested,
        TroopDetailViewRequested,
        MemberDetailViewRequested,
        Canceled,
        AllMembersMarked,
        MemberMarked
    }
}
