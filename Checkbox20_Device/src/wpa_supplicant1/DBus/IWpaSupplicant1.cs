/*
 * Declares the Tmds.DBus proxy for the root wpa_supplicant object, which creates, looks up and
 * removes per-network-interface objects addressed by object paths and signals when those objects
 * appear or disappear.
 */
using System;
using Tmds.DBus;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace wpa_supplicant1.DBus
{
    [DBusInterface("fi.w1.wpa_supplicant1")]
    interface IWpaSupplicant1 : IDBusObject
    {
        Task<ObjectPath> CreateInterfaceAsync(IDictionary<string, object> Args);
        Task RemoveInterfaceAsync(ObjectPath Path);
        /// <summary>
        /// Ifname is a network interface name, and the returned path addresses the object that the
        /// WPS and P2PDevice proxies are bound to.
        /// </summary>
        Task<ObjectPath> GetInterfaceAsync(string Ifname);
        Task ExpectDisconnectAsync();
        Task<IDisposable> WatchInterfaceAddedAsync(Action<(ObjectPath Path, IDictionary<string, object> Properties)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchInterfaceRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchPropertiesChangedAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<T> GetAsync<T>(string prop);
        Task<WpaSupplicant1Properties> GetAllAsync();
        Task SetAsync(string prop, object val);
        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
    }
}
