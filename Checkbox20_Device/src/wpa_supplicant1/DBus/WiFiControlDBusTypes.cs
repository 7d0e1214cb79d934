// This file has been auto generated. 

namespace wpa_supplicant1.DBus
{
    using Tmds.DBus;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Holds a WPS property set as plain fields. DictionaryAttribute makes Tmds.DBus treat the
    /// class as a dictionary of named values rather than a struct. The fields' spelling matters:
    /// each one is the matching property name with a leading underscore and a lowered first letter
    /// (_processCredentials for ProcessCredentials). A field whose key is missing keeps its C#
    /// default (false, null).
    /// </summary>
    [DictionaryAttribute]
    internal class WPSProperties 
    { 
        private bool _processCredentials; 
        private string _configMethods; 
        private string _deviceName; 
        private string _manufacturer; 
        private string _modelName; 
        private string _modelNumber; 
        private string _serialNumber; 
        /// <summary>
        /// Kept as raw bytes, not text; any formatting is up to the caller.
        /// </summary>
        private byte[] _deviceType; 
        /// <summary>
        /// Every property here is a bare get/set over its field, with no validation. Array and
        /// dictionary values are handed back by reference, so changing one alters the stored
        /// instance.
        /// </summary>
        public bool ProcessCredentials
        { 
            get
            {
                return _processCredentials;
            }

            set
            {
                _processCredentials = value;
            }
        }

        public string ConfigMethods
        { 
            get
            {
                return _configMethods;
            }

            set
            {
                _configMethods = value;
            }
        }

        public string DeviceName
        { 
            get
            {
                return _deviceName;
            }

            set
            {
                _deviceName = value;
            }
        }

        public string Manufacturer
        { 
            get
            {
                return _manufacturer;
            }

            set
            {
                _manufacturer = value;
            }
        }

        public string ModelName
        { 
            get
            {
                return _modelName;
            }

            set
            {
                _modelName = value;
            }
        }

        public string ModelNumber
        { 
            get
            {
                return _modelNumber;
            }

            set
            {
                _modelNumber = value;
            }
        }

        public string SerialNumber
        { 
            get
            {
                return _serialNumber;
            }

            set
            {
                _serialNumber = value;
            }
        }

        public byte[] DeviceType
        { 
            get
            {
                return _deviceType;
            }

            set
            {
                _deviceType = value;
            }
        }
    }

    /// <summary>
    /// Wraps the generic GetAsync and SetAsync calls on IWPS in typed methods, one per property, so
    /// callers cannot mistype a property name. Each string literal must match the remote property
    /// name exactly. The type argument fixes how the reply is read, so it must agree with the type
    /// in WPSProperties.
    /// </summary>
    internal static class WPSExtensions
    {
        public static Task<bool> GetProcessCredentialsAsync (this IWPS o) => o.GetAsync<bool> ("ProcessCredentials");
        public static Task<string> GetConfigMethodsAsync (this IWPS o) => o.GetAsync<string> ("ConfigMethods");
        public static Task<string> GetDeviceNameAsync (this IWPS o) => o.GetAsync<string> ("DeviceName");
        public static Task<string> GetManufacturerAsync (this IWPS o) => o.GetAsync<string> ("Manufacturer");
        public static Task<string> GetModelNameAsync (this IWPS o) => o.GetAsync<string> ("ModelName");
        public static Task<string> GetModelNumberAsync (this IWPS o) => o.GetAsync<string> ("ModelNumber");
        public static Task<string> GetSerialNumberAsync (this IWPS o) => o.GetAsync<string> ("SerialNumber");
        public static Task<byte[]> GetDeviceTypeAsync (this IWPS o) => o.GetAsync<byte[]> ("DeviceType");
        /// <summary>
        /// Setters exist for all eight WPS properties, so every field in WPSProperties can be both
        /// read and written remotely. Each setter returns the Task from SetAsync unchanged;
        /// awaiting it is how a caller sees completion or failure.
        /// </summary>
        public static Task SetProcessCredentialsAsync (this IWPS o, bool val) => o.SetAsync ("ProcessCredentials", val);
        public static Task SetConfigMethodsAsync (this IWPS o, string val) => o.SetAsync ("ConfigMethods", val);
        public static Task SetDeviceNameAsync (this IWPS o, string val) => o.SetAsync ("DeviceName", val);
        public static Task SetManufacturerAsync (this IWPS o, string val) => o.SetAsync ("Manufacturer", val);
        public static Task SetModelNameAsync (this IWPS o, string val) => o.SetAsync ("ModelName", val);
        public static Task SetModelNumberAsync (this IWPS o, string val) => o.SetAsync ("ModelNumber", val);
        public static Task SetSerialNumberAsync (this IWPS o, string val) => o.SetAsync ("SerialNumber", val);
        public static Task SetDeviceTypeAsync (this IWPS o, byte[] val) => o.SetAsync ("DeviceType", val);
    }

