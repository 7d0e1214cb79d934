using Checkbox20_CommonTypes;
using Checkbox20Device;

namespace Checkbox20_Device;

/// <summary>
/// Tells whether USB power is connected, from the USB_VBUS_DETECT input (1: USB power connected).
/// </summary>
internal class UsbPluggedInStateProvider
{
    public static UsbPluggedInStateProvider Instance { get; } = new();

    public bool IsUsbPluggedIn()
    {
        return DeviceControl.GetInstance().GetIoValue(CbCommon.GpioList.USB_VBUS_DETECT) == CbCommon.GpioStatus.HIGH;
    }
}
