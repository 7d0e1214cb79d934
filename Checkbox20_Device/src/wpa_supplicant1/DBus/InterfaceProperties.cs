/*
 * Holds one snapshot of an interface's properties as a plain data bag that Tmds.DBus fills from,
 * or writes to, a string-keyed D-Bus dictionary. Each property is a get/set pair over a private
 * field with no validation, conversion or change notification, so a read returns exactly what was
 * last assigned or deserialized. The first group uses typed D-Bus values: booleans, signed and
 * unsigned integers, object paths, arrays and dictionaries. Every member from CtrlInterface onward
 * is a string. The class has no methods and never talks to the bus itself.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Tmds.DBus;

[assembly: InternalsVisibleTo(Connection.DynamicAssemblyName)]
namespace wpa_supplicant1.DBus
{
	/// <summary>
	/// [Dictionary] makes Tmds.DBus marshal the class as a D-Bus dictionary of string keys to
	/// variants rather than as a struct. Each property becomes one entry keyed by its name, so
	/// renaming a property changes the key it maps to.
	/// </summary>
	[Dictionary]
	class InterfaceProperties
	{
		/// <summary>
		/// Every field is explicitly set to its type's default. Until assigned, reference-typed
		/// members (dictionaries, arrays, strings) read back as null, so a caller must null-check
		/// Capabilities before enumerating it.
		/// </summary>
		IDictionary<string, object> _capabilities = default(IDictionary<string, object>);
		/// <summary>
		/// State is free text and no set of allowed values is enforced here, so checking it against
		/// particular state words is the caller's job.
		/// </summary>
		string _state = default(string);
		/// <summary>
		/// Because bool and the integer fields default to false or 0, a member that was never
		/// populated looks the same as one reported as false or 0. Nothing here records which
		/// members were actually filled.
		/// </summary>
		bool _scanning = default(bool);
		/// <summary>
		/// ApScan, BSSExpireAge and BSSExpireCount are uint and cannot hold negatives. A caller
		/// converting from a signed source must cast, and in an unchecked context -1 becomes
		/// 4294967295.
		/// </summary>
		uint _apScan = default(uint);
		uint _bSSExpireAge = default(uint);
		uint _bSSExpireCount = default(uint);
		string _country = default(string);
		string _ifname = default(string);
		string _driver = default(string);
		string _bridgeIfname = default(string);
		string _configFile = default(string);
		/// <summary>
		/// The ObjectPath fields refer to other D-Bus objects by path rather than holding their
		/// data. This class keeps only the path, and each field is default(ObjectPath) until set.
		/// </summary>
		ObjectPath _currentBSS = default(ObjectPath);
		ObjectPath _currentNetwork = default(ObjectPath);
		string _currentAuthMode = default(string);
		/// <summary>
		/// Blobs maps names to raw bytes. Both the dictionary and each byte[] are stored by
		/// reference, so changing an array obtained from the getter changes what this object holds.
		/// </summary>
		IDictionary<string, byte[]> _blobs = default(IDictionary<string, byte[]>);
		/// <summary>
		/// The length of BSSs, Networks and Stations is whatever was last assigned. Null and an
		/// empty array are different states here, and no entries are de-duplicated.
		/// </summary>
		ObjectPath[] _bSSs = default(ObjectPath[]);
		ObjectPath[] _networks = default(ObjectPath[]);
		bool _fastReauth = default(bool);
		/// <summary>
		/// ScanInterval is a signed int, unlike the uint fields above, so negative values can be
		/// represented and are stored as given.
		/// </summary>
		int _scanInterval = default(int);
		string _pKCS11EnginePath = default(string);
		string _pKCS11ModulePath = default(string);
		/// <summary>
		/// DisconnectReason, AuthStatusCode and AssocStatusCode are signed ints, and the setters
		/// keep negative values unchanged. Any sign carried in an assigned code therefore survives
		/// a read.
		/// </summary>
		int _disconnectReason = default(int);
		int _authStatusCode = default(int);
		int _assocStatusCode = default(int);
		/// <summary>
		/// RoamTime, SessionLength and BSSTMStatus are uint and RoamComplete is a bool. Like the
		/// other value types, they read as 0 or false until assigned.
		/// </summary>
		uint _roamTime = default(uint);
		bool _roamComplete = default(bool);
		uint _sessionLength = default(uint);
		uint _bSSTMStatus = default(uint);
		ObjectPath[] _stations = default(ObjectPath[]);
		/// <summary>
		/// This field has the same shape as Blobs, a dictionary of byte arrays, and both the map
		/// and its arrays are likewise stored by reference.
		/// </summary>
		IDictionary<string, byte[]> _mACAddressRandomizationMask = default(IDictionary<string, byte[]>);
		/// <summary>
		/// From here to the end every field is a string, even ones named like counts, flags or
		/// lists, such as MaxPeerLinks, FilterRssi and FreqList. No parsing happens in this class,
		/// so callers convert the text themselves and must handle null, empty or malformed values.
		/// </summary>
		string _ctrlInterface = default(string);
		string _ctrlInterfaceGroup = default(string);
		string _eapolVersion = default(string);
		string _bgscan = default(string);
		string _userMpm = default(string);
		string _maxPeerLinks = default(string);
		string _meshMaxInactivity = default(string);
		string _meshFwding = default(string);
		string _dot11RSNASAERetransPeriod = default(string);
		string _disableScanOffload = default(string);
		string _openscEnginePath = default(string);
		string _opensslCiphers = default(string);
		string _pcscReader = default(string);
		string _pcscPin = default(string);
		string _externalSim = default(string);
		string _driverParam = default(string);
		string _dot11RSNAConfigPMKLifetime = default(string);
		string _dot11RSNAConfigPMKReauthThreshold = default(string);
		string _dot11RSNAConfigSATimeout = default(string);
		string _updateConfig = default(string);
		string _uuid = default(string);
		string _autoUuid = default(string);
		string _deviceName = default(string);
		string _manufacturer = default(string);
		string _modelName = default(string);
		string _modelNumber = default(string);
		string _serialNumber = default(string);
		string _deviceType = default(string);
		string _osVersion = default(string);
		string _configMethods = default(string);
		string _wpsCredProcessing = default(string);
		string _wpsCredAddSae = default(string);
		string _wpsVendorExtM1 = default(string);
		string _secDeviceType = default(string);
		string _p2pListenRegClass = default(string);
		string _p2pListenChannel = default(string);
		string _p2pOperRegClass = default(string);
		string _p2pOperChannel = default(string);
		string _p2pGoIntent = default(string);
		string _p2pSsidPostfix = default(string);
		string _persistentReconnect = default(string);
		string _p2pIntraBss = default(string);
		string _p2pGroupIdle = default(string);
		string _p2pGoFreqChangePolicy = default(string);
		string _p2pPassphraseLen = default(string);
		string _p2pPrefChan = default(string);
		string _p2pNoGoFreq = default(string);
		string _p2pAddCliChan = default(string);
		string _p2pOptimizeListenChan = default(string);
		string _p2pGoHt40 = default(string);
		string _p2pGoVht = default(string);
		string _p2pGoHe = default(string);
		string _p2pGoEdmg = default(string);
		string _p2pDisabled = default(string);
		string _p2pGoCtwindow = default(string);
		string _p2pNoGroupIface = default(string);
		string _p2pIgnoreSharedFreq = default(string);
		string _ipAddrGo = default(string);
		string _ipAddrMask = default(string);
		string _ipAddrStart = default(string);
		string _ipAddrEnd = default(string);
		string _p2pCliProbe = default(string);
		string _p2pDeviceRandomMacAddr = default(string);
		string _p2pDevicePersistentMacAddr = default(string);
		string _p2pInterfaceRandomMacAddr = default(string);
		string _p2p6ghzDisable = default(string);
		string _bssMaxCount = default(string);
		string _filterSsids = default(string);
		string _filterRssi = default(string);
		string _maxNumSta = default(string);
		string _apIsolate = default(string);
		string _disassocLowAck = default(string);
		string _hs20 = default(string);
		string _interworking = default(string);
		string _hessid = default(string);
		string _accessNetworkType = default(string);
		string _goInterworking = default(string);
		string _goAccessNetworkType = default(string);
		string _goInternet = default(string);
		string _goVenueGroup = default(string);
		string _goVenueType = default(string);
		string _pbcInM1 = default(string);
		string _autoscan = default(string);
		string _wpsNfcDevPwId = default(string);
		string _wpsNfcDhPubkey = default(string);
		string _wpsNfcDhPrivkey = default(string);
		string _wpsNfcDevPw = default(string);
		string _extPasswordBackend = default(string);
		string _p2pGoMaxInactivity = default(string);
		string _autoInterworking = default(string);
		string _okc = default(string);
		string _pmf = default(string);
		string _saeGroups = default(string);
		string _saePwe = default(string);
		string _saePmkidInAssoc = default(string);
		string _dtimPeriod = default(string);
		string _beaconInt = default(string);
		string _apAssocrespElements = default(string);
		string _apVendorElements = default(string);
		string _ignoreOldScanRes = default(string);
		string _freqList = default(string);
		string _initialFreqList = default(string);
		string _scanCurFreq = default(string);
		string _scanResValidForConnect = default(string);
		string _schedScanInterval = default(string);
		string _schedScanStartDelay = default(string);
		string _tdlsExternalControl = default(string);
		string _osuDir = default(string);
		string _wowlanTriggers = default(string);
		string _p2pSearchDelay = default(string);
		string _macAddr = default(string);
		string _randAddrLifetime = default(string);
		string _preassocMacAddr = default(string);
		string _keyMgmtOffload = default(string);
		string _passiveScan = default(string);
		string _reassocSameBssOptim = default(string);
		string _wpsPriority = default(string);
		string _fstGroupId = default(string);
		string _fstPriority = default(string);
		string _fstLlt = default(string);
		string _certInCb = default(string);
		string _wpaRscRelaxation = default(string);
		string _schedScanPlans = default(string);
		string _nonPrefChan = default(string);
		string _mboCellCapa = default(string);
		string _disassocImminentRssiThreshold = default(string);
		string _oce = default(string);
		string _gasAddress3 = default(string);
		string _ftmResponder = default(string);
		string _ftmInitiator = default(string);
		string _gasRandAddrLifetime = default(string);
		string _gasRandMacAddr = default(string);
		string _dppConfigProcessing = default(string);
		string _dppName = default(string);
		string _dppMudUrl = default(string);
		string _colocIntfReporting = default(string);
		string _disableBtm = default(string);
		string _extendedKeyId = default(string);
		string _wowlanDisconnectOnDeinit = default(string);
		/// <summary>
		/// Each property below passes straight through to its matching field. The getter returns
		/// the field and the setter overwrites it, with no validation, copying, locking or events,
		/// so writes from several threads are not coordinated.
		/// </summary>
		public IDictionary<string, object> Capabilities { get { return _capabilities; } set { _capabilities = value; } }
		public string State { get { return _state; } set { _state = value; } }
		/// <summary>
		/// Scanning is only the last assigned snapshot. The class has no refresh path, so a caller
		/// wanting a current value has to fetch the properties again.
		/// </summary>
		public bool Scanning { get { return _scanning; } set { _scanning = value; } }
		public uint ApScan { get { return _apScan; } set { _apScan = value; } }
		public uint BSSExpireAge { get { return _bSSExpireAge; } set { _bSSExpireAge = value; } }
		public uint BSSExpireCount { get { return _bSSExpireCount; } set { _bSSExpireCount = value; } }
		public string Country { get { return _country; } set { _country = value; } }
		public string Ifname { get { return _ifname; } set { _ifname = value; } }
		public string Driver { get { return _driver; } set { _driver = value; } }
		public string BridgeIfname { get { return _bridgeIfname; } set { _bridgeIfname = value; } }
		public string ConfigFile { get { return _configFile; } set { _configFile = value; } }
		/// <summary>
		/// ObjectPath is a value type, so the getter returns a copy, and assigning through the
		/// setter is the only way to change what is held.
		/// </summary>
		public ObjectPath CurrentBSS { get { return _currentBSS; } set { _currentBSS = value; } }
		public ObjectPath CurrentNetwork { get { return _currentNetwork; } set { _currentNetwork = value; } }
		public string CurrentAuthMode { get { return _currentAuthMode; } set { _currentAuthMode = value; } }
		/// <summary>
		/// The getter returns the stored dictionary itself. Adding or removing entries through it
		/// edits this object's state directly, without going through the setter.
		/// </summary>
		public IDictionary<string, byte[]> Blobs { get { return _blobs; } set { _blobs = value; } }
		/// <summary>
		/// The getter returns the same array instance that was assigned. Anyone else holding that
		/// reference can overwrite its elements, so copy it first if a stable list is needed while
		/// iterating.
		/// </summary>
		public ObjectPath[] BSSs { get { return _bSSs; } set { _bSSs = value; } }
		public ObjectPath[] Networks { get { return _networks; } set { _networks = value; } }
		public bool FastReauth { get { return _fastReauth; } set { _fastReauth = value; } }
		/// <summary>
		/// ScanInterval accepts any int without clamping; assigning -5 stores -5 and a later read
		/// returns -5.
		/// </summary>
		public int ScanInterval { get { return _scanInterval; } set { _scanInterval = value; } }
		public string PKCS11EnginePath { get { return _pKCS11EnginePath; } set { _pKCS11EnginePath = value; } }
		public string PKCS11ModulePath { get { return _pKCS11ModulePath; } set { _pKCS11ModulePath = value; } }
		/// <summary>
		/// These three codes come back exactly as set. 0 is both the default and an assignable
		/// value, so reading 0 does not show whether a code was ever reported.
		/// </summary>
		public int DisconnectReason { get { return _disconnectReason; } set { _disconnectReason = value; } }
		public int AuthStatusCode { get { return _authStatusCode; } set { _authStatusCode = value; } }
		public int AssocStatusCode { get { return _assocStatusCode; } set { _assocStatusCode = value; } }
		public uint RoamTime { get { return _roamTime; } set { _roamTime = value; } }
		public bool RoamComplete { get { return _roamComplete; } set { _roamComplete = value; } }
		public uint SessionLength { get { return _sessionLength; } set { _sessionLength = value; } }
		public uint BSSTMStatus { get { return _bSSTMStatus; } set { _bSSTMStatus = value; } }
		/// <summary>
		/// Stations follows the same reference rules as BSSs and Networks: it is null until
		/// assigned, and the assigned array itself is returned.
		/// </summary>
		public ObjectPath[] Stations { get { return _stations; } set { _stations = value; } }
		/// <summary>
		/// MACAddressRandomizationMask exposes its dictionary by reference. The byte[] values have
		/// no length check here, so an array of any size is kept as assigned.
		/// </summary>
		public IDictionary<string, byte[]> MACAddressRandomizationMask { get { return _mACAddressRandomizationMask; } set { _mACAddressRandomizationMask = value; } }
		/// <summary>
		/// The string properties from here on share one contract. Each is null until set, accepts
		/// any string including empty, and returns the exact reference it was given.
		/// </summary>
		public string CtrlInterface { get { return _ctrlInterface; } set { _ctrlInterface = value; } }
		public string CtrlInterfaceGroup { get { return _ctrlInterfaceGroup; } set { _ctrlInterfaceGroup = value; } }
		public string EapolVersion { get { return _eapolVersion; } set { _eapolVersion = value; } }
		public string Bgscan { get { return _bgscan; } set { _bgscan = value; } }
		public string UserMpm { get { return _userMpm; } set { _userMpm = value; } }
		/// <summary>
		/// MaxPeerLinks is text, so any numeric comparison needs int.Parse or int.TryParse by the
		/// caller. TryParse returns false on null instead of throwing.
		/// </summary>
		public string MaxPeerLinks { get { return _maxPeerLinks; } set { _maxPeerLinks = value; } }
		public string MeshMaxInactivity { get { return _meshMaxInactivity; } set { _meshMaxInactivity = value; } }
		public string MeshFwding { get { return _meshFwding; } set { _meshFwding = value; } }
		public string Dot11RSNASAERetransPeriod { get { return _dot11RSNASAERetransPeriod; } set { _dot11RSNASAERetransPeriod = value; } }
		public string DisableScanOffload { get { return _disableScanOffload; } set { _disableScanOffload = value; } }
		public string OpenscEnginePath { get { return _openscEnginePath; } set { _openscEnginePath = value; } }
		public string OpensslCiphers { get { return _opensslCiphers; } set { _opensslCiphers = value; } }
		public string PcscReader { get { return _pcscReader; } set { _pcscReader = value; } }
		public string PcscPin { get { return _pcscPin; } set { _pcscPin = value; } }
		public string ExternalSim { get { return _externalSim; } set { _externalSim = value; } }
		public string DriverParam { get { return _driverParam; } set { _driverParam = value; } }
		/// <summary>
		/// The three Dot11RSNAConfig values are strings, and comparing them as text gives lexical
		/// order. For example "900" sorts after "43200" because '9' &gt; '4', so parse them before
		/// comparing sizes.
		/// </summary>
		public string Dot11RSNAConfigPMKLifetime { get { return _dot11RSNAConfigPMKLifetime; } set { _dot11RSNAConfigPMKLifetime = value; } }
		public string Dot11RSNAConfigPMKReauthThreshold { get { return _dot11RSNAConfigPMKReauthThreshold; } set { _dot11RSNAConfigPMKReauthThreshold = value; } }
		public string Dot11RSNAConfigSATimeout { get { return _dot11RSNAConfigSATimeout; } set { _dot11RSNAConfigSATimeout = value; } }
		public string UpdateConfig { get { return _updateConfig; } set { _updateConfig = value; } }
		/// <summary>
		/// Uuid and AutoUuid are stored without any format check. Converting them to Guid is up to
		/// callers, and Guid.TryParse returns false rather than throwing on null or bad text.
		/// </summary>
		public string Uuid { get { return _uuid; } set { _uuid = value; } }
		public string AutoUuid { get { return _autoUuid; } set { _autoUuid = value; } }
		public string DeviceName { get { return _deviceName; } set { _deviceName = value; } }
		public string Manufacturer { get { return _manufacturer; } set { _manufacturer = value; } }
		public string ModelName { get { return _modelName; } set { _modelName = value; } }
		public string ModelNumber { get { return _modelNumber; } set { _modelNumber = value; } }
		public string SerialNumber { get { return _serialNumber; } set { _serialNumber = value; } }
		public string DeviceType { get { return _deviceType; } set { _deviceType = value; } }
		public string OsVersion { get { return _osVersion; } set { _osVersion = value; } }
		public string ConfigMethods { get { return _configMethods; } set { _configMethods = value; } }
		public string WpsCredProcessing { get { return _wpsCredProcessing; } set { _wpsCredProcessing = value; } }
		public string WpsCredAddSae { get { return _wpsCredAddSae; } set { _wpsCredAddSae = value; } }
		public string WpsVendorExtM1 { get { return _wpsVendorExtM1; } set { _wpsVendorExtM1 = value; } }
		public string SecDeviceType { get { return _secDeviceType; } set { _secDeviceType = value; } }
		/// <summary>
		/// Each P2p property is an independent slot, and setting one never changes another. Keeping
		/// related channel and class values consistent is up to whoever assigns them.
		/// </summary>
		public string P2pListenRegClass { get { return _p2pListenRegClass; } set { _p2pListenRegClass = value; } }
		public string P2pListenChannel { get { return _p2pListenChannel; } set { _p2pListenChannel = value; } }
		public string P2pOperRegClass { get { return _p2pOperRegClass; } set { _p2pOperRegClass = value; } }
		public string P2pOperChannel { get { return _p2pOperChannel; } set { _p2pOperChannel = value; } }
		public string P2pGoIntent { get { return _p2pGoIntent; } set { _p2pGoIntent = value; } }
		public string P2pSsidPostfix { get { return _p2pSsidPostfix; } set { _p2pSsidPostfix = value; } }
		public string PersistentReconnect { get { return _persistentReconnect; } set { _persistentReconnect = value; } }
		public string P2pIntraBss { get { return _p2pIntraBss; } set { _p2pIntraBss = value; } }
		public string P2pGroupIdle { get { return _p2pGroupIdle; } set { _p2pGroupIdle = value; } }
		public string P2pGoFreqChangePolicy { get { return _p2pGoFreqChangePolicy; } set { _p2pGoFreqChangePolicy = value; } }
		public string P2pPassphraseLen { get { return _p2pPassphraseLen; } set { _p2pPassphraseLen = value; } }
		public string P2pPrefChan { get { return _p2pPrefChan; } set { _p2pPrefChan = value; } }
		public string P2pNoGoFreq { get { return _p2pNoGoFreq; } set { _p2pNoGoFreq = value; } }
		public string P2pAddCliChan { get { return _p2pAddCliChan; } set { _p2pAddCliChan = value; } }
		public string P2pOptimizeListenChan { get { return _p2pOptimizeListenChan; } set { _p2pOptimizeListenChan = value; } }
		public string P2pGoHt40 { get { return _p2pGoHt40; } set { _p2pGoHt40 = value; } }
		public string P2pGoVht { get { return _p2pGoVht; } set { _p2pGoVht = value; } }
		public string P2pGoHe { get { return _p2pGoHe; } set { _p2pGoHe = value; } }
		public string P2pGoEdmg { get { return _p2pGoEdmg; } set { _p2pGoEdmg = value; } }
		public string P2pDisabled { get { return _p2pDisabled; } set { _p2pDisabled = value; } }
		public string P2pGoCtwindow { get { return _p2pGoCtwindow; } set { _p2pGoCtwindow = value; } }
		public string P2pNoGroupIface { get { return _p2pNoGroupIface; } set { _p2pNoGroupIface = value; } }
		public string P2pIgnoreSharedFreq { get { return _p2pIgnoreSharedFreq; } set { _p2pIgnoreSharedFreq = value; } }
		public string IpAddrGo { get { return _ipAddrGo; } set { _ipAddrGo = value; } }
		public string IpAddrMask { get { return _ipAddrMask; } set { _ipAddrMask = value; } }
		public string IpAddrStart { get { return _ipAddrStart; } set { _ipAddrStart = value; } }
		public string IpAddrEnd { get { return _ipAddrEnd; } set { _ipAddrEnd = value; } }
		public string P2pCliProbe { get { return _p2pCliProbe; } set { _p2pCliProbe = value; } }
		public string P2pDeviceRandomMacAddr { get { return _p2pDeviceRandomMacAddr; } set { _p2pDeviceRandomMacAddr = value; } }
		public string P2pDevicePersistentMacAddr { get { return _p2pDevicePersistentMacAddr; } set { _p2pDevicePersistentMacAddr = value; } }
		public string P2pInterfaceRandomMacAddr { get { return _p2pInterfaceRandomMacAddr; } set { _p2pInterfaceRandomMacAddr = value; } }
		public string P2p6ghzDisable { get { return _p2p6ghzDisable; } set { _p2p6ghzDisable = value; } }
		/// <summary>
		/// BssMaxCount, FilterSsids and FilterRssi keep whatever text was assigned, so an unset
		/// value (null) and an empty string stay distinguishable.
		/// </summary>
		public string BssMaxCount { get { return _bssMaxCount; } set { _bssMaxCount = value; } }
		public string FilterSsids { get { return _filterSsids; } set { _filterSsids = value; } }
		public string FilterRssi { get { return _filterRssi; } set { _filterRssi = value; } }
		public string MaxNumSta { get { return _maxNumSta; } set { _maxNumSta = value; } }
		public string ApIsolate { get { return _apIsolate; } set { _apIsolate = value; } }
		public string DisassocLowAck { get { return _disassocLowAck; } set { _disassocLowAck = value; } }
		/// <summary>
		/// Hs20 through GoVenueType are separate string slots, none derived from another. Assigning
		/// Interworking therefore leaves GoInterworking and AutoInterworking unchanged.
		/// </summary>
		public string Hs20 { get { return _hs20; } set { _hs20 = value; } }
		public string Interworking { get { return _interworking; } set { _interworking = value; } }
		public string Hessid { get { return _hessid; } set { _hessid = value; } }
		public string AccessNetworkType { get { return _accessNetworkType; } set { _accessNetworkType = value; } }
		public string GoInterworking { get { return _goInterworking; } set { _goInterworking = value; } }
		public string GoAccessNetworkType { get { return _goAccessNetworkType; } set { _goAccessNetworkType = value; } }
		public string GoInternet { get { return _goInternet; } set { _goInternet = value; } }
		public string GoVenueGroup { get { return _goVenueGroup; } set { _goVenueGroup = value; } }
		public string GoVenueType { get { return _goVenueType; } set { _goVenueType = value; } }
		public string PbcInM1 { get { return _pbcInM1; } set { _pbcInM1 = value; } }
		public string Autoscan { get { return _autoscan; } set { _autoscan = value; } }
		/// <summary>
		/// The four WpsNfc values are stored as strings, and no encoding inside them is decoded
		/// here.
		/// </summary>
		public string WpsNfcDevPwId { get { return _wpsNfcDevPwId; } set { _wpsNfcDevPwId = value; } }
		public string WpsNfcDhPubkey { get { return _wpsNfcDhPubkey; } set { _wpsNfcDhPubkey = value; } }
		public string WpsNfcDhPrivkey { get { return _wpsNfcDhPrivkey; } set { _wpsNfcDhPrivkey = value; } }
		public string WpsNfcDevPw { get { return _wpsNfcDevPw; } set { _wpsNfcDevPw = value; } }
		public string ExtPasswordBackend { get { return _extPasswordBackend; } set { _extPasswordBackend = value; } }
		public string P2pGoMaxInactivity { get { return _p2pGoMaxInactivity; } set { _p2pGoMaxInactivity = value; } }
		public string AutoInterworking { get { return _autoInterworking; } set { _autoInterworking = value; } }
		public string Okc { get { return _okc; } set { _okc = value; } }
		public string Pmf { get { return _pmf; } set { _pmf = value; } }
		/// <summary>
		/// SaeGroups is a single string. Callers that need separate items must split it themselves,
		/// since no collection form is kept.
		/// </summary>
		public string SaeGroups { get { return _saeGroups; } set { _saeGroups = value; } }
		public string SaePwe { get { return _saePwe; } set { _saePwe = value; } }
		public string SaePmkidInAssoc { get { return _saePmkidInAssoc; } set { _saePmkidInAssoc = value; } }
		public string DtimPeriod { get { return _dtimPeriod; } set { _dtimPeriod = value; } }
		public string BeaconInt { get { return _beaconInt; } set { _beaconInt = value; } }
		public string ApAssocrespElements { get { return _apAssocrespElements; } set { _apAssocrespElements = value; } }
		public string ApVendorElements { get { return _apVendorElements; } set { _apVendorElements = value; } }
		public string IgnoreOldScanRes { get { return _ignoreOldScanRes; } set { _ignoreOldScanRes = value; } }
		/// <summary>
		/// FreqList and InitialFreqList are separate fields, so assigning one leaves the other
		/// unchanged.
		/// </summary>
		public string FreqList { get { return _freqList; } set { _freqList = value; } }
		public string InitialFreqList { get { return _initialFreqList; } set { _initialFreqList = value; } }
		public string ScanCurFreq { get { return _scanCurFreq; } set { _scanCurFreq = value; } }
		public string ScanResValidForConnect { get { return _scanResValidForConnect; } set { _scanResValidForConnect = value; } }
		public string SchedScanInterval { get { return _schedScanInterval; } set { _schedScanInterval = value; } }
		public string SchedScanStartDelay { get { return _schedScanStartDelay; } set { _schedScanStartDelay = value; } }
		public string TdlsExternalControl { get { return _tdlsExternalControl; } set { _tdlsExternalControl = value; } }
		public string OsuDir { get { return _osuDir; } set { _osuDir = value; } }
		public string WowlanTriggers { get { return _wowlanTriggers; } set { _wowlanTriggers = value; } }
		public string P2pSearchDelay { get { return _p2pSearchDelay; } set { _p2pSearchDelay = value; } }
		/// <summary>
		/// MacAddr and PreassocMacAddr get no MAC-format check, so casing and separators are kept
		/// exactly as assigned.
		/// </summary>
		public string MacAddr { get { return _macAddr; } set { _macAddr = value; } }
		public string RandAddrLifetime { get { return _randAddrLifetime; } set { _randAddrLifetime = value; } }
		public string PreassocMacAddr { get { return _preassocMacAddr; } set { _preassocMacAddr = value; } }
		public string KeyMgmtOffload { get { return _keyMgmtOffload; } set { _keyMgmtOffload = value; } }
		public string PassiveScan { get { return _passiveScan; } set { _passiveScan = value; } }
		public string ReassocSameBssOptim { get { return _reassocSameBssOptim; } set { _reassocSameBssOptim = value; } }
		public string WpsPriority { get { return _wpsPriority; } set { _wpsPriority = value; } }
		public string FstGroupId { get { return _fstGroupId; } set { _fstGroupId = value; } }
		public string FstPriority { get { return _fstPriority; } set { _fstPriority = value; } }
		public string FstLlt { get { return _fstLlt; } set { _fstLlt = value; } }
		public string CertInCb { get { return _certInCb; } set { _certInCb = value; } }
		public string WpaRscRelaxation { get { return _wpaRscRelaxation; } set { _wpaRscRelaxation = value; } }
		/// <summary>
		/// SchedScanPlans is kept as one string, like SaeGroups, with no splitting.
		/// </summary>
		public string SchedScanPlans { get { return _schedScanPlans; } set { _schedScanPlans = value; } }
		public string NonPrefChan { get { return _nonPrefChan; } set { _nonPrefChan = value; } }
		public string MboCellCapa { get { return _mboCellCapa; } set { _mboCellCapa = value; } }
		public string DisassocImminentRssiThreshold { get { return _disassocImminentRssiThreshold; } set { _disassocImminentRssiThreshold = value; } }
		public string Oce { get { return _oce; } set { _oce = value; } }
		public string GasAddress3 { get { return _gasAddress3; } set { _gasAddress3 = value; } }
		public string FtmResponder { get { return _ftmResponder; } set { _ftmResponder = value; } }
		public string FtmInitiator { get { return _ftmInitiator; } set { _ftmInitiator = value; } }
		public string GasRandAddrLifetime { get { return _gasRandAddrLifetime; } set { _gasRandAddrLifetime = value; } }
		public string GasRandMacAddr { get { return _gasRandMacAddr; } set { _gasRandMacAddr = value; } }
		/// <summary>
		/// The three Dpp properties are plain strings. DppMudUrl is not checked as a URI, so a
		/// caller would need Uri.TryCreate to validate it.
		/// </summary>
		public string DppConfigProcessing { get { return _dppConfigProcessing; } set { _dppConfigProcessing = value; } }
		public string DppName { get { return _dppName; } set { _dppName = value; } }
		public string DppMudUrl { get { return _dppMudUrl; } set { _dppMudUrl = value; } }
		public string ColocIntfReporting { get { return _colocIntfReporting; } set { _colocIntfReporting = value; } }
		public string DisableBtm { get { return _disableBtm; } set { _disableBtm = value; } }
		public string ExtendedKeyId { get { return _extendedKeyId; } set { _extendedKeyId = value; } }
		/// <summary>
		/// WowlanDisconnectOnDeinit ends the string block. A new member needs both a field and a
		/// pass-through property, and because of [Dictionary] its name becomes a new key.
		/// </summary>
		public string WowlanDisconnectOnDeinit { get { return _wowlanDisconnectOnDeinit; } set { _wowlanDisconnectOnDeinit = value; } }
	}
}
