/*
 * Sends all Checkbox communication through one static entry point that picks between two protocol
 * singletons: the Checkbox and the Checkbox 2.0 implementation. CbConnect tries Checkbox 2.0 first
 * and records in _connType which protocol answered. IsConnected, CbDisconnect and both
 * ProcessDataComm variants then forward only to that instance. Data requests call CbConnect
 * themselves when no connection is up, so callers need not connect first. Event subscriptions are
 * attached to both instances at once, so listeners hear from whichever protocol is active.
 * FindComPortByVidPid does not use this state and looks up a serial port through WMI.
 */
using System;
using System.Windows.Forms;
using System.Management;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Comm
{
    class CommInterface
    {
        static CommInterfaceBase _checkboxComm = CheckboxComm.GetInstance();
        static CommInterfaceBase _checkbox20Comm = Checkbox20Comm.GetInstance();
        /// <summary>
        /// Every member below reads this field. It stays Undefined until a CbConnect succeeds, and
        /// goes back to Undefined when both connect attempts fail. CbDisconnect leaves it
        /// unchanged, so after a disconnect IsConnected depends on the instance's own flag.
        /// </summary>
        static CONN_TYPE _connType = CONN_TYPE.Undefined;

        /// <summary>
        /// Each handler is added to and removed from both instances, so it fires for either
        /// protocol. Removing it from only one instance would leave it attached to the other.
        /// </summary>
        public static event EventHandler Connected
        {
            add
            {
                _checkboxComm.Connected += value;
                _checkbox20Comm.Connected += value;
            }

            remove
            {
                _checkboxComm.Connected -= value;
                _checkbox20Comm.Connected -= value;
            }
        }

        public static event EventHandler Disconnected
        {
            add
            {
                _checkboxComm.Disconnected += value;
                _checkbox20Comm.Disconnected += value;
            }

            remove
            {
                _checkboxComm.Disconnected -= value;
                _checkbox20Comm.Disconnected -= value;
            }
        }

        /// <summary>
        /// Forwards to the static delegate field on CommInterfaceBase, which both implementations
        /// share, so one subscription covers completions from either protocol.
        /// </summary>
        public static event EventHandler<ProcessDataComm_EventArgs> ProcessDataComm_CompletedEvent
        {
            add
            {
                CommInterfaceBase.ProcessDataComm_CompletedEvent += value;
            }

            remove
            {
                CommInterfaceBase.ProcessDataComm_CompletedEvent -= value;
            }
        }

        public static string PortName { get; set; }

        public static Action<string, string, int> WriteStatusMessageDelegate = null;
        public static Action ClearStatusMessageDelegate = null;

        /// <summary>
        /// Asks only the instance that matches _connType. With Undefined it reports false without
        /// querying either instance.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                switch (_connType)
                {
                    case CONN_TYPE.Checkbox:
                        {
                            return _checkboxComm.IsConnected;
                        }
                    case CONN_TYPE.Checkbox20:
                        {
                            return _checkbox20Comm.IsConnected;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
        }

        public static void CbDisconnect()
        {
            //Disconnect from currently used protocol only
            switch (_connType)
            {
                case CONN_TYPE.Checkbox:
                    {
                        _checkboxComm.CbDisconnect();
                        break;
                    }
                case CONN_TYPE.Checkbox20:
                    {
                        _checkbox20Comm.CbDisconnect();
                        break;
                    }
            }
        }

        public static CONN_TYPE GetConnectionType()
        {
            return _connType;
        }

        /// <summary>
        /// Order matters: when the Checkbox 2.0 connect succeeds, the older protocol is never
        /// tried. The error is shown and false returned only when both attempts return false.
        /// </summary>
        public static bool CbConnect()
        {
            if (_checkbox20Comm.CbConnect())
            {
                _connType = CONN_TYPE.Checkbox20;
                return true;
            }
            
            if (_checkboxComm.CbConnect())
            {
                _connType = CONN_TYPE.Checkbox;
                return true;
            }

            // On failure _connType is reset to Undefined, so IsConnected reports false.
            _connType = CONN_TYPE.Undefined;
            EvteNex.ErrorHandler.ShowException(new Exception("Verbindung zu Checkbox konnte nicht aufgebaut werden!"));

            return false;
        }

        /// <summary>
        /// Calls CbConnect when not connected but ignores its result. If the connect fails,
        /// _connType is Undefined, no case matches and the request is not passed on, so this method
        /// invokes no callback for it.
        /// </summary>
        public static void ProcessDataCommAsync(DC_REQ req, object[] args, AsyncCallback callback)
        {
            if (!IsConnected)
            {
                CbConnect();
            }

            switch (_connType)
            {
                case CONN_TYPE.Checkbox:
                    {
                        _checkboxComm.ProcessDataCommAsync(req, args, callback);
                        
                        break;
                    }

                case CONN_TYPE.Checkbox20:
                    {
                        _checkbox20Comm.ProcessDataCommAsync(req, args, callback);

                        break;
                    }
            }
        }

        /// <summary>
        /// Overload without a callback. The array built by params is passed through unchanged.
        /// </summary>
        public static void ProcessDataCommAsync(DC_REQ req, params object[] args)
        {
            ProcessDataCommAsync(req, args, null);
        }

        /// <summary>
        /// Passes null for both the arguments and the callback.
        /// </summary>
        public static void ProcessDataCommAsync(DC_REQ req)
        {
            ProcessDataCommAsync(req, null, null);
        }

        /// <summary>
        /// Synchronous variant. It returns the active instance's result, or null when neither
        /// protocol could be connected.
        /// </summary>
        public static object ProcessDataComm(DC_REQ req, object[] args = null)
        {
            if(!IsConnected)
            {
                CbConnect();
            }

            switch (_connType)
            {
                case CONN_TYPE.Checkbox:
                    {
                        return _checkboxComm.ProcessDataComm(req,args);
                    }

                case CONN_TYPE.Checkbox20:
                    {
                        return _checkbox20Comm.ProcessDataComm(req, args);
                    }

                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Builds a PnP id fragment with upper-case, four-digit hex. For example, vid 0x1234 and
        /// pid 0xAB give USB\VID_1234&amp;PID_00AB. It returns the DeviceID of the first serial
        /// port whose PNPDeviceID contains that fragment. It returns null when no port matches, or
        /// after any exception, which is shown to the user first.
        /// </summary>
        public static string FindComPortByVidPid(ushort vid, ushort pid)
        {
            try
            {
                // Construct the identifier for the device
                string dev_identifier = string.Format("USB\\VID_{0:X4}&PID_{1:X4}", vid, pid);

                // Search for the identifier in the PnP device IDs of the serial ports.
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("select * from Win32_SerialPort"))
                {
                    
                    // The match is a substring test and the loop stops at the first hit, so when
                    // several ports match, the one WMI lists first wins.
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        // Check if the current device is the one we're searching for
                        if (queryObj["PNPDeviceID"].ToString().Contains(dev_identifier))
                        {
                            // Found the device, return the associated COM port
                            return queryObj["DeviceID"].ToString();
                        }
                    }
                }
                
                // Device not found
                return null;
            }
            catch (Exception ex)
            {
                // Handle any exceptions that may occur during USB device search
                EvteNex.ErrorHandler.ShowException("FindComPortByVidPid-Exception occurred", ex);
                return null;
            }
        }
    }
}
