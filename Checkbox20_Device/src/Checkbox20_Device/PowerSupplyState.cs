namespace Checkbox20_Device;

/// <summary>
/// The power inputs as the daemon last saw them: USB power, the WPS input as read and as
/// debounced, and the AUX input (home). A value copy: change a field and write the whole state
/// back to CbBattery.
/// </summary>
internal record struct PowerSupplyState(bool UsbInState, bool WpsInState, bool HomeState, bool WpsInStateDebounced);
