/*
 * Declares small enums for the direction of a brightness change, display blanking and reveal
 * phases with manual or automatic modes, UI language, and the on/off values of auto-brightness.
 */
namespace Checkbox20_Device;

internal enum BrightnessChange
{
    None,
    Increase,
    Decrease
}
internal enum DisplayState
{
    None,
    BlankStart,
    Blanking,
    BlankReached,
    RevealStart,
    Revealing,
    Manual,
    Automatic
}
internal enum Language
{
    English,
    German,
    Arabic,
    Chinese
}
/// <summary>
/// Values of the DisplayAutoBrightness parameter.
/// </summary>
internal enum DisplayBrightnessAutoActive
{
    Off = 0,
    On = 1
}
