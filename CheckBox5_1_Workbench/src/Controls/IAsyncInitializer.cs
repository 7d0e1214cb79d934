/*
 * Extends IInitializer with a begin/end pair, so initializing can be split into two steps.
 */
namespace CheckBox5_1_Workbench.Controls
{
    interface IAsyncInitializer : IInitializer
    {
        void BeginInitialize();
        void EndInitialize();
    }
}
