/*
 * Reasons for a drawback, numbered from None at 0 up to 4.
 */
namespace CheckBox5_1_Workbench.Reports
{
    internal enum DrawbackReason
    {
        None = 0,
        DrawbackWithoutReachingTarget = 1,
        DrawbackInjuredPerson,
        DrawbackAfterReachingTarget,
        DrawbackBecauseRequested
    }
}
