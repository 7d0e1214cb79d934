/*
 * Declares Tmds.DBus proxy contracts for four wpa_supplicant D-Bus interfaces: a scanned access
 * point (BSS), a network interface, its mesh extension and a configured network. Tmds.DBus builds
 * an implementation at runtime when a connection creates a proxy for a service name and object
 * path. Each method sends the matching D-Bus call, and its task completes with the reply or fails
 * with a DBusException. Watch methods subscribe to signals and return a handle; disposing the
 * handle ends the subscription. Object paths that IInterface returns or signals address the BSS
 * and Network objects.
 */
namespace wpa_supplicant1.DBus
{
  using System;
  using System.Threading.Tasks;
  using System.Collections.Generic;
  using Tmds.DBus;

  /// <summary>
  /// The attribute gives the D-Bus interface name used for calls and signal matches; a member's
  /// D-Bus name is its C# name without the Watch prefix and Async suffix.
  /// </summary>
  [DBusInterface("fi.w1.wpa_supplicant1.BSS")]
  interface IBSS : IDBusObject
  {
    /// <summary>
    /// Watches the PropertiesChanged signal emitted on this interface itself, which is separate
    /// from the standard one used by WatchPropertiesAsync; onError receives failures of the
    /// subscription.
    /// </summary>
    Task<IDisposable> WatchPropertiesChangedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    /// <summary>
    /// Reads one property through org.freedesktop.DBus.Properties.Get; T must be a type the
    /// returned variant can be read as.
    /// </summary>
    Task<T> GetAsync<T>(string prop);
    /// <summary>
    /// Fetches every property in one Properties.GetAll call and fills the result object by property
    /// name.
    /// </summary>
    Task<BSSProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    /// <summary>
    /// Uses the standard Properties.PropertiesChanged signal; PropertyChanges carries the changed
    /// values and the names of invalidated properties.
    /// </summary>
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
  }

  [DBusInterface("fi.w1.wpa_supplicant1.Interface")]
  interface IInterface : IDBusObject
  {
    /// <summary>
    /// The dictionary is sent as an a{sv} map, so each value must be marshallable as a variant; the
    /// task completes on the method reply, and scan results are reported later through ScanDone and
    /// BSSAdded.
    /// </summary>
    Task ScanAsync(IDictionary<string, object> Args);
    Task<IDictionary<string, object>> SignalPollAsync();
    Task DisconnectAsync();
    /// <summary>
    /// The returned path names the new Network object; pass it to SelectNetworkAsync or
    /// RemoveNetworkAsync, or bind it as an INetwork proxy.
    /// </summary>
    Task<ObjectPath> AddNetworkAsync(IDictionary<string, object> Args);
    Task ReassociateAsync();
    Task ReattachAsync();
    Task ReconnectAsync();
    Task RemoveNetworkAsync(ObjectPath Path);
    Task RemoveAllNetworksAsync();
    Task SelectNetworkAsync(ObjectPath Path);
    /// <summary>
    /// Answers a NetworkRequest signal for the same network path and field.
    /// </summary>
    Task NetworkReplyAsync(ObjectPath Path, string Field, string Value);
    Task RoamAsync(string Addr);
    Task AddBlobAsync(string Name, byte[] Data);
    Task<byte[]> GetBlobAsync(string Name);
    Task RemoveBlobAsync(string Name);
    Task SetPKCS11EngineAndModulePathAsync(string Pkcs11EnginePath, string Pkcs11ModulePath);
    Task FlushBSSAsync(uint Age);
    Task SubscribeProbeReqAsync();
    Task UnsubscribeProbeReqAsync();
    Task EAPLogoffAsync();
    Task EAPLogonAsync();
    Task AutoScanAsync(string Arg);
    Task TDLSDiscoverAsync(string PeerAddress);
    Task TDLSSetupAsync(string PeerAddress);
    Task<string> TDLSStatusAsync(string PeerAddress);
    Task TDLSTeardownAsync(string PeerAddress);
    Task TDLSChannelSwitchAsync(IDictionary<string, object> Args);
    Task TDLSCancelChannelSwitchAsync(string PeerAddress);
    Task VendorElemAddAsync(int FrameId, byte[] Ielems);
    Task<byte[]> VendorElemGetAsync(int FrameId);
    Task VendorElemRemAsync(int FrameId, byte[] Ielems);
    Task SaveConfigAsync();
    Task AbortScanAsync();
    Task<ObjectPath> AddCredAsync(IDictionary<string, object> Args);
    Task RemoveCredAsync(ObjectPath Path);
    Task RemoveAllCredsAsync();
    Task InterworkingSelectAsync();
    /// <summary>
    /// The handler's bool reports whether the scan succeeded.
    /// </summary>
    Task<IDisposable> WatchScanDoneAsync(Action<bool>handler, Action<Exception>? onError = null);
    /// <summary>
    /// Each tuple pairs the new BSS object path with its initial properties.
    /// </summary>
    Task<IDisposable> WatchBSSAddedAsync(Action<(ObjectPath, IDictionary<string, object>)>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchBSSRemovedAsync(Action<ObjectPath>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchBlobAddedAsync(Action<string>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchBlobRemovedAsync(Action<string>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchNetworkAddedAsync(Action<(ObjectPath, IDictionary<string, object>)>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchNetworkRemovedAsync(Action<ObjectPath>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchNetworkSelectedAsync(Action<ObjectPath>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchPropertiesChangedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchProbeRequestAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchCertificationAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchEAPAsync(Action<(string, string)>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchStaAuthorizedAsync(Action<string>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchStaDeauthorizedAsync(Action<string>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchStationAddedAsync(Action<(ObjectPath, IDictionary<string, object>)>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchStationRemovedAsync(Action<ObjectPath>handler, Action<Exception>? onError = null);
    /// <summary>
    /// The tuple holds the network path, the requested field and a prompt text; the answer goes
    /// back through NetworkReplyAsync.
    /// </summary>
    Task<IDisposable> WatchNetworkRequestAsync(Action<(ObjectPath, string, string)>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchInterworkingAPAddedAsync(Action<(ObjectPath, ObjectPath, IDictionary<string, object>)>handler, Action<Exception>? onError = null);
    /// <summary>
    /// The handler takes no arguments because this signal carries none; it follows
    /// InterworkingSelectAsync.
    /// </summary>
    Task<IDisposable> WatchInterworkingSelectDoneAsync(Action handler, Action<Exception>? onError = null);
    Task<T> GetAsync<T>(string prop);
    Task<InterfaceProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
  }

  /// <summary>
  /// Has no methods of its own; mesh events arrive only through signals and properties.
  /// </summary>
  [DBusInterface("fi.w1.wpa_supplicant1.Interface.Mesh")]
  interface IMesh : IDBusObject
  {
    Task<IDisposable> WatchMeshGroupStartedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchMeshGroupRemovedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchMeshPeerConnectedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchMeshPeerDisconnectedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<T> GetAsync<T>(string prop);
    Task<MeshProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
  }

  /// <summary>
  /// Has no methods; a configured network is read and changed only through the property calls on
  /// its object path.
  /// </summary>
  [DBusInterface("fi.w1.wpa_supplicant1.Network")]
  interface INetwork : IDBusObject
  {
    Task<IDisposable> WatchPropertiesChangedAsync(Action<IDictionary<string, object>>handler, Action<Exception>? onError = null);
    Task<T> GetAsync<T>(string prop);
    Task<NetworkProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
  }
}
