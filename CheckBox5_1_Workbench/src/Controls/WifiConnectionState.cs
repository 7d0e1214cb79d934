using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Local operation in progress, kept apart from WifiConnectionState, which is what the device
    /// reports.
    /// </summary>
    enum WifiState
    {
        Idle,
        Scanning,
        Connecting,
        Disconnecting,
        Forgetting
    }

    /// <summary>
    /// Ordinals start at Unknown = 0, so adding a member in the middle renumbers every later state.
    /// </summary>
    public enum WifiConnectionState
    {
        //Only executable if Wifi is paired and device is reachable
        //If hex code is not shown it's not executable (disabled)

        Unknown,                //Only if MCU has no information about Wifi module
        PrepareForConnecting,   //Used for internal prepare connection operations
        Connecting,             //Only if Wifi device has an IP address assigned. Connection currently established
        Connected,              //Only if IP connection is established (socket is open)
        Disconnecting,          //Connection termination in progress
        Known,                  //Wifi just paired. Connection currently established
        Forgetting,             //Actually forgetting Wifi device
        ConnectingError,        //Error on connection establishment
        Error,                  //All other errors
        WrongPsk               //Wrong password (only on external WPA2 wifi connections)
    }

    /// <summary>
    /// Local Bluetooth operation in progress, as opposed to BluetoothConnectionState.
    /// </summary>
    enum BluetoothState
    {
        Idle,
        Scanning,
        Pairing,
        Connecting,
        Disconnecting,
        Removing
    }

    public enum BluetoothConnectionState
    {
        Idle,
        Connecting,
        Connected,
        Disconnecting,
        Pairing,
        Paired,
        Removing,
        Error,
    }
}