    /// <summary>
    /// Holds the P2P device property set. DictionaryAttribute makes Tmds.DBus treat it as a
    /// named-value dictionary, under the same field-naming pattern as WPSProperties
    /// (_p2PDeviceConfig for P2PDeviceConfig, _peerGO for PeerGO).
    /// </summary>
    [DictionaryAttribute]
    internal class P2PDeviceProperties 
    { 
        /// <summary>
        /// A nested dictionary of name-to-object entries; its keys and value types are not fixed
        /// here, so readers must check each entry's runtime type.
        /// </summary>
        private IDictionary<string, object> _p2PDeviceConfig; 
        /// <summary>
        /// Peers, Group, PeerGO and PersistentGroups hold ObjectPath references to other bus
        /// objects, not the objects' data. Reading a referenced object means a further call at that
        /// path.
        /// </summary>
        private ObjectPath[] _peers; 
        private string _role; 
        private ObjectPath _group; 
        private ObjectPath _peerGO; 
        private ObjectPath[] _persistentGroups; 
        public IDictionary<string, object> P2PDeviceConfig
        { 
            get
            {
                return _p2PDeviceConfig;
            }

            set
            {
                _p2PDeviceConfig = value;
            }
        }

        public ObjectPath[] Peers
        { 
            get
            {
                return _peers;
            }

            set
            {
                _peers = value;
            }
        }

        public string Role
        { 
            get
            {
                return _role;
            }

            set
            {
                _role = value;
            }
        }

        public ObjectPath Group
        { 
            get
            {
                return _group;
            }

            set
            {
                _group = value;
            }
        }

        public ObjectPath PeerGO
        { 
            get
            {
                return _peerGO;
            }

            set
            {
                _peerGO = value;
            }
        }

        public ObjectPath[] PersistentGroups
        { 
            get
            {
                return _persistentGroups;
            }

            set
            {
                _persistentGroups = value;
            }
        }
    }

    /// <summary>
    /// Typed accessors for IP2PDevice properties. Only P2PDeviceConfig has a setter, so the other
    /// five can only be read through these helpers.
    /// </summary>
    internal static class P2PDeviceExtensions
    {
        public static Task<IDictionary<string, object>> GetP2PDeviceConfigAsync (this IP2PDevice o) => o.GetAsync<IDictionary<string, object>> ("P2PDeviceConfig");
        public static Task<ObjectPath[]> GetPeersAsync (this IP2PDevice o) => o.GetAsync<ObjectPath[]> ("Peers");
        public static Task<string> GetRoleAsync (this IP2PDevice o) => o.GetAsync<string> ("Role");
        public static Task<ObjectPath> GetGroupAsync (this IP2PDevice o) => o.GetAsync<ObjectPath> ("Group");
        public static Task<ObjectPath> GetPeerGOAsync (this IP2PDevice o) => o.GetAsync<ObjectPath> ("PeerGO");
        public static Task<ObjectPath[]> GetPersistentGroupsAsync (this IP2PDevice o) => o.GetAsync<ObjectPath[]> ("PersistentGroups");
        /// <summary>
        /// Sends the whole dictionary as the new value; nothing here merges it with the current
        /// one, so a partial dictionary is passed on as-is.
        /// </summary>
        public static Task SetP2PDeviceConfigAsync (this IP2PDevice o, IDictionary<string, object> val) => o.SetAsync ("P2PDeviceConfig", val);
    }

