/*
 * Declares the D-Bus contract that Tmds.DBus turns into a proxy for the
 * fi.w1.wpa_supplicant1.Interface.P2PDevice interface of one wpa_supplicant interface object.
 * Through it, callers drive peer discovery, group formation, service discovery and persistent
 * groups. Each method is sent as the D-Bus method of the same name without the Async suffix, and
 * dictionary arguments travel as string-to-variant maps. The Watch methods subscribe to signals,
 * and a subscription only sees signals sent after it is registered. So callers subscribe before
 * starting operations such as FindAsync.
 */
using System;
using Tmds.DBus;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace wpa_supplicant1.DBus
{
    /// <summary>
    /// Tmds.DBus uses this exact name for every call, signal match and property request, so it must
    /// match what the service exports.
    /// </summary>
    [DBusInterface("fi.w1.wpa_supplicant1.Interface.P2PDevice")]
    interface IP2PDevice : IDBusObject
    {
        Task FindAsync(IDictionary<string, object> Args);
        Task StopFindAsync();
        Task ListenAsync(int Timeout);
        Task ExtendedListenAsync(IDictionary<string, object> Args);
        Task PresenceRequestAsync(IDictionary<string, object> Args);
        /// <summary>
        /// Peer is the object path of a discovered peer, such as one delivered by
        /// WatchDeviceFoundAsync.
        /// </summary>
        Task ProvisionDiscoveryRequestAsync(ObjectPath Peer, string ConfigMethod);
        /// <summary>
        /// If the service answers with an error reply, the task faults instead of returning a
        /// string.
        /// </summary>
        Task<string> ConnectAsync(IDictionary<string, object> Args);
        Task GroupAddAsync(IDictionary<string, object> Args);
        Task CancelAsync();
        Task InviteAsync(IDictionary<string, object> Args);
        Task DisconnectAsync();
        Task RejectPeerAsync(ObjectPath Peer);
        Task RemoveClientAsync(IDictionary<string, object> Args);
        Task FlushAsync();
        Task AddServiceAsync(IDictionary<string, object> Args);
        Task DeleteServiceAsync(IDictionary<string, object> Args);
        Task FlushServiceAsync();
        /// <summary>
        /// The returned ulong is the value ServiceDiscoveryCancelRequestAsync accepts to cancel
        /// this request.
        /// </summary>
        Task<ulong> ServiceDiscoveryRequestAsync(IDictionary<string, object> Args);
        Task ServiceDiscoveryResponseAsync(IDictionary<string, object> Args);
        Task ServiceDiscoveryCancelRequestAsync(ulong Args);
        Task ServiceUpdateAsync();
        Task ServiceDiscoveryExternalAsync(int Arg);
        /// <summary>
        /// Returns the object path of the new persistent group, which RemovePersistentGroupAsync
        /// accepts to delete it.
        /// </summary>
        Task<ObjectPath> AddPersistentGroupAsync(IDictionary<string, object> Args);
        Task RemovePersistentGroupAsync(ObjectPath Path);
        Task RemoveAllPersistentGroupsAsync();
        /// <summary>
        /// Each Watch method completes once its signal match is registered. Its handler then runs
        /// once per signal, and onError runs when a subscription or decode fails. Disposing the
        /// returned handle unsubscribes.
        /// </summary>
        Task<IDisposable> WatchDeviceFoundAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        /// <summary>
        /// Signals with several arguments arrive as one tuple, whose element order follows the
        /// signal's argument order.
        /// </summary>
        Task<IDisposable> WatchDeviceFoundPropertiesAsync(Action<(ObjectPath Path, IDictionary<string, object> Properties)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchDeviceLostAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchFindStoppedAsync(Action handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryRequestDisplayPinAsync(Action<(ObjectPath Path, string Pin)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryResponseDisplayPinAsync(Action<(ObjectPath Path, string Pin)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryRequestEnterPinAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryResponseEnterPinAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryPBCRequestAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryPBCResponseAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchProvisionDiscoveryFailureAsync(Action<(ObjectPath Device, int Status)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchGroupStartedAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchGroupFormationFailureAsync(Action<string> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchGONegotiationSuccessAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchGONegotiationFailureAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        /// <summary>
        /// DevicePasswordId and Intent are decoded as D-Bus uint16 and byte, so these types must
        /// match the signal signature or decoding fails.
        /// </summary>
        Task<IDisposable> WatchGONegotiationRequestAsync(Action<(ObjectPath Path, ushort DevicePasswordId, byte Intent)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchInvitationResultAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchGroupFinishedAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchServiceDiscoveryRequestAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchServiceDiscoveryResponseAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchPersistentGroupAddedAsync(Action<(ObjectPath Path, IDictionary<string, object> Properties)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchPersistentGroupRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchWpsFailedAsync(Action<(string Name, IDictionary<string, object> Args)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchInvitationReceivedAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        /// <summary>
        /// T must match the property's D-Bus type, while GetAllAsync fetches every property in one
        /// round trip into P2PDeviceProperties.
        /// </summary>
        Task<T> GetAsync<T>(string prop);
        Task<P2PDeviceProperties> GetAllAsync();
        Task SetAsync(string prop, object val);
        /// <summary>
        /// Uses the standard properties-changed notification, and PropertyChanges carries both the
        /// changed values and the names of invalidated properties.
        /// </summary>
        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
    }
}
