/*
 * Lists the Wi-Fi link states, from Unknown and Disconnected through scanning, association and
 * handshakes to Completed.
 */
using System.Net.NetworkInformation;
using Tmds.DBus;
using wpa_supplicant1.DBus;

namespace Checkbox20Device;
internal enum WpaState
{
    Unknown,
    Disconnected,
    InterfaceDisabled,
    Inactive,
    Scanning,
    Authenticating,
    Associating,
    Associated,
    FourWayHandshake,
    GroupHandshake,
    Completed
}