    /// <summary>
    /// Holds the mesh property set under the same DictionaryAttribute field-naming pattern as the
    /// classes above.
    /// </summary>
    [DictionaryAttribute]
    internal class MeshProperties 
    { 
        /// <summary>
        /// A jagged array: one byte array per peer, and each inner array may differ in length.
        /// </summary>
        private byte[][] _meshPeers; 
        private byte[] _meshGroup; 
        public byte[][] MeshPeers
        { 
            get
            {
                return _meshPeers;
            }

            set
            {
                _meshPeers = value;
            }
        }

        public byte[] MeshGroup
        { 
            get
            {
                return _meshGroup;
            }

            set
            {
                _meshGroup = value;
            }
        }
    }

    /// <summary>
    /// Read-only typed accessors for IMesh; no setters are defined for either mesh property.
    /// </summary>
    internal static class MeshExtensions
    {
        public static Task<byte[][]> GetMeshPeersAsync (this IMesh o) => o.GetAsync<byte[][]> ("MeshPeers");
        public static Task<byte[]> GetMeshGroupAsync (this IMesh o) => o.GetAsync<byte[]> ("MeshGroup");
    }

    /// <summary>
    /// Holds a BSS property set. The odd field casing (_sSID, _bSSID, _wPA, _rSN, _wPS, _iEs)
    /// follows the same rule: drop the underscore, raise the first letter, and you get the key
    /// (SSID, BSSID, WPA, RSN, WPS, IEs). Renaming a field breaks that match.
    /// </summary>
    [DictionaryAttribute]
    internal class BSSProperties 
    { 
        /// <summary>
        /// SSID is a byte array, so it may hold bytes that are not valid text; decode it only if
        /// the caller knows the encoding.
        /// </summary>
        private byte[] _sSID; 
        private byte[] _bSSID; 
        private bool _privacy; 
        private string _mode; 
        /// <summary>
        /// Signed 16-bit, so negative values are representable; the range is -32768 to 32767.
        /// </summary>
        private short _signal; 
        /// <summary>
        /// Unsigned 16-bit, range 0 to 65535.
        /// </summary>
        private ushort _frequency; 
        /// <summary>
        /// One entry per rate; an empty or null array means no rates were given.
        /// </summary>
        private uint[] _rates; 
        /// <summary>
        /// WPA, RSN and WPS are nested name-to-object dictionaries whose contents are not typed
        /// here; each may be null when no value was set.
        /// </summary>
        private IDictionary<string, object> _wPA; 
        private IDictionary<string, object> _rSN; 
        private IDictionary<string, object> _wPS; 
        /// <summary>
        /// IEs stays a single flat byte array; any splitting into parts is done outside this class.
        /// </summary>
        private byte[] _iEs; 
        /// <summary>
        /// Unsigned 32-bit, range 0 to 4294967295.
        /// </summary>
        private uint _age; 
        public byte[] SSID
        { 
            get
            {
                return _sSID;
            }

            set
            {
                _sSID = value;
            }
        }

        public byte[] BSSID
        { 
            get
            {
                return _bSSID;
            }

            set
            {
                _bSSID = value;
            }
        }

        public bool Privacy
        { 
            get
            {
                return _privacy;
            }

            set
            {
                _privacy = value;
            }
        }

        public string Mode
        { 
            get
            {
                return _mode;
            }

            set
            {
                _mode = value;
            }
        }

        public short Signal
        { 
            get
            {
                return _signal;
            }

            set
            {
                _signal = value;
            }
        }

        public ushort Frequency
        { 
            get
            {
                return _frequency;
            }

            set
            {
                _frequency = value;
            }
        }

        public uint[] Rates
        { 
            get
            {
                return _rates;
            }

            set
            {
                _rates = value;
            }
        }

        public IDictionary<string, object> WPA
        { 
            get
            {
                return _wPA;
            }

            set
            {
                _wPA = value;
            }
        }

