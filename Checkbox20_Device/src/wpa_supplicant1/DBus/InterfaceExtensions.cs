/*
 * Exposes the properties of a remote wpa_supplicant interface object as typed async extension
 * methods on the Tmds.DBus proxy type IInterface. There is one getter per property and a setter
 * for each property that can be written. Every getter passes the exact property name to the
 * proxy's GetAsync together with the expected result type. Every setter passes the name and value
 * to SetAsync. The class keeps no state, and no call depends on an earlier one. Callers may
 * therefore use any method at any time and in any order, and each call makes its own request
 * through the proxy.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Tmds.DBus;

[assembly: InternalsVisibleToAttribute("Tmds.DBusProxy")]

namespace wpa_supplicant1.DBus
{
    /// <summary>
    /// Holds no fields, and every member is a one-line static extension over IInterface, so callers
    /// write proxy.GetStateAsync() instead of proxy.GetAsync&lt;string&gt;("State"). The class has
    /// no access modifier, which makes it internal. The assembly-level InternalsVisibleTo above
    /// gives the Tmds.DBusProxy assembly access to this assembly's internal types; Tmds.DBus builds
    /// its proxy implementations at run time in an assembly of that name. The name literals are
    /// checked only at run time, so a misspelt one still compiles.
    /// </summary>
    static class InterfaceExtensions
    {
        /// <summary>
        /// Returns a dictionary keyed by capability name whose values are typed only as object.
        /// Callers must cast each entry to its actual type before using it. There is no matching
        /// setter, so this property is read-only through this class.
        /// </summary>
        public static Task<IDictionary<string, object>> GetCapabilitiesAsync(this IInterface o)
            => o.GetAsync<IDictionary<string, object>>("Capabilities");

        /// <summary>
        /// The state arrives as a plain string, not an enum, so any comparison must match the
        /// remote spelling exactly. There is no setter.
        /// </summary>
        public static Task<string> GetStateAsync(this IInterface o)
            => o.GetAsync<string>("State");

        /// <summary>
        /// Read-only flag. Nothing is cached here, so each call repeats the remote read and two
        /// calls may return different values.
        /// </summary>
        public static Task<bool> GetScanningAsync(this IInterface o)
            => o.GetAsync<bool>("Scanning");

        /// <summary>
        /// Read as uint, and SetApScanAsync writes it as uint, so the pair uses one type. If one
        /// side changes type, change the other too, or a value written could no longer be read back
        /// as the type requested here.
        /// </summary>
        public static Task<uint> GetApScanAsync(this IInterface o)
            => o.GetAsync<uint>("ApScan");

        /// <summary>
        /// Both BSSExpireAge and BSSExpireCount are uint on read and write. A negative value is
        /// therefore rejected by the compiler before any call is made.
        /// </summary>
        public static Task<uint> GetBSSExpireAgeAsync(this IInterface o)
            => o.GetAsync<uint>("BSSExpireAge");

        public static Task<uint> GetBSSExpireCountAsync(this IInterface o)
            => o.GetAsync<uint>("BSSExpireCount");

        /// <summary>
        /// Returned as text, and writable through SetCountryAsync with the same string type.
        /// </summary>
        public static Task<string> GetCountryAsync(this IInterface o)
            => o.GetAsync<string>("Country");

        /// <summary>
        /// Ifname, Driver and ConfigFile are read-only strings here, with no setters. BridgeIfname,
        /// just below, is the writable exception in this group.
        /// </summary>
        public static Task<string> GetIfnameAsync(this IInterface o)
            => o.GetAsync<string>("Ifname");

        public static Task<string> GetDriverAsync(this IInterface o)
            => o.GetAsync<string>("Driver");

        /// <summary>
        /// Writable counterpart to Ifname, paired with SetBridgeIfnameAsync.
        /// </summary>
        public static Task<string> GetBridgeIfnameAsync(this IInterface o)
            => o.GetAsync<string>("BridgeIfname");

        public static Task<string> GetConfigFileAsync(this IInterface o)
            => o.GetAsync<string>("ConfigFile");

        /// <summary>
        /// Returns an ObjectPath that names another remote object, not the object itself. Reading
        /// that object's properties needs a separate proxy for the path.
        /// </summary>
        public static Task<ObjectPath> GetCurrentBSSAsync(this IInterface o)
            => o.GetAsync<ObjectPath>("CurrentBSS");

        /// <summary>
        /// Also an ObjectPath and read-only, like CurrentBSS. A path is returned, not an object,
        /// and any further access goes through the path.
        /// </summary>
        public static Task<ObjectPath> GetCurrentNetworkAsync(this IInterface o)
            => o.GetAsync<ObjectPath>("CurrentNetwork");

        /// <summary>
        /// Read-only text, with no matching setter in this class.
        /// </summary>
        public static Task<string> GetCurrentAuthModeAsync(this IInterface o)
            => o.GetAsync<string>("CurrentAuthMode");

        /// <summary>
        /// Values are raw byte arrays keyed by blob name. This dictionary is read-only here, unlike
        /// MACAddressRandomizationMask, which has the same type and also has a setter.
        /// </summary>
        public static Task<IDictionary<string, byte[]>> GetBlobsAsync(this IInterface o)
            => o.GetAsync<IDictionary<string, byte[]>>("Blobs");

        /// <summary>
        /// Returns only paths, one element per entry. Each element must be resolved through its own
        /// proxy before its properties can be read. There is no setter.
        /// </summary>
        public static Task<ObjectPath[]> GetBSSsAsync(this IInterface o)
            => o.GetAsync<ObjectPath[]>("BSSs");

        /// <summary>
        /// Same shape as BSSs: an array of ObjectPath, read-only here.
        /// </summary>
        public static Task<ObjectPath[]> GetNetworksAsync(this IInterface o)
            => o.GetAsync<ObjectPath[]>("Networks");

        /// <summary>
        /// Boolean on read and on write, paired with SetFastReauthAsync.
        /// </summary>
        public static Task<bool> GetFastReauthAsync(this IInterface o)
            => o.GetAsync<bool>("FastReauth");

        /// <summary>
        /// Signed int, unlike the uint ApScan and BSSExpire properties. SetScanIntervalAsync
        /// therefore accepts negative numbers at compile time, and any range check happens on the
        /// remote side, not in this class.
        /// </summary>
        public static Task<int> GetScanIntervalAsync(this IInterface o)
            => o.GetAsync<int>("ScanInterval");

        /// <summary>
        /// PKCS11EnginePath and PKCS11ModulePath are read-only here. The writable engine and module
        /// settings further down are separate properties with different names.
        /// </summary>
        public static Task<string> GetPKCS11EnginePathAsync(this IInterface o)
            => o.GetAsync<string>("PKCS11EnginePath");

        public static Task<string> GetPKCS11ModulePathAsync(this IInterface o)
            => o.GetAsync<string>("PKCS11ModulePath");

        /// <summary>
        /// DisconnectReason, AuthStatusCode and AssocStatusCode come back as signed int codes. This
        /// class does not map them to names; callers interpret the numbers themselves.
        /// </summary>
        public static Task<int> GetDisconnectReasonAsync(this IInterface o)
            => o.GetAsync<int>("DisconnectReason");

        public static Task<int> GetAuthStatusCodeAsync(this IInterface o)
            => o.GetAsync<int>("AuthStatusCode");

        public static Task<int> GetAssocStatusCodeAsync(this IInterface o)
            => o.GetAsync<int>("AssocStatusCode");

        /// <summary>
        /// RoamTime and SessionLength are uint and RoamComplete is bool. All three are read-only,
        /// and each is read in its own call, so values read one after another are not guaranteed to
        /// describe the same moment.
        /// </summary>
        public static Task<uint> GetRoamTimeAsync(this IInterface o)
            => o.GetAsync<uint>("RoamTime");

        public static Task<bool> GetRoamCompleteAsync(this IInterface o)
            => o.GetAsync<bool>("RoamComplete");

        public static Task<uint> GetSessionLengthAsync(this IInterface o)
            => o.GetAsync<uint>("SessionLength");

        /// <summary>
        /// Read-only uint, returned exactly as received, with no conversion in this class.
        /// </summary>
        public static Task<uint> GetBSSTMStatusAsync(this IInterface o)
            => o.GetAsync<uint>("BSSTMStatus");

        /// <summary>
        /// Another array of ObjectPath, read-only and resolved the same way as BSSs and Networks.
        /// </summary>
        public static Task<ObjectPath[]> GetStationsAsync(this IInterface o)
            => o.GetAsync<ObjectPath[]>("Stations");

        /// <summary>
        /// Dictionary of byte arrays keyed by string. Unlike Blobs, it has a setter of the same
        /// type, so a value read here can be changed and written back with
        /// SetMACAddressRandomizationMaskAsync.
        /// </summary>
        public static Task<IDictionary<string, byte[]>> GetMACAddressRandomizationMaskAsync(this IInterface o)
            => o.GetAsync<IDictionary<string, byte[]>>("MACAddressRandomizationMask");

        /// <summary>
        /// From here to the last getter, every property is typed string, including those whose
        /// names suggest numbers, flags or lists. Each has a setter with the same name literal
        /// further down, and callers parse and format the text themselves.
        /// </summary>
        public static Task<string> GetCtrlInterfaceAsync(this IInterface o)
            => o.GetAsync<string>("CtrlInterface");

        public static Task<string> GetCtrlInterfaceGroupAsync(this IInterface o)
            => o.GetAsync<string>("CtrlInterfaceGroup");

        /// <summary>
        /// Stays a string even if its content looks like a number. Callers who need a number must
        /// parse the text themselves.
        /// </summary>
        public static Task<string> GetEapolVersionAsync(this IInterface o)
            => o.GetAsync<string>("EapolVersion");

        public static Task<string> GetBgscanAsync(this IInterface o)
            => o.GetAsync<string>("Bgscan");

        public static Task<string> GetUserMpmAsync(this IInterface o)
            => o.GetAsync<string>("UserMpm");

        /// <summary>
        /// Arrives as text. A numeric value must be parsed, for example with int.Parse, before any
        /// arithmetic, and parsing fails if the remote text is not a number.
        /// </summary>
        public static Task<string> GetMaxPeerLinksAsync(this IInterface o)
            => o.GetAsync<string>("MaxPeerLinks");

        public static Task<string> GetMeshMaxInactivityAsync(this IInterface o)
            => o.GetAsync<string>("MeshMaxInactivity");

        public static Task<string> GetMeshFwdingAsync(this IInterface o)
            => o.GetAsync<string>("MeshFwding");

        public static Task<string> GetDot11RSNASAERetransPeriodAsync(this IInterface o)
            => o.GetAsync<string>("Dot11RSNASAERetransPeriod");

        public static Task<string> GetDisableScanOffloadAsync(this IInterface o)
            => o.GetAsync<string>("DisableScanOffload");

        public static Task<string> GetOpenscEnginePathAsync(this IInterface o)
            => o.GetAsync<string>("OpenscEnginePath");

        public static Task<string> GetOpensslCiphersAsync(this IInterface o)
            => o.GetAsync<string>("OpensslCiphers");

        public static Task<string> GetPcscReaderAsync(this IInterface o)
            => o.GetAsync<string>("PcscReader");

        /// <summary>
        /// Read with the same plain string call as every other property in this group; no handling
        /// is specific to this property.
        /// </summary>
        public static Task<string> GetPcscPinAsync(this IInterface o)
            => o.GetAsync<string>("PcscPin");

        public static Task<string> GetExternalSimAsync(this IInterface o)
            => o.GetAsync<string>("ExternalSim");

        public static Task<string> GetDriverParamAsync(this IInterface o)
            => o.GetAsync<string>("DriverParam");

        public static Task<string> GetDot11RSNAConfigPMKLifetimeAsync(this IInterface o)
            => o.GetAsync<string>("Dot11RSNAConfigPMKLifetime");

        public static Task<string> GetDot11RSNAConfigPMKReauthThresholdAsync(this IInterface o)
            => o.GetAsync<string>("Dot11RSNAConfigPMKReauthThreshold");

        public static Task<string> GetDot11RSNAConfigSATimeoutAsync(this IInterface o)
            => o.GetAsync<string>("Dot11RSNAConfigSATimeout");

        /// <summary>
        /// Like the other string properties, this is read and written as text, so any on/off
        /// meaning is expressed as a string, not a bool.
        /// </summary>
        public static Task<string> GetUpdateConfigAsync(this IInterface o)
            => o.GetAsync<string>("UpdateConfig");

        /// <summary>
        /// Uuid and AutoUuid are separate properties, each read with its own call.
        /// </summary>
        public static Task<string> GetUuidAsync(this IInterface o)
            => o.GetAsync<string>("Uuid");

        public static Task<string> GetAutoUuidAsync(this IInterface o)
            => o.GetAsync<string>("AutoUuid");

        public static Task<string> GetDeviceNameAsync(this IInterface o)
            => o.GetAsync<string>("DeviceName");

        public static Task<string> GetManufacturerAsync(this IInterface o)
            => o.GetAsync<string>("Manufacturer");

        public static Task<string> GetModelNameAsync(this IInterface o)
            => o.GetAsync<string>("ModelName");

        public static Task<string> GetModelNumberAsync(this IInterface o)
            => o.GetAsync<string>("ModelNumber");

        public static Task<string> GetSerialNumberAsync(this IInterface o)
            => o.GetAsync<string>("SerialNumber");

        public static Task<string> GetDeviceTypeAsync(this IInterface o)
            => o.GetAsync<string>("DeviceType");

        public static Task<string> GetOsVersionAsync(this IInterface o)
            => o.GetAsync<string>("OsVersion");

        public static Task<string> GetConfigMethodsAsync(this IInterface o)
            => o.GetAsync<string>("ConfigMethods");

        public static Task<string> GetWpsCredProcessingAsync(this IInterface o)
            => o.GetAsync<string>("WpsCredProcessing");

        public static Task<string> GetWpsCredAddSaeAsync(this IInterface o)
            => o.GetAsync<string>("WpsCredAddSae");

        public static Task<string> GetWpsVendorExtM1Async(this IInterface o)
            => o.GetAsync<string>("WpsVendorExtM1");

        public static Task<string> GetSecDeviceTypeAsync(this IInterface o)
            => o.GetAsync<string>("SecDeviceType");

        /// <summary>
        /// Class and channel settings, here and in the next few getters, come back as strings.
        /// Numeric parsing is left to the caller.
        /// </summary>
        public static Task<string> GetP2pListenRegClassAsync(this IInterface o)
            => o.GetAsync<string>("P2pListenRegClass");

        public static Task<string> GetP2pListenChannelAsync(this IInterface o)
            => o.GetAsync<string>("P2pListenChannel");

        public static Task<string> GetP2pOperRegClassAsync(this IInterface o)
            => o.GetAsync<string>("P2pOperRegClass");

        public static Task<string> GetP2pOperChannelAsync(this IInterface o)
            => o.GetAsync<string>("P2pOperChannel");

        public static Task<string> GetP2pGoIntentAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoIntent");

        public static Task<string> GetP2pSsidPostfixAsync(this IInterface o)
            => o.GetAsync<string>("P2pSsidPostfix");

        public static Task<string> GetPersistentReconnectAsync(this IInterface o)
            => o.GetAsync<string>("PersistentReconnect");

        public static Task<string> GetP2pIntraBssAsync(this IInterface o)
            => o.GetAsync<string>("P2pIntraBss");

        public static Task<string> GetP2pGroupIdleAsync(this IInterface o)
            => o.GetAsync<string>("P2pGroupIdle");

        public static Task<string> GetP2pGoFreqChangePolicyAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoFreqChangePolicy");

        public static Task<string> GetP2pPassphraseLenAsync(this IInterface o)
            => o.GetAsync<string>("P2pPassphraseLen");

        public static Task<string> GetP2pPrefChanAsync(this IInterface o)
            => o.GetAsync<string>("P2pPrefChan");

        /// <summary>
        /// A list-like setting held in one string. Any splitting into items is done by the caller,
        /// not by this method.
        /// </summary>
        public static Task<string> GetP2pNoGoFreqAsync(this IInterface o)
            => o.GetAsync<string>("P2pNoGoFreq");

        public static Task<string> GetP2pAddCliChanAsync(this IInterface o)
            => o.GetAsync<string>("P2pAddCliChan");

        public static Task<string> GetP2pOptimizeListenChanAsync(this IInterface o)
            => o.GetAsync<string>("P2pOptimizeListenChan");

        public static Task<string> GetP2pGoHt40Async(this IInterface o)
            => o.GetAsync<string>("P2pGoHt40");

        public static Task<string> GetP2pGoVhtAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoVht");

        public static Task<string> GetP2pGoHeAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoHe");

        public static Task<string> GetP2pGoEdmgAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoEdmg");

        /// <summary>
        /// Returned as a string, not a bool, so a check such as "is disabled" means comparing or
        /// parsing the text.
        /// </summary>
        public static Task<string> GetP2pDisabledAsync(this IInterface o)
            => o.GetAsync<string>("P2pDisabled");

        public static Task<string> GetP2pGoCtwindowAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoCtwindow");

        public static Task<string> GetP2pNoGroupIfaceAsync(this IInterface o)
            => o.GetAsync<string>("P2pNoGroupIface");

        public static Task<string> GetP2pIgnoreSharedFreqAsync(this IInterface o)
            => o.GetAsync<string>("P2pIgnoreSharedFreq");

        /// <summary>
        /// IpAddrGo, IpAddrMask, IpAddrStart and IpAddrEnd are read by four independent calls.
        /// Reading all four gives four separate snapshots, not one consistent set.
        /// </summary>
        public static Task<string> GetIpAddrGoAsync(this IInterface o)
            => o.GetAsync<string>("IpAddrGo");

        public static Task<string> GetIpAddrMaskAsync(this IInterface o)
            => o.GetAsync<string>("IpAddrMask");

        public static Task<string> GetIpAddrStartAsync(this IInterface o)
            => o.GetAsync<string>("IpAddrStart");

        public static Task<string> GetIpAddrEndAsync(this IInterface o)
            => o.GetAsync<string>("IpAddrEnd");

        public static Task<string> GetP2pCliProbeAsync(this IInterface o)
            => o.GetAsync<string>("P2pCliProbe");

        /// <summary>
        /// The three P2p MAC address settings here are separate properties, each a string read on
        /// its own.
        /// </summary>
        public static Task<string> GetP2pDeviceRandomMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("P2pDeviceRandomMacAddr");

        public static Task<string> GetP2pDevicePersistentMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("P2pDevicePersistentMacAddr");

        public static Task<string> GetP2pInterfaceRandomMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("P2pInterfaceRandomMacAddr");

        /// <summary>
        /// The name begins with a digit after "P2p", and the literal must keep exactly that
        /// spelling for the lookup to match.
        /// </summary>
        public static Task<string> GetP2p6ghzDisableAsync(this IInterface o)
            => o.GetAsync<string>("P2p6ghzDisable");

        /// <summary>
        /// Count-like setting delivered as a string, to be parsed by the caller before use as a
        /// number.
        /// </summary>
        public static Task<string> GetBssMaxCountAsync(this IInterface o)
            => o.GetAsync<string>("BssMaxCount");

        public static Task<string> GetFilterSsidsAsync(this IInterface o)
            => o.GetAsync<string>("FilterSsids");

        public static Task<string> GetFilterRssiAsync(this IInterface o)
            => o.GetAsync<string>("FilterRssi");

        public static Task<string> GetMaxNumStaAsync(this IInterface o)
            => o.GetAsync<string>("MaxNumSta");

        public static Task<string> GetApIsolateAsync(this IInterface o)
            => o.GetAsync<string>("ApIsolate");

        public static Task<string> GetDisassocLowAckAsync(this IInterface o)
            => o.GetAsync<string>("DisassocLowAck");

        /// <summary>
        /// Short names such as this one are passed through verbatim. The string literal alone
        /// decides which remote property is read.
        /// </summary>
        public static Task<string> GetHs20Async(this IInterface o)
            => o.GetAsync<string>("Hs20");

        public static Task<string> GetInterworkingAsync(this IInterface o)
            => o.GetAsync<string>("Interworking");

        public static Task<string> GetHessidAsync(this IInterface o)
            => o.GetAsync<string>("Hessid");

        public static Task<string> GetAccessNetworkTypeAsync(this IInterface o)
            => o.GetAsync<string>("AccessNetworkType");

        public static Task<string> GetGoInterworkingAsync(this IInterface o)
            => o.GetAsync<string>("GoInterworking");

        public static Task<string> GetGoAccessNetworkTypeAsync(this IInterface o)
            => o.GetAsync<string>("GoAccessNetworkType");

        public static Task<string> GetGoInternetAsync(this IInterface o)
            => o.GetAsync<string>("GoInternet");

        public static Task<string> GetGoVenueGroupAsync(this IInterface o)
            => o.GetAsync<string>("GoVenueGroup");

        public static Task<string> GetGoVenueTypeAsync(this IInterface o)
            => o.GetAsync<string>("GoVenueType");

        public static Task<string> GetPbcInM1Async(this IInterface o)
            => o.GetAsync<string>("PbcInM1");

        /// <summary>
        /// Plain string getter, with a setter of the same name below.
        /// </summary>
        public static Task<string> GetAutoscanAsync(this IInterface o)
            => o.GetAsync<string>("Autoscan");

        public static Task<string> GetWpsNfcDevPwIdAsync(this IInterface o)
            => o.GetAsync<string>("WpsNfcDevPwId");

        public static Task<string> GetWpsNfcDhPubkeyAsync(this IInterface o)
            => o.GetAsync<string>("WpsNfcDhPubkey");

        public static Task<string> GetWpsNfcDhPrivkeyAsync(this IInterface o)
            => o.GetAsync<string>("WpsNfcDhPrivkey");

        public static Task<string> GetWpsNfcDevPwAsync(this IInterface o)
            => o.GetAsync<string>("WpsNfcDevPw");

        /// <summary>
        /// String property with a matching setter. The text is returned exactly as the remote side
        /// supplies it.
        /// </summary>
        public static Task<string> GetExtPasswordBackendAsync(this IInterface o)
            => o.GetAsync<string>("ExtPasswordBackend");

        public static Task<string> GetP2pGoMaxInactivityAsync(this IInterface o)
            => o.GetAsync<string>("P2pGoMaxInactivity");

        public static Task<string> GetAutoInterworkingAsync(this IInterface o)
            => o.GetAsync<string>("AutoInterworking");

        public static Task<string> GetOkcAsync(this IInterface o)
            => o.GetAsync<string>("Okc");

        public static Task<string> GetPmfAsync(this IInterface o)
            => o.GetAsync<string>("Pmf");

        /// <summary>
        /// Any list of groups held here is one string, and splitting and joining are the caller's
        /// job on both read and write.
        /// </summary>
        public static Task<string> GetSaeGroupsAsync(this IInterface o)
            => o.GetAsync<string>("SaeGroups");

        public static Task<string> GetSaePweAsync(this IInterface o)
            => o.GetAsync<string>("SaePwe");

        public static Task<string> GetSaePmkidInAssocAsync(this IInterface o)
            => o.GetAsync<string>("SaePmkidInAssoc");

        /// <summary>
        /// DtimPeriod and BeaconInt are numeric-looking settings exposed as text. Callers must
        /// parse them after reading, for example with int.Parse, and format them back to a string
        /// before passing them to the setters.
        /// </summary>
        public static Task<string> GetDtimPeriodAsync(this IInterface o)
            => o.GetAsync<string>("DtimPeriod");

        public static Task<string> GetBeaconIntAsync(this IInterface o)
            => o.GetAsync<string>("BeaconInt");

        public static Task<string> GetApAssocrespElementsAsync(this IInterface o)
            => o.GetAsync<string>("ApAssocrespElements");

        public static Task<string> GetApVendorElementsAsync(this IInterface o)
            => o.GetAsync<string>("ApVendorElements");

        public static Task<string> GetIgnoreOldScanResAsync(this IInterface o)
            => o.GetAsync<string>("IgnoreOldScanRes");

        /// <summary>
        /// FreqList and InitialFreqList are distinct properties read with separate calls. Both are
        /// strings, however many values they contain.
        /// </summary>
        public static Task<string> GetFreqListAsync(this IInterface o)
            => o.GetAsync<string>("FreqList");

        public static Task<string> GetInitialFreqListAsync(this IInterface o)
            => o.GetAsync<string>("InitialFreqList");

        public static Task<string> GetScanCurFreqAsync(this IInterface o)
            => o.GetAsync<string>("ScanCurFreq");

        public static Task<string> GetScanResValidForConnectAsync(this IInterface o)
            => o.GetAsync<string>("ScanResValidForConnect");

        /// <summary>
        /// Scheduling settings here and at SchedScanStartDelay and SchedScanPlans are strings, so
        /// any number inside must be parsed by the caller.
        /// </summary>
        public static Task<string> GetSchedScanIntervalAsync(this IInterface o)
            => o.GetAsync<string>("SchedScanInterval");

        public static Task<string> GetSchedScanStartDelayAsync(this IInterface o)
            => o.GetAsync<string>("SchedScanStartDelay");

        public static Task<string> GetTdlsExternalControlAsync(this IInterface o)
            => o.GetAsync<string>("TdlsExternalControl");

        public static Task<string> GetOsuDirAsync(this IInterface o)
            => o.GetAsync<string>("OsuDir");

        public static Task<string> GetWowlanTriggersAsync(this IInterface o)
            => o.GetAsync<string>("WowlanTriggers");

        public static Task<string> GetP2pSearchDelayAsync(this IInterface o)
            => o.GetAsync<string>("P2pSearchDelay");

        /// <summary>
        /// The address is a string here, unlike the byte-array values of
        /// MACAddressRandomizationMask.
        /// </summary>
        public static Task<string> GetMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("MacAddr");

        public static Task<string> GetRandAddrLifetimeAsync(this IInterface o)
            => o.GetAsync<string>("RandAddrLifetime");

        public static Task<string> GetPreassocMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("PreassocMacAddr");

        public static Task<string> GetKeyMgmtOffloadAsync(this IInterface o)
            => o.GetAsync<string>("KeyMgmtOffload");

        public static Task<string> GetPassiveScanAsync(this IInterface o)
            => o.GetAsync<string>("PassiveScan");

        public static Task<string> GetReassocSameBssOptimAsync(this IInterface o)
            => o.GetAsync<string>("ReassocSameBssOptim");

        public static Task<string> GetWpsPriorityAsync(this IInterface o)
            => o.GetAsync<string>("WpsPriority");

        /// <summary>
        /// FstGroupId, FstPriority and FstLlt are three separate string properties, each read on
        /// its own.
        /// </summary>
        public static Task<string> GetFstGroupIdAsync(this IInterface o)
            => o.GetAsync<string>("FstGroupId");

        public static Task<string> GetFstPriorityAsync(this IInterface o)
            => o.GetAsync<string>("FstPriority");

        public static Task<string> GetFstLltAsync(this IInterface o)
            => o.GetAsync<string>("FstLlt");

        public static Task<string> GetCertInCbAsync(this IInterface o)
            => o.GetAsync<string>("CertInCb");

        public static Task<string> GetWpaRscRelaxationAsync(this IInterface o)
            => o.GetAsync<string>("WpaRscRelaxation");

        public static Task<string> GetSchedScanPlansAsync(this IInterface o)
            => o.GetAsync<string>("SchedScanPlans");

        public static Task<string> GetNonPrefChanAsync(this IInterface o)
            => o.GetAsync<string>("NonPrefChan");

        public static Task<string> GetMboCellCapaAsync(this IInterface o)
            => o.GetAsync<string>("MboCellCapa");

        public static Task<string> GetDisassocImminentRssiThresholdAsync(this IInterface o)
            => o.GetAsync<string>("DisassocImminentRssiThreshold");

        /// <summary>
        /// Short name passed through verbatim, like Okc and Pmf above. The literal is what selects
        /// the property.
        /// </summary>
        public static Task<string> GetOceAsync(this IInterface o)
            => o.GetAsync<string>("Oce");

        public static Task<string> GetGasAddress3Async(this IInterface o)
            => o.GetAsync<string>("GasAddress3");

        public static Task<string> GetFtmResponderAsync(this IInterface o)
            => o.GetAsync<string>("FtmResponder");

        public static Task<string> GetFtmInitiatorAsync(this IInterface o)
            => o.GetAsync<string>("FtmInitiator");

        public static Task<string> GetGasRandAddrLifetimeAsync(this IInterface o)
            => o.GetAsync<string>("GasRandAddrLifetime");

        public static Task<string> GetGasRandMacAddrAsync(this IInterface o)
            => o.GetAsync<string>("GasRandMacAddr");

        /// <summary>
        /// DppConfigProcessing, DppName and DppMudUrl are independent string properties with
        /// matching setters.
        /// </summary>
        public static Task<string> GetDppConfigProcessingAsync(this IInterface o)
            => o.GetAsync<string>("DppConfigProcessing");

        public static Task<string> GetDppNameAsync(this IInterface o)
            => o.GetAsync<string>("DppName");

        public static Task<string> GetDppMudUrlAsync(this IInterface o)
            => o.GetAsync<string>("DppMudUrl");

        public static Task<string> GetColocIntfReportingAsync(this IInterface o)
            => o.GetAsync<string>("ColocIntfReporting");

        public static Task<string> GetDisableBtmAsync(this IInterface o)
            => o.GetAsync<string>("DisableBtm");

        public static Task<string> GetExtendedKeyIdAsync(this IInterface o)
            => o.GetAsync<string>("ExtendedKeyId");

        /// <summary>
        /// Last getter. The setters that follow cover ApScan through ScanInterval (the uint, bool
        /// and int settings, plus Country and BridgeIfname), then MACAddressRandomizationMask, then
        /// every string property from CtrlInterface on.
        /// </summary>
        public static Task<string> GetWowlanDisconnectOnDeinitAsync(this IInterface o)
            => o.GetAsync<string>("WowlanDisconnectOnDeinit");
        /// <summary>
        /// Setters return a plain Task with no result, and the new value is not read back here. The
        /// C# type of val decides the type handed to SetAsync, so this method sends a uint, the
        /// same type GetApScanAsync requests.
        /// </summary>
        public static Task SetApScanAsync(this IInterface o, uint val)
            => o.SetAsync("ApScan", val);

        /// <summary>
        /// Both expire setters take uint, matching their getters, so they share the same
        /// non-negative range.
        /// </summary>
        public static Task SetBSSExpireAgeAsync(this IInterface o, uint val)
            => o.SetAsync("BSSExpireAge", val);

        public static Task SetBSSExpireCountAsync(this IInterface o, uint val)
            => o.SetAsync("BSSExpireCount", val);

        /// <summary>
        /// Sends the country as text. The string is passed to SetAsync as given, with no formatting
        /// or checking in this method.
        /// </summary>
        public static Task SetCountryAsync(this IInterface o, string val)
            => o.SetAsync("Country", val);

        public static Task SetBridgeIfnameAsync(this IInterface o, string val)
            => o.SetAsync("BridgeIfname", val);

        /// <summary>
        /// Writes a bool, the same type GetFastReauthAsync reads.
        /// </summary>
        public static Task SetFastReauthAsync(this IInterface o, bool val)
            => o.SetAsync("FastReauth", val);

        /// <summary>
        /// Takes a signed int, so a call such as SetScanIntervalAsync(o, -1) compiles and is
        /// forwarded unchanged. Only the remote side can reject it.
        /// </summary>
        public static Task SetScanIntervalAsync(this IInterface o, int val)
            => o.SetAsync("ScanInterval", val);

        /// <summary>
        /// Takes the same dictionary type that GetMACAddressRandomizationMaskAsync returns, so a
        /// mask read, modified and written back keeps its shape.
        /// </summary>
        public static Task SetMACAddressRandomizationMaskAsync(this IInterface o, IDictionary<string, byte[]> val)
            => o.SetAsync("MACAddressRandomizationMask", val);

        /// <summary>
        /// First of the string setters, which follow the same order as the string getters above.
        /// Adding a property means adding a getter and, if it is writable, a setter whose name
        /// literal is spelled identically.
        /// </summary>
        public static Task SetCtrlInterfaceAsync(this IInterface o, string val)
            => o.SetAsync("CtrlInterface", val);

        public static Task SetCtrlInterfaceGroupAsync(this IInterface o, string val)
            => o.SetAsync("CtrlInterfaceGroup", val);

        public static Task SetEapolVersionAsync(this IInterface o, string val)
            => o.SetAsync("EapolVersion", val);

        public static Task SetBgscanAsync(this IInterface o, string val)
            => o.SetAsync("Bgscan", val);

        public static Task SetUserMpmAsync(this IInterface o, string val)
            => o.SetAsync("UserMpm", val);

        /// <summary>
        /// val is a string, so setting 10 links means passing "10". Passing the number 10 is a
        /// compile error.
        /// </summary>
        public static Task SetMaxPeerLinksAsync(this IInterface o, string val)
            => o.SetAsync("MaxPeerLinks", val);

        public static Task SetMeshMaxInactivityAsync(this IInterface o, string val)
            => o.SetAsync("MeshMaxInactivity", val);

        public static Task SetMeshFwdingAsync(this IInterface o, string val)
            => o.SetAsync("MeshFwding", val);

        public static Task SetDot11RSNASAERetransPeriodAsync(this IInterface o, string val)
            => o.SetAsync("Dot11RSNASAERetransPeriod", val);

        public static Task SetDisableScanOffloadAsync(this IInterface o, string val)
            => o.SetAsync("DisableScanOffload", val);

        public static Task SetOpenscEnginePathAsync(this IInterface o, string val)
            => o.SetAsync("OpenscEnginePath", val);

        public static Task SetOpensslCiphersAsync(this IInterface o, string val)
            => o.SetAsync("OpensslCiphers", val);

        public static Task SetPcscReaderAsync(this IInterface o, string val)
            => o.SetAsync("PcscReader", val);

        /// <summary>
        /// Forwarded like every other string setter; the value goes to SetAsync as given.
        /// </summary>
        public static Task SetPcscPinAsync(this IInterface o, string val)
            => o.SetAsync("PcscPin", val);

        public static Task SetExternalSimAsync(this IInterface o, string val)
            => o.SetAsync("ExternalSim", val);

        public static Task SetDriverParamAsync(this IInterface o, string val)
            => o.SetAsync("DriverParam", val);

        public static Task SetDot11RSNAConfigPMKLifetimeAsync(this IInterface o, string val)
            => o.SetAsync("Dot11RSNAConfigPMKLifetime", val);

        public static Task SetDot11RSNAConfigPMKReauthThresholdAsync(this IInterface o, string val)
            => o.SetAsync("Dot11RSNAConfigPMKReauthThreshold", val);

        public static Task SetDot11RSNAConfigSATimeoutAsync(this IInterface o, string val)
            => o.SetAsync("Dot11RSNAConfigSATimeout", val);

        public static Task SetUpdateConfigAsync(this IInterface o, string val)
            => o.SetAsync("UpdateConfig", val);

        /// <summary>
        /// Writes Uuid only. AutoUuid has its own setter just below.
        /// </summary>
        public static Task SetUuidAsync(this IInterface o, string val)
            => o.SetAsync("Uuid", val);

        public static Task SetAutoUuidAsync(this IInterface o, string val)
            => o.SetAsync("AutoUuid", val);

        public static Task SetDeviceNameAsync(this IInterface o, string val)
            => o.SetAsync("DeviceName", val);

        public static Task SetManufacturerAsync(this IInterface o, string val)
            => o.SetAsync("Manufacturer", val);

        public static Task SetModelNameAsync(this IInterface o, string val)
            => o.SetAsync("ModelName", val);

        public static Task SetModelNumberAsync(this IInterface o, string val)
            => o.SetAsync("ModelNumber", val);

        public static Task SetSerialNumberAsync(this IInterface o, string val)
            => o.SetAsync("SerialNumber", val);

        public static Task SetDeviceTypeAsync(this IInterface o, string val)
            => o.SetAsync("DeviceType", val);

        public static Task SetOsVersionAsync(this IInterface o, string val)
            => o.SetAsync("OsVersion", val);

        public static Task SetConfigMethodsAsync(this IInterface o, string val)
            => o.SetAsync("ConfigMethods", val);

        public static Task SetWpsCredProcessingAsync(this IInterface o, string val)
            => o.SetAsync("WpsCredProcessing", val);

        public static Task SetWpsCredAddSaeAsync(this IInterface o, string val)
            => o.SetAsync("WpsCredAddSae", val);

        public static Task SetWpsVendorExtM1Async(this IInterface o, string val)
            => o.SetAsync("WpsVendorExtM1", val);

        public static Task SetSecDeviceTypeAsync(this IInterface o, string val)
            => o.SetAsync("SecDeviceType", val);

        /// <summary>
        /// Class and channel settings are written as text. Callers format numbers to strings before
        /// calling, for example channel 6 as "6".
        /// </summary>
        public static Task SetP2pListenRegClassAsync(this IInterface o, string val)
            => o.SetAsync("P2pListenRegClass", val);

        public static Task SetP2pListenChannelAsync(this IInterface o, string val)
            => o.SetAsync("P2pListenChannel", val);

        public static Task SetP2pOperRegClassAsync(this IInterface o, string val)
            => o.SetAsync("P2pOperRegClass", val);

        public static Task SetP2pOperChannelAsync(this IInterface o, string val)
            => o.SetAsync("P2pOperChannel", val);

        public static Task SetP2pGoIntentAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoIntent", val);

        public static Task SetP2pSsidPostfixAsync(this IInterface o, string val)
            => o.SetAsync("P2pSsidPostfix", val);

        public static Task SetPersistentReconnectAsync(this IInterface o, string val)
            => o.SetAsync("PersistentReconnect", val);

        public static Task SetP2pIntraBssAsync(this IInterface o, string val)
            => o.SetAsync("P2pIntraBss", val);

        public static Task SetP2pGroupIdleAsync(this IInterface o, string val)
            => o.SetAsync("P2pGroupIdle", val);

        public static Task SetP2pGoFreqChangePolicyAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoFreqChangePolicy", val);

        public static Task SetP2pPassphraseLenAsync(this IInterface o, string val)
            => o.SetAsync("P2pPassphraseLen", val);

        public static Task SetP2pPrefChanAsync(this IInterface o, string val)
            => o.SetAsync("P2pPrefChan", val);

        /// <summary>
        /// The whole list is sent as a single string, so callers join the items themselves before
        /// writing.
        /// </summary>
        public static Task SetP2pNoGoFreqAsync(this IInterface o, string val)
            => o.SetAsync("P2pNoGoFreq", val);

        public static Task SetP2pAddCliChanAsync(this IInterface o, string val)
            => o.SetAsync("P2pAddCliChan", val);

        public static Task SetP2pOptimizeListenChanAsync(this IInterface o, string val)
            => o.SetAsync("P2pOptimizeListenChan", val);

        public static Task SetP2pGoHt40Async(this IInterface o, string val)
            => o.SetAsync("P2pGoHt40", val);

        public static Task SetP2pGoVhtAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoVht", val);

        public static Task SetP2pGoHeAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoHe", val);

        public static Task SetP2pGoEdmgAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoEdmg", val);

        public static Task SetP2pDisabledAsync(this IInterface o, string val)
            => o.SetAsync("P2pDisabled", val);

        public static Task SetP2pGoCtwindowAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoCtwindow", val);

        public static Task SetP2pNoGroupIfaceAsync(this IInterface o, string val)
            => o.SetAsync("P2pNoGroupIface", val);

        public static Task SetP2pIgnoreSharedFreqAsync(this IInterface o, string val)
            => o.SetAsync("P2pIgnoreSharedFreq", val);

        /// <summary>
        /// Each of the four address setters writes one property per call. Changing several means
        /// several separate writes, and this class does not group them.
        /// </summary>
        public static Task SetIpAddrGoAsync(this IInterface o, string val)
            => o.SetAsync("IpAddrGo", val);

        public static Task SetIpAddrMaskAsync(this IInterface o, string val)
            => o.SetAsync("IpAddrMask", val);

        public static Task SetIpAddrStartAsync(this IInterface o, string val)
            => o.SetAsync("IpAddrStart", val);

        public static Task SetIpAddrEndAsync(this IInterface o, string val)
            => o.SetAsync("IpAddrEnd", val);

        public static Task SetP2pCliProbeAsync(this IInterface o, string val)
            => o.SetAsync("P2pCliProbe", val);

        public static Task SetP2pDeviceRandomMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("P2pDeviceRandomMacAddr", val);

        public static Task SetP2pDevicePersistentMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("P2pDevicePersistentMacAddr", val);

        public static Task SetP2pInterfaceRandomMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("P2pInterfaceRandomMacAddr", val);

        public static Task SetP2p6ghzDisableAsync(this IInterface o, string val)
            => o.SetAsync("P2p6ghzDisable", val);

        /// <summary>
        /// Count-like setting that takes text. A value of 200 is passed as "200".
        /// </summary>
        public static Task SetBssMaxCountAsync(this IInterface o, string val)
            => o.SetAsync("BssMaxCount", val);

        public static Task SetFilterSsidsAsync(this IInterface o, string val)
            => o.SetAsync("FilterSsids", val);

        public static Task SetFilterRssiAsync(this IInterface o, string val)
            => o.SetAsync("FilterRssi", val);

        public static Task SetMaxNumStaAsync(this IInterface o, string val)
            => o.SetAsync("MaxNumSta", val);

        public static Task SetApIsolateAsync(this IInterface o, string val)
            => o.SetAsync("ApIsolate", val);

        public static Task SetDisassocLowAckAsync(this IInterface o, string val)
            => o.SetAsync("DisassocLowAck", val);

        public static Task SetHs20Async(this IInterface o, string val)
            => o.SetAsync("Hs20", val);

        public static Task SetInterworkingAsync(this IInterface o, string val)
            => o.SetAsync("Interworking", val);

        public static Task SetHessidAsync(this IInterface o, string val)
            => o.SetAsync("Hessid", val);

        public static Task SetAccessNetworkTypeAsync(this IInterface o, string val)
            => o.SetAsync("AccessNetworkType", val);

        public static Task SetGoInterworkingAsync(this IInterface o, string val)
            => o.SetAsync("GoInterworking", val);

        public static Task SetGoAccessNetworkTypeAsync(this IInterface o, string val)
            => o.SetAsync("GoAccessNetworkType", val);

        public static Task SetGoInternetAsync(this IInterface o, string val)
            => o.SetAsync("GoInternet", val);

        public static Task SetGoVenueGroupAsync(this IInterface o, string val)
            => o.SetAsync("GoVenueGroup", val);

        public static Task SetGoVenueTypeAsync(this IInterface o, string val)
            => o.SetAsync("GoVenueType", val);

        /// <summary>
        /// String setter that follows the same pattern as the rest of this block: the name literal
        /// plus val, passed to SetAsync.
        /// </summary>
        public static Task SetPbcInM1Async(this IInterface o, string val)
            => o.SetAsync("PbcInM1", val);

        public static Task SetAutoscanAsync(this IInterface o, string val)
            => o.SetAsync("Autoscan", val);

        public static Task SetWpsNfcDevPwIdAsync(this IInterface o, string val)
            => o.SetAsync("WpsNfcDevPwId", val);

        public static Task SetWpsNfcDhPubkeyAsync(this IInterface o, string val)
            => o.SetAsync("WpsNfcDhPubkey", val);

        public static Task SetWpsNfcDhPrivkeyAsync(this IInterface o, string val)
            => o.SetAsync("WpsNfcDhPrivkey", val);

        public static Task SetWpsNfcDevPwAsync(this IInterface o, string val)
            => o.SetAsync("WpsNfcDevPw", val);

        public static Task SetExtPasswordBackendAsync(this IInterface o, string val)
            => o.SetAsync("ExtPasswordBackend", val);

        public static Task SetP2pGoMaxInactivityAsync(this IInterface o, string val)
            => o.SetAsync("P2pGoMaxInactivity", val);

        public static Task SetAutoInterworkingAsync(this IInterface o, string val)
            => o.SetAsync("AutoInterworking", val);

        public static Task SetOkcAsync(this IInterface o, string val)
            => o.SetAsync("Okc", val);

        /// <summary>
        /// Short property name written verbatim, like the Okc setter above it.
        /// </summary>
        public static Task SetPmfAsync(this IInterface o, string val)
            => o.SetAsync("Pmf", val);

        public static Task SetSaeGroupsAsync(this IInterface o, string val)
            => o.SetAsync("SaeGroups", val);

        public static Task SetSaePweAsync(this IInterface o, string val)
            => o.SetAsync("SaePwe", val);

        public static Task SetSaePmkidInAssocAsync(this IInterface o, string val)
            => o.SetAsync("SaePmkidInAssoc", val);

        /// <summary>
        /// DtimPeriod and BeaconInt setters take strings, matching their getters, so numeric values
        /// must be formatted before the call.
        /// </summary>
        public static Task SetDtimPeriodAsync(this IInterface o, string val)
            => o.SetAsync("DtimPeriod", val);

        public static Task SetBeaconIntAsync(this IInterface o, string val)
            => o.SetAsync("BeaconInt", val);

        public static Task SetApAssocrespElementsAsync(this IInterface o, string val)
            => o.SetAsync("ApAssocrespElements", val);

        public static Task SetApVendorElementsAsync(this IInterface o, string val)
            => o.SetAsync("ApVendorElements", val);

        public static Task SetIgnoreOldScanResAsync(this IInterface o, string val)
            => o.SetAsync("IgnoreOldScanRes", val);

        /// <summary>
        /// The full list is replaced by one string value. This method does not merge with the
        /// current list; callers who want to add entries must read, edit and write back.
        /// </summary>
        public static Task SetFreqListAsync(this IInterface o, string val)
            => o.SetAsync("FreqList", val);

        public static Task SetInitialFreqListAsync(this IInterface o, string val)
            => o.SetAsync("InitialFreqList", val);

        public static Task SetScanCurFreqAsync(this IInterface o, string val)
            => o.SetAsync("ScanCurFreq", val);

        public static Task SetScanResValidForConnectAsync(this IInterface o, string val)
            => o.SetAsync("ScanResValidForConnect", val);

        public static Task SetSchedScanIntervalAsync(this IInterface o, string val)
            => o.SetAsync("SchedScanInterval", val);

        public static Task SetSchedScanStartDelayAsync(this IInterface o, string val)
            => o.SetAsync("SchedScanStartDelay", val);

        public static Task SetTdlsExternalControlAsync(this IInterface o, string val)
            => o.SetAsync("TdlsExternalControl", val);

        public static Task SetOsuDirAsync(this IInterface o, string val)
            => o.SetAsync("OsuDir", val);

        public static Task SetWowlanTriggersAsync(this IInterface o, string val)
            => o.SetAsync("WowlanTriggers", val);

        public static Task SetP2pSearchDelayAsync(this IInterface o, string val)
            => o.SetAsync("P2pSearchDelay", val);

        /// <summary>
        /// Takes the address as text, unlike the dictionary that
        /// SetMACAddressRandomizationMaskAsync writes.
        /// </summary>
        public static Task SetMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("MacAddr", val);

        public static Task SetRandAddrLifetimeAsync(this IInterface o, string val)
            => o.SetAsync("RandAddrLifetime", val);

        public static Task SetPreassocMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("PreassocMacAddr", val);

        public static Task SetKeyMgmtOffloadAsync(this IInterface o, string val)
            => o.SetAsync("KeyMgmtOffload", val);

        public static Task SetPassiveScanAsync(this IInterface o, string val)
            => o.SetAsync("PassiveScan", val);

        public static Task SetReassocSameBssOptimAsync(this IInterface o, string val)
            => o.SetAsync("ReassocSameBssOptim", val);

        public static Task SetWpsPriorityAsync(this IInterface o, string val)
            => o.SetAsync("WpsPriority", val);

        public static Task SetFstGroupIdAsync(this IInterface o, string val)
            => o.SetAsync("FstGroupId", val);

        public static Task SetFstPriorityAsync(this IInterface o, string val)
            => o.SetAsync("FstPriority", val);

        /// <summary>
        /// Third of the Fst setters. Each of the three writes its property on its own.
        /// </summary>
        public static Task SetFstLltAsync(this IInterface o, string val)
            => o.SetAsync("FstLlt", val);

        public static Task SetCertInCbAsync(this IInterface o, string val)
            => o.SetAsync("CertInCb", val);

        public static Task SetWpaRscRelaxationAsync(this IInterface o, string val)
            => o.SetAsync("WpaRscRelaxation", val);

        public static Task SetSchedScanPlansAsync(this IInterface o, string val)
            => o.SetAsync("SchedScanPlans", val);

        public static Task SetNonPrefChanAsync(this IInterface o, string val)
            => o.SetAsync("NonPrefChan", val);

        public static Task SetMboCellCapaAsync(this IInterface o, string val)
            => o.SetAsync("MboCellCapa", val);

        public static Task SetDisassocImminentRssiThresholdAsync(this IInterface o, string val)
            => o.SetAsync("DisassocImminentRssiThreshold", val);

        public static Task SetOceAsync(this IInterface o, string val)
            => o.SetAsync("Oce", val);

        public static Task SetGasAddress3Async(this IInterface o, string val)
            => o.SetAsync("GasAddress3", val);

        public static Task SetFtmResponderAsync(this IInterface o, string val)
            => o.SetAsync("FtmResponder", val);

        public static Task SetFtmInitiatorAsync(this IInterface o, string val)
            => o.SetAsync("FtmInitiator", val);

        /// <summary>
        /// GasRandAddrLifetime and GasRandMacAddr are written separately, each as a string.
        /// </summary>
        public static Task SetGasRandAddrLifetimeAsync(this IInterface o, string val)
            => o.SetAsync("GasRandAddrLifetime", val);

        public static Task SetGasRandMacAddrAsync(this IInterface o, string val)
            => o.SetAsync("GasRandMacAddr", val);

        public static Task SetDppConfigProcessingAsync(this IInterface o, string val)
            => o.SetAsync("DppConfigProcessing", val);

        public static Task SetDppNameAsync(this IInterface o, string val)
            => o.SetAsync("DppName", val);

        public static Task SetDppMudUrlAsync(this IInterface o, string val)
            => o.SetAsync("DppMudUrl", val);

        public static Task SetColocIntfReportingAsync(this IInterface o, string val)
            => o.SetAsync("ColocIntfReporting", val);

        /// <summary>
        /// String setter, even though the name reads like a flag. Callers pass the text form.
        /// </summary>
        public static Task SetDisableBtmAsync(this IInterface o, string val)
            => o.SetAsync("DisableBtm", val);

        public static Task SetExtendedKeyIdAsync(this IInterface o, string val)
            => o.SetAsync("ExtendedKeyId", val);

        /// <summary>
        /// Last setter. It closes the string block that starts at SetCtrlInterfaceAsync, which
        /// pairs one-to-one with the string getters from GetCtrlInterfaceAsync to
        /// GetWowlanDisconnectOnDeinitAsync.
        /// </summary>
        public static Task SetWowlanDisconnectOnDeinitAsync(this IInterface o, string val)
            => o.SetAsync("WowlanDisconnectOnDeinit", val);
    }
}
