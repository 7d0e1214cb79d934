/*
 * Shared names of the AUX, WPS and USB wakeup interrupts.
 */
namespace Checkbox20_Device;

class Consts
{
	public static string AuxWakeupIrqName = "GPIO-AUX-Input";
	public static string WpsWakeupIrqName = "GPIO-WPS-Input";
	public static string UsbWakeupIrqName = "usbc_det";
}