        public IDictionary<string, object> RSN
        { 
            get
            {
                return _rSN;
            }

            set
            {
                _rSN = value;
            }
        }

        public IDictionary<string, object> WPS
        { 
            get
            {
                return _wPS;
            }

            set
            {
                _wPS = value;
            }
        }

        public byte[] IEs
        { 
            get
            {
                return _iEs;
            }

            set
            {
                _iEs = value;
            }
        }

        public uint Age
        { 
            get
            {
                return _age;
            }

            set
            {
                _age = value;
            }
        }
    }

    /// <summary>
    /// Read-only typed accessors for IBSS, one per BSSProperties field. Each call fetches a single
    /// property, so reading several values takes several round trips.
    /// </summary>
    internal static class BSSExtensions
    {
        public static Task<byte[]> GetSSIDAsync (this IBSS o) => o.GetAsync<byte[]> ("SSID");
        public static Task<byte[]> GetBSSIDAsync (this IBSS o) => o.GetAsync<byte[]> ("BSSID");
        public static Task<bool> GetPrivacyAsync (this IBSS o) => o.GetAsync<bool> ("Privacy");
        public static Task<string> GetModeAsync (this IBSS o) => o.GetAsync<string> ("Mode");
        /// <summary>
        /// The type argument is short to match BSSProperties.Signal; a different type here would
        /// not match the signed 16-bit field.
        /// </summary>
        public static Task<short> GetSignalAsync (this IBSS o) => o.GetAsync<short> ("Signal");
        public static Task<ushort> GetFrequencyAsync (this IBSS o) => o.GetAsync<ushort> ("Frequency");
        public static Task<uint[]> GetRatesAsync (this IBSS o) => o.GetAsync<uint[]> ("Rates");
        public static Task<IDictionary<string, object>> GetWPAAsync (this IBSS o) => o.GetAsync<IDictionary<string, object>> ("WPA");
        public static Task<IDictionary<string, object>> GetRSNAsync (this IBSS o) => o.GetAsync<IDictionary<string, object>> ("RSN");
        public static Task<IDictionary<string, object>> GetWPSAsync (this IBSS o) => o.GetAsync<IDictionary<string, object>> ("WPS");
        public static Task<byte[]> GetIEsAsync (this IBSS o) => o.GetAsync<byte[]> ("IEs");
        public static Task<uint> GetAgeAsync (this IBSS o) => o.GetAsync<uint> ("Age");
    }

    /// <summary>
    /// Holds a network's property set: a nested configuration dictionary plus an enabled flag,
    /// under the same DictionaryAttribute field-naming pattern.
    /// </summary>
    [DictionaryAttribute]
    internal class NetworkProperties 
    { 
        /// <summary>
        /// Configuration entries as name-to-object pairs; the value types are not fixed here, so
        /// each entry's runtime type must be checked when read.
        /// </summary>
        private IDictionary<string, object> _properties; 
        private bool _enabled; 
        public IDictionary<string, object> Properties
        { 
            get
            {
                return _properties;
            }

            set
            {
                _properties = value;
            }
        }

        public bool Enabled
        { 
            get
            {
                return _enabled;
            }

            set
            {
                _enabled = value;
            }
        }
    }

    /// <summary>
    /// Typed accessors for INetwork. Both properties have getters and setters, so the configuration
    /// dictionary and the enabled flag can each be changed remotely.
    /// </summary>
    internal static class NetworkExtensions
    {
        public static Task<IDictionary<string, object>> GetPropertiesAsync (this INetwork o) => o.GetAsync<IDictionary<string, object>> ("Properties");
        public static Task<bool> GetEnabledAsync (this INetwork o) => o.GetAsync<bool> ("Enabled");
        /// <summary>
        /// Sends the given dictionary as the full Properties value. A caller wanting to change one
        /// entry must supply that entry in the dictionary it passes.
        /// </summary>
        public static Task SetPropertiesAsync (this INetwork o, IDictionary<string, object> val) => o.SetAsync ("Properties", val);
        public static Task SetEnabledAsync (this INetwork o, bool val) => o.SetAsync ("Enabled", val);
    }

}
