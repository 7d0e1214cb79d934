/*
 * Names the kinds of view control the workbench shows, numbered from UserList at zero.
 */
namespace CheckBox5_1_Workbench
{
    public enum ControlType
    {
        UserList = 0,
        SystemEvents,
        OrganisationalUnit,
        Protocol,
        Parameter,
        Attribut,
        Checkbox20Production,
        Devices,
        DeviceList,
        Checkbox20,
    }
}
