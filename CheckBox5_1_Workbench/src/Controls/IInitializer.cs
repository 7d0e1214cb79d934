/*
 * Contract for components that offer a single, parameterless Initialize call.
 */
namespace CheckBox5_1_Workbench.Controls
{
    interface IInitializer
    {
        void Initialize();
    }
}
